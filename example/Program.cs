// Starts the plug-in as the loader does and plays the game's part on the stand-ins in stubs/, so
// each job of the plug-in can be seen: sprint speed, stamina spent and cart mass on every ground.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

// The loader adds the class marked [BepInPlugin] to a new GameObject, which runs its Awake.
Type pluginType = Assembly.Load("BetterPaths").GetTypes().Single(type => type.IsDefined(typeof(BepInPlugin)));
var loader = new GameObject("BepInEx_Manager");
var plugin = (BaseUnityPlugin)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(pluginType).Invoke(loader, null);

// The terrain's paint mask has a bare, a red (path) and a blue (paved) cell along x.
Heightmap terrain = new GameObject("terrain").AddComponent<Heightmap>();
terrain.m_paintMask = new Texture2D(3, 1);
terrain.m_paintMask.SetPixel(1, 0, new Color(1f, 0f, 0f));
terrain.m_paintMask.SetPixel(2, 0, new Color(0f, 0f, 1f));
Collider terrainCollider = terrain.gameObject.AddComponent<Collider>();

// The engine names a built piece after its prefab, with "(Clone)" appended.
Piece piece = new GameObject("stone_road(Clone)").AddComponent<Piece>();
Collider pieceCollider = new GameObject("collider").AddComponent<Collider>();
pieceCollider.transform.parent = piece.transform;

Player player = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
player.m_run = true;

Vagon cart = new GameObject("cart").AddComponent<Vagon>();
cart.m_nview = cart.gameObject.AddComponent<ZNetView>();
cart.m_body = cart.gameObject.AddComponent<Rigidbody>();
cart.m_attachJoin = cart.gameObject.AddComponent<ConfigurableJoint>();
cart.m_attachJoin.connectedBody = player.gameObject.AddComponent<Rigidbody>();
cart.m_load = 80f;
Call(cart, "UpdateMass");

// A user lists the piece's prefab ID as a paved road.
plugin.Config.Bind("Paved Road", "Extra Road Prefabs", "", "").Value = "stone_road";

var grounds = new (string Name, Collider Collider, float X)[]
{
    ("bare", terrainCollider, 0.5f),
    ("path", terrainCollider, 1.5f),
    ("paved", terrainCollider, 2.5f),
    ("piece", pieceCollider, 0f),
};
foreach (var ground in grounds)
{
    player.m_lastGroundCollider = ground.Collider;
    player.transform.position = new Vector3(ground.X, 0f, 0f);
    float stamina = player.m_stamina;
    Call(player, "UpdateWalking", 1f);
    Call(cart, "Update");
    Console.WriteLine(
        $"{ground.Name,-6} sprint {player.m_velocity.x:0.00}, stamina spent {stamina - player.m_stamina:0.00}, cart mass {cart.m_body.mass:0.00}");
}

// The loader destroys the plug-in's GameObject at shutdown.
Object.Destroy(loader);
Call(player, "UpdateWalking", 1f);
Console.WriteLine($"unloaded: cart mass {cart.m_body.mass:0.00}, sprint {player.m_velocity.x:0.00}");

// The game calls these private methods itself.
static void Call(object target, string method, params object[] arguments) =>
    AccessTools.Method(target.GetType(), method).Invoke(target, arguments);
