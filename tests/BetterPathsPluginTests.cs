using BetterPaths;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class BetterPathsPluginTests : System.IDisposable
{
    private static readonly Color Bare = new Color(0f, 0f, 0f);
    private static readonly Color Paved = new Color(0f, 0f, 1f);

    private readonly GameObject loader = new GameObject("BepInEx_Manager");
    private readonly BetterPathsPlugin plugin;
    private readonly Heightmap terrain;
    private readonly Player player;

    public BetterPathsPluginTests()
    {
        plugin = loader.AddComponent<BetterPathsPlugin>();
        terrain = new GameObject("terrain").AddComponent<Heightmap>();
        terrain.m_paintMask = new Texture2D(1, 1);
        player = new GameObject("player").AddComponent<Player>();
        player.m_lastGroundCollider = terrain.gameObject.AddComponent<Collider>();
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

    private static void Call(object target, string method, params object[] arguments) =>
        AccessTools.Method(target.GetType(), method).Invoke(target, arguments);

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
}
