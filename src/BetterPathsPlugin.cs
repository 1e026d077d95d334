/*
 * Speeds up movement, reduces sprint stamina drain and lightens a pulled cart while the local
 * player stands on a road, with separate settings for two road kinds. Awake builds both settings
 * groups from the BepInEx config, then installs each patch group in its own Harmony instance.
 * Every patch calls FindRoad to learn which settings, if any, apply to the ground under the
 * player. The movement patches change values only for one call and put them back afterwards. The
 * cart patches keep a table of reduced carts so their mass can be restored when the road changes,
 * ownership is lost or the plugin is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterPaths
{
    [BepInPlugin(Id, "BetterPaths", "0.1.0")]
    public sealed class BetterPathsPlugin : BaseUnityPlugin
    {
        public const string Id = "com.dalvino.betterpaths";
        /// <summary>
        /// Holds only the Harmony instances whose patching succeeded, so OnDestroy unpatches just
        /// those.
        /// </summary>
        private readonly List<Harmony> patches = new List<Harmony>();
        /// <summary>
        /// Static so the static patch classes can reach both settings groups through FindRoad.
        /// </summary>
        private static BetterPathsPlugin instance;
        private RoadSettings pathen;
        private RoadSettings pavedRoad;

        private void Awake()
        {
            instance = this;
            pathen = new RoadSettings(Config, "Pathen", 50f);
            pavedRoad = new RoadSettings(Config, "Paved Road", 80f);

            // Each feature gets its own Harmony id, so a failure in one leaves the other working.
            Install("movement", typeof(MovementPatches));
            Install("cart", typeof(CartPatches));
        }

        private void Install(string feature, Type patchType)
        {
            Harmony harmony = new Harmony(Id + "." + feature);
            try
            {
                harmony.CreateClassProcessor(patchType).Patch();
                patches.Add(harmony);
                Logger.LogInfo("BetterPaths enabled " + feature + ".");
            }
            catch (Exception error)
            {
                // Removes any methods this instance had already patched before the exception, so
                // the feature is either fully on or fully off.
                harmony.UnpatchSelf();
                Logger.LogError($"BetterPaths could not enable {feature}: {error}");
            }
        }

        private void OnDestroy()
        {
            // Unpatching comes before RestoreCarts, so the restoring SetMass calls no longer pass
            // through ReduceMass and are not reduced again.
            foreach (Harmony harmony in patches)
                harmony.UnpatchSelf();
            CartPatches.RestoreCarts();
            instance = null;
        }

        /// <summary>
        /// Binds one config section per road kind, holding three percentages and a set of built
        /// piece names treated as that road.
        /// </summary>
        private sealed class RoadSettings
        {
            internal readonly ConfigEntry<float> StaminaReduction;
            internal readonly ConfigEntry<float> SpeedIncrease;
            internal readonly ConfigEntry<float> CartMassReduction;
            /// <summary>
            /// Case-insensitive, so names in the config match prefab names whatever their casing.
            /// </summary>
            internal readonly HashSet<string> Prefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            internal RoadSettings(ConfigFile config, string section, float staminaReduction)
            {
                StaminaReduction = BindPercent(
                    config,
                    section,
                    "Sprint Stamina Reduction",
                    staminaReduction,
                    100f,
                    "Percentage reduction in stamina spent sprinting on this surface.");
                SpeedIncrease = BindPercent(
                    config,
                    section,
                    "Speed Increase",
                    20f,
                    200f,
                    "Percentage increase to walk, jog and sprint speed on this surface.");
                // The maximum of 99 keeps the mass factor at 0.01 or more, so a cart's mass is
                // never scaled to zero.
                CartMassReduction = BindPercent(
                    config,
                    section,
                    "Cart Mass Reduction",
                    50f,
                    99f,
                    "Percentage reduction in physical cart mass when its puller is on this surface.");

                ConfigEntry<string> prefabNames = config.Bind(
                    section,
                    "Extra Road Prefabs",
                    "",
                    "Comma-separated prefab IDs of built road pieces that should use these settings.");
                // Fills the set once at startup; the handler below rebuilds it whenever the entry
                // changes at runtime.
                UpdatePrefabNames();
                prefabNames.SettingChanged += (sender, args) => UpdatePrefabNames();

                void UpdatePrefabNames()
                {
                    Prefabs.Clear();
                    // The empty default splits into a single empty item, which the length check
                    // drops, leaving the set empty.
                    foreach (string prefab in prefabNames.Value.Split(','))
                    {
                        string trimmed = prefab.Trim();
                        if (trimmed.Length > 0)
                            Prefabs.Add(trimmed);
                    }
                }
            }

            /// <summary>
            /// Every percentage is clamped by the config to the range 0 to maximum.
            /// </summary>
            private static ConfigEntry<float> BindPercent(
                ConfigFile config,
                string section,
                string key,
                float value,
                float maximum,
                string description)
            {
                return config.Bind(
                    section,
                    key,
                    value,
                    new ConfigDescription(
                        description,
                        new AcceptableValueRange<float>(0f, maximum)));
            }
        }

        /// <summary>
        /// Returns the settings for the surface under the local player, or null when no bonus
        /// applies. Painted terrain is read from the heightmap's paint mask; other ground is
        /// matched by piece name against the configured sets.
        /// </summary>
        private static RoadSettings FindRoad(Player player)
        {
            // Only the local, living player standing on the ground gets a bonus; other characters,
            // and a player who is airborne, swimming, riding or teleporting, get none.
            if (!player ||
                player != Player.m_localPlayer ||
                player.IsDead() ||
                player.IsTeleporting() ||
                !player.IsOnGround() ||
                player.IsSwimming() ||
                player.IsRiding())
            {
                return null;
            }

            Collider ground = player.GetLastGroundCollider();
            if (!ground)
                return null;

            if (ground.TryGetComponent(out Heightmap heightmap))
            {
                Texture2D paintMask = heightmap.GetPaintMask();
                // A paint mask that cannot be read on the CPU yields no bonus rather than a failed
                // pixel read.
                if (!paintMask || !paintMask.isReadable)
                    return null;

                heightmap.WorldToVertexMask(player.transform.position, out int x, out int y);
                Color paint = heightmap.GetPaintMask(x, y);
                // A channel counts only when it is at least 0.4 and strictly larger than both
                // others. For example, (r 0.1, g 0.2, b 0.7) is paved road, while r and b both at
                // 0.5 match neither.
                if (paint.b >= 0.4f && paint.b > paint.r && paint.b > paint.g)
                    return instance.pavedRoad;
                if (paint.r >= 0.4f && paint.r > paint.b && paint.r > paint.g)
                    return instance.pathen;
                return null;
            }

            // Skips the component search when neither section lists extra prefabs.
            if (instance.pathen.Prefabs.Count == 0 && instance.pavedRoad.Prefabs.Count == 0)
                return null;

            Piece piece = ground.GetComponentInParent<Piece>();
            if (!piece)
                return null;
            string prefab = piece.gameObject.name;
            // Unity names spawned copies "name(Clone)"; removing that suffix and trailing spaces
            // recovers "name" for the lookup.
            if (prefab.EndsWith("(Clone)", StringComparison.Ordinal))
                prefab = prefab.Substring(0, prefab.Length - "(Clone)".Length).TrimEnd();
            // Paved road is checked first, so a name listed in both sections uses paved settings.
            if (instance.pavedRoad.Prefabs.Contains(prefab))
                return instance.pavedRoad;
            return instance.pathen.Prefabs.Contains(prefab) ? instance.pathen : null;
        }

        [HarmonyPatch]
        private static class MovementPatches
        {
            /// <summary>
            /// Scales all three speeds for this call only. At a 20 percent increase the multiplier
            /// is 1.2, so a speed of 5 becomes 6.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "UpdateWalking", typeof(float))]
            private static void ApplySpeed(Character __instance, out Speeds? __state)
            {
                // A null state tells the finalizer that nothing was changed and nothing needs
                // restoring.
                __state = null;
                RoadSettings road = FindRoad(__instance as Player);
                if (road == null || road.SpeedIncrease.Value <= 0f)
                    return;

                __state = new Speeds(__instance);
                float multiplier = 1f + road.SpeedIncrease.Value / 100f;
                __instance.m_walkSpeed *= multiplier;
                __instance.m_speed *= multiplier;
                __instance.m_runSpeed *= multiplier;
            }

            /// <summary>
            /// A finalizer runs even when UpdateWalking throws, so the boosted speeds never stay on
            /// the character or build up over later calls.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Character), "UpdateWalking", typeof(float))]
            private static void RestoreSpeed(Character __instance, Speeds? __state)
            {
                if (__state.HasValue)
                    __state.Value.Restore(__instance);
            }

            /// <summary>
            /// Lowers the sprint drain for this call. At 50 percent a drain of 10 becomes 5; at 100
            /// percent sprinting costs nothing.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "CheckRun", typeof(Vector3), typeof(float))]
            private static void ReduceStaminaDrain(Player __instance, ref float ___m_runStaminaDrain, out float? __state)
            {
                __state = null;
                RoadSettings road = FindRoad(__instance);
                if (road == null || road.StaminaReduction.Value <= 0f)
                    return;

                // Saves the unscaled drain so the finalizer can restore it after CheckRun returns
                // or throws.
                __state = ___m_runStaminaDrain;
                ___m_runStaminaDrain *= 1f - road.StaminaReduction.Value / 100f;
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Player), "CheckRun", typeof(Vector3), typeof(float))]
            private static void RestoreStaminaDrain(ref float ___m_runStaminaDrain, float? __state)
            {
                if (__state.HasValue)
                    ___m_runStaminaDrain = __state.Value;
            }

            /// <summary>
            /// Snapshot of the three speed fields taken before scaling, written back unchanged by
            /// Restore.
            /// </summary>
            private readonly struct Speeds
            {
                private readonly float walk;
                private readonly float jog;
                private readonly float sprint;

                internal Speeds(Character character)
                {
                    walk = character.m_walkSpeed;
                    jog = character.m_speed;
                    sprint = character.m_runSpeed;
                }

                internal void Restore(Character character)
                {
                    character.m_walkSpeed = walk;
                    character.m_speed = jog;
                    character.m_runSpeed = sprint;
                }
            }
        }

        [HarmonyPatch]
        private static class CartPatches
        {
            /// <summary>
            /// Maps each cart whose mass is currently reduced to the percentage used and the mass
            /// passed in before reduction. Carts without a reduction are kept out of it.
            /// </summary>
            private static readonly Dictionary<Vagon, (float Reduction, float OriginalMass)> ReducedCarts =
                new Dictionary<Vagon, (float, float)>();
            private static Action<Vagon> updateMass;
            private static Action<Vagon, float> setMass;

            /// <summary>
            /// Resolves the cart's own UpdateMass and SetMass methods as delegates before any patch
            /// is applied, for use by the postfix and by RestoreCarts.
            /// </summary>
            [HarmonyPrepare]
            private static void Prepare()
            {
                updateMass = AccessTools.MethodDelegate<Action<Vagon>>(
                    AccessTools.DeclaredMethod(typeof(Vagon), "UpdateMass", Type.EmptyTypes));
                setMass = AccessTools.MethodDelegate<Action<Vagon, float>>(
                    AccessTools.DeclaredMethod(typeof(Vagon), "SetMass", new[] { typeof(float) }));
            }

            /// <summary>
            /// Only the client that owns the cart's network object changes its mass.
            /// </summary>
            private static bool OwnsCart(ZNetView view)
            {
                return view && view.IsValid() && view.IsOwner();
            }

            /// <summary>
            /// Returns the mass reduction percentage, or 0 unless the cart's joint is attached to
            /// the local player's own body.
            /// </summary>
            private static float GetReduction(ConfigurableJoint joint)
            {
                Player player = Player.m_localPlayer;
                if (!player || !joint)
                    return 0f;

                Rigidbody puller = joint.connectedBody;
                if (!puller || puller.gameObject != player.gameObject)
                    return 0f;

                return FindRoad(player)?.CartMassReduction.Value ?? 0f;
            }

            /// <summary>
            /// Priority.Last places this prefix after other prefixes, so it scales the mass they
            /// leave behind.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Vagon), "SetMass", typeof(float))]
            [HarmonyPriority(Priority.Last)]
            private static void ReduceMass(
                Vagon __instance,
                ZNetView ___m_nview,
                ConfigurableJoint ___m_attachJoin,
                ref float __0)
            {
                // For a cart that is not owned or not pulled on a road, the reduction is 0 and the
                // mass passes through unchanged.
                float reduction = OwnsCart(___m_nview) ? GetReduction(___m_attachJoin) : 0f;
                if (reduction <= 0f)
                {
                    ReducedCarts.Remove(__instance);
                    return;
                }

                // Records the mass before scaling. For example, 100 at 50 percent is stored as
                // (50, 100) and set as 50.
                ReducedCarts[__instance] = (reduction, __0);
                __0 *= 1f - reduction / 100f;
            }

            /// <summary>
            /// Checks every frame whether the reduction under the puller has changed since it was
            /// last applied.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Vagon), "Update")]
            private static void RefreshMassOnRoadChange(
                Vagon __instance,
                ZNetView ___m_nview,
                ConfigurableJoint ___m_attachJoin)
            {
                // When the cart is absent, reduced stays at its default, so its Reduction reads 0.
                bool wasReduced = ReducedCarts.TryGetValue(__instance, out var reduced);
                // A cart owned by another client gets its stored original mass back and leaves the
                // table.
                if (!OwnsCart(___m_nview))
                {
                    if (wasReduced)
                    {
                        ReducedCarts.Remove(__instance);
                        setMass(__instance, reduced.OriginalMass);
                    }
                    return;
                }

                // Exact float comparison works because both sides come from the same config value.
                // For example, a cart stored at 50 that leaves the road compares 50 with 0 and has
                // its mass updated.
                if (reduced.Reduction != GetReduction(___m_attachJoin))
                    updateMass(__instance);
            }

            /// <summary>
            /// Drops destroyed carts so the table does not keep entries for them.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Vagon), "OnDestroy")]
            private static void ForgetCart(Vagon __instance)
            {
                ReducedCarts.Remove(__instance);
            }

            /// <summary>
            /// Puts back the original mass of every cart still reduced, then empties the table.
            /// </summary>
            internal static void RestoreCarts()
            {
                foreach (var pair in ReducedCarts)
                {
                    // The Unity bool check skips carts that have already been destroyed.
                    if (pair.Key)
                        setMass(pair.Key, pair.Value.OriginalMass);
                }
                ReducedCarts.Clear();
            }
        }
    }
}
