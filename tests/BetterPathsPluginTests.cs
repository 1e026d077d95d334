/*
 * Checks the BetterPaths plug-in by running the game's own movement and cart methods. Each test
 * paints the one pixel of the terrain's paint mask, calls UpdateWalking, UpdateMass or Update by
 * reflection, and reads back the velocity, stamina or mass. The constructor builds a fresh
 * plug-in, terrain and local player for every test, and Dispose destroys the loader to unload the
 * plug-in.
 */
using BetterPaths;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class BetterPathsPluginTests : System.IDisposable
{
    /// <summary>
    /// Red is the "Pathen" road and blue is "Paved Road", as the 20 percent and configured
    /// speed-ups in the tests show; black is neither.
    /// </summary>
    private static readonly Color Bare = new Color(0f, 0f, 0f);
    private static readonly Color Path = new Color(1f, 0f, 0f);
    private static readonly Color Paved = new Color(0f, 0f, 1f);

    private readonly GameObject loader = new GameObject("BepInEx_Manager");
    private readonly BetterPathsPlugin plugin;
    private readonly Heightmap terrain;
    private readonly Player player;

    public BetterPathsPluginTests()
    {
        plugin = loader.AddComponent<BetterPathsPlugin>();
        terrain = new GameObject("terrain").AddComponent<Heightmap>();
        // With a one-by-one mask, painting pixel (0, 0) sets the ground colour for the whole
        // terrain.
        terrain.m_paintMask = new Texture2D(1, 1);
        player = new GameObject("player").AddComponent<Player>();
        // A collider on the terrain object is what puts the painted ground under the player.
        player.m_lastGroundCollider = terrain.gameObject.AddComponent<Collider>();
        // Only the local player is affected, as the channel test shows with a second player.
        Player.m_localPlayer = player;
    }

    public void Dispose() => Object.Destroy(loader);

    [Fact]
    public void LoadedPluginSpeedsUpSprintOnPavedGroundUntilUnloaded()
    {
        float bare = Sprint(Bare);
        Assert.True(Sprint(Paved) > bare);

        Object.Destroy(loader);

        Assert.Equal(bare, Sprint(Paved));
    }

    [Fact]
    public void RoadRaisesWalkJogAndSprintSpeedAndRestoresTheFields()
    {
        Set("Paved Road", "Speed Increase", 50f);
        terrain.m_paintMask.SetPixel(0, 0, Paved);

        // The game's defaults are 1.6 walk, 4 jog and 7 run, each times 1.5 at 50 percent; after
        // the call, the fields hold these values again.
        Assert.Equal(1.6f * 1.5f, Move(walk: true), 3);
        Assert.Equal(4f * 1.5f, Move(), 3);
        Assert.Equal(7f * 1.5f, Move(run: true), 3);
        Assert.Equal((1.6f, 4f, 7f), (player.m_walkSpeed, player.m_speed, player.m_runSpeed));
    }

    [Fact]
    public void RoadLowersSprintStaminaDrainAndRestoresIt()
    {
        // By default the red path halves sprint drain: 10 per second over a one-second step spends
        // 5, leaving 95 of 100.
        Sprint(Path);
        Assert.Equal(100f - 10f * 0.5f, player.m_stamina, 3);

        // At 100, sprinting on the road spends no stamina at all.
        Set("Paved Road", "Sprint Stamina Reduction", 100f);
        Sprint(Paved);
        Assert.Equal(95f, player.m_stamina, 3);
        Assert.Equal(10f, player.m_runStaminaDrain);
    }

    [Fact]
    public void CartMassFollowsTheRoadAndIsRestoredWhenOwnershipOrPluginGoes()
    {
        // By default both road kinds halve the cart's mass of 100. Bare ground restores it, as
        // does losing ownership or unloading the plug-in.
        Vagon cart = Cart(Paved);
        Assert.Equal(50f, cart.m_body.mass, 3);

        terrain.m_paintMask.SetPixel(0, 0, Bare);
        Call(cart, "Update");
        Assert.Equal(100f, cart.m_body.mass);

        terrain.m_paintMask.SetPixel(0, 0, Path);
        Call(cart, "Update");
        Assert.Equal(50f, cart.m_body.mass, 3);

        cart.m_nview.m_owner = false;
        Call(cart, "Update");
        Assert.Equal(100f, cart.m_body.mass);

        cart.m_nview.m_owner = true;
        Call(cart, "Update");
        Object.Destroy(loader);
        Assert.Equal(100f, cart.m_body.mass);
    }

    [Fact]
    public void ListedPrefabsAreRoadsAndPavedRoadWins()
    {
        // This is a built road piece whose collider is a child object, named as a spawned clone of
        // the prefab.
        Piece piece = new GameObject("Stone_Road(Clone)").AddComponent<Piece>();
        Collider part = new GameObject("collider").AddComponent<Collider>();
        part.transform.parent = piece.transform;
        player.m_lastGroundCollider = part;
        Set("Paved Road", "Speed Increase", 100f);
        Assert.Equal(4f, Move());

        // Spaces, empty entries, letter case and the (Clone) suffix don't stop the match, so the
        // red path gives 4 times 1.2.
        Set("Pathen", "Extra Road Prefabs", " , stone_road ,");
        Assert.Equal(4f * 1.2f, Move(), 3);

        // Listed under both kinds, the piece counts as paved road: 4 times 2 at 100 percent.
        Set("Paved Road", "Extra Road Prefabs", "STONE_ROAD");
        Assert.Equal(4f * 2f, Move(), 3);

        Set("Pathen", "Extra Road Prefabs", "");
        Set("Paved Road", "Extra Road Prefabs", "");
        Assert.Equal(4f, Move());
    }

    [Fact]
    public void OnlyAStrictlyLargestChannelOfAtLeastPointFourUnderTheLocalPlayerIsARoad()
    {
        // Blue 0.4 over green 0.39 is paved road (4 times 2). Red 0.4 over blue 0.39 is the path
        // at its default 20 percent, giving 4.8.
        Set("Paved Road", "Speed Increase", 100f);
        Assert.Equal(8f, Jog(new Color(0f, 0.39f, 0.4f)), 3);
        Assert.Equal(4.8f, Jog(new Color(0.4f, 0f, 0.39f)), 3);
        // A low channel, or a tie for the largest, gives no road.
        foreach (Color none in new[]
        {
            new Color(0.39f, 0f, 0f), new Color(0f, 0f, 0.39f),
            new Color(0.5f, 0f, 0.5f), new Color(0f, 0.5f, 0.5f), new Color(0.5f, 0.5f, 0f),
        })
        {
            Assert.Equal(4f, Jog(none));
        }

        // An unreadable or missing mask, leaving the ground, or a player who is not local all give
        // the plain jog speed of 4.
        terrain.m_paintMask.SetPixel(0, 0, Paved);
        terrain.m_paintMask.isReadable = false;
        Assert.Equal(4f, Move());
        terrain.m_paintMask = null;
        Assert.Equal(4f, Move());

        terrain.m_paintMask = new Texture2D(1, 1);
        terrain.m_paintMask.SetPixel(0, 0, Paved);
        player.m_onGround = false;
        Assert.Equal(4f, Move());
        Player other = new GameObject("other").AddComponent<Player>();
        other.m_lastGroundCollider = player.m_lastGroundCollider;
        Call(other, "UpdateWalking", 1f);
        Assert.Equal(4f, other.m_velocity.x);
    }

    [Fact]
    public void SettingsAboveTheirCapsActAsTheCaps()
    {
        // Speed stops at 200 percent (7 times 3). Stamina reduction stops at 100, so none is
        // spent. A cart mass reduction of 100 leaves mass 1 of 100.
        Set("Paved Road", "Speed Increase", 500f);
        Set("Paved Road", "Sprint Stamina Reduction", 150f);
        Set("Paved Road", "Cart Mass Reduction", 100f);

        Assert.Equal(7f * 3f, Sprint(Paved), 3);
        Assert.Equal(100f, player.m_stamina);
        Assert.Equal(1f, Cart(Paved).m_body.mass, 3);
    }

    /// <summary>
    /// Bind returns the entry the plug-in already made for this key, so the assignment passes
    /// through its acceptable range and raises its SettingChanged.
    /// </summary>
    private void Set<T>(string section, string key, T value) => plugin.Config.Bind(section, key, value, "").Value = value;

    /// <summary>
    /// AccessTools.Method finds the method whatever its access, so private game methods can be run.
    /// </summary>
    private static void Call(object target, string method, params object[] arguments) =>
        AccessTools.Method(target.GetType(), method).Invoke(target, arguments);

    /// <summary>
    /// With a one-second step, the velocity read back is the speed itself, and stamina falls by
    /// exactly the per-second drain.
    /// </summary>
    private float Move(bool walk = false, bool run = false)
    {
        player.m_walk = walk;
        player.m_run = run;
        Call(player, "UpdateWalking", 1f);
        return player.m_velocity.x;
    }

    private float Sprint(Color ground)
    {
        terrain.m_paintMask.SetPixel(0, 0, ground);
        return Move(run: true);
    }

    private float Jog(Color ground)
    {
        terrain.m_paintMask.SetPixel(0, 0, ground);
        return Move();
    }

    /// <summary>
    /// A cart of mass 100, owned here and attached to the local player, on the given ground.
    /// </summary>
    private Vagon Cart(Color ground)
    {
        Vagon cart = new GameObject("cart").AddComponent<Vagon>();
        cart.m_nview = cart.gameObject.AddComponent<ZNetView>();
        cart.m_body = cart.gameObject.AddComponent<Rigidbody>();
        cart.m_attachJoin = cart.gameObject.AddComponent<ConfigurableJoint>();
        cart.m_attachJoin.connectedBody = player.gameObject.AddComponent<Rigidbody>();
        cart.m_load = 80f;
        terrain.m_paintMask.SetPixel(0, 0, ground);
        Call(cart, "UpdateMass");
        return cart;
    }
}
