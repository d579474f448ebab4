/*
 * Harmony patches pass game events about creatures, hits, headshots and explosives to the active
 * challenge runtime, and do nothing when CfChallengeRuntime.Current is null. Creature start
 * callbacks register possible bosses, and the client stop callback releases them. Three different
 * hit entry points report damage, each tagged with its own HitEventSource. Headshots are detected
 * by comparing the size of the kill-score bonus collection before and after CheckHeadshot. A
 * separate patch hides two private testing counters from PlayerVitals.Update on the frame G goes
 * down, then puts them back.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CFChallenge.Plugin.Runtime;

internal static class CfChallengeHooks
{
    /// <summary>
    /// Read as a static field with GetValue(null); if the field cannot be found this is null and
    /// headshot detection never fires.
    /// </summary>
    private static readonly FieldInfo? KillScoreBonusesField = AccessTools.Field(typeof(KillScoreCalculator), "_bonuses");
    /// <summary>
    /// Private PlayerVitals counters; the key patch only acts when both this and the fullness field
    /// resolved.
    /// </summary>
    private static readonly FieldInfo? NoSkillTestingDamageField = AccessTools.Field(typeof(PlayerVitals), "_testingDamage");
    private static readonly FieldInfo? NoSkillTestingFullnessLostField = AccessTools.Field(typeof(PlayerVitals), "_testingFullnessLost");

    /// <summary>
    /// Returns the bonus count, or -1 when the field is missing or is not an
    /// ICollection&lt;Bonus&gt;, so callers can tell "unknown" from an empty collection.
    /// </summary>
    private static int GetOfficialBonusCount()
    {
        if (KillScoreBonusesField?.GetValue(null) is not ICollection<Bonus> bonuses)
        {
            return -1;
        }

        return bonuses.Count;
    }

    /// <summary>
    /// The server start hook below calls the same method, so a creature is registered on whichever
    /// side starts it.
    /// </summary>
    [HarmonyPatch(typeof(Creature), nameof(Creature.OnStartClient))]
    private static class CreatureStartClientPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Creature __instance)
        {
            CfChallengeRuntime.Current?.RegisterBossCreature(__instance);
        }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.OnStartServer))]
    private static class CreatureStartServerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Creature __instance)
        {
            CfChallengeRuntime.Current?.RegisterBossCreature(__instance);
        }
    }

    /// <summary>
    /// A prefix, so the runtime sees the creature before the game's own stop logic runs.
    /// </summary>
    [HarmonyPatch(typeof(Creature), nameof(Creature.OnStopClient))]
    private static class CreatureStopClientPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Creature __instance)
        {
            CfChallengeRuntime.Current?.HandleBossStopped(__instance);
        }
    }

    [HarmonyPatch(typeof(Server), nameof(Server.HitCreature))]
    private static class ServerHitCreaturePatch
    {
        /// <summary>
        /// A hit counts as ranged unless the held item is a Melee, so a null player, no Holding or
        /// an empty hand is recorded as ranged.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Creature creature, Player playerWhoHit, int damage, Vector3 hitPoint)
        {
            var equippedMelee = playerWhoHit?.Holding?.HeldItem is Melee;
            CfChallengeRuntime.Current?.RecordCreatureHit(creature, playerWhoHit, hitPoint, !equippedMelee, damage, false, false, HitEventSource.LocalHit);
        }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.ObserverHit))]
    private static class CreatureObserverHitPatch
    {
        /// <summary>
        /// Observer hits are always recorded as ranged, using the reported hit position.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Creature __instance, Player playerWhoHit, Vector3 pos, Vector3 dir, int damage)
        {
            CfChallengeRuntime.Current?.RecordCreatureHit(__instance, playerWhoHit, pos, true, damage, false, false, HitEventSource.ObserverHit);
        }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.ObserverExplosionHit))]
    private static class CreatureObserverExplosionHitPatch
    {
        /// <summary>
        /// No hit point is given here, so the creature's own position stands in; the explosion flag
        /// is set and ranged is false.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Creature __instance, Player player, Vector3 dir, int damage)
        {
            CfChallengeRuntime.Current?.RecordCreatureHit(__instance, player, __instance.transform.position, false, damage, true, false, HitEventSource.ObserverExplosionHit);
        }
    }

    [HarmonyPatch(typeof(Creature), nameof(Creature.OnDeath))]
    private static class CreatureDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Creature __instance)
        {
            CfChallengeRuntime.Current?.HandleCreatureDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(KillScoreCalculator), nameof(KillScoreCalculator.CheckHeadshot))]
    private static class OfficialHeadshotPatch
    {
        /// <summary>
        /// __state carries the pre-call bonus count into the postfix. For example, 3 before and 4
        /// after records a headshot, while -1 before disables the check.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(out int __state)
        {
            __state = GetOfficialBonusCount();
        }

        [HarmonyPostfix]
        private static void Postfix(Creature creature, int __state)
        {
            if (__state >= 0 && GetOfficialBonusCount() > __state)
            {
                CfChallengeRuntime.Current?.RecordOfficialHeadshot(creature);
            }
        }
    }

    [HarmonyPatch(typeof(Explosive), nameof(Explosive.OnDrop))]
    private static class ExplosiveDropPatch
    {
        /// <summary>
        /// The result of PrepareExplosiveDrop is passed to RegisterExplosiveDrop after the drop;
        /// without a runtime it is false.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Explosive __instance, out bool __state)
        {
            __state = CfChallengeRuntime.Current?.PrepareExplosiveDrop(__instance) ?? false;
        }

        [HarmonyPostfix]
        private static void Postfix(Explosive __instance, bool __state)
        {
            CfChallengeRuntime.Current?.RegisterExplosiveDrop(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.DestroyItem))]
    private static class ItemDestroyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Item __instance)
        {
            // Only explosives are reported; every other destroyed item is ignored.
            if (__instance is Explosive explosive)
            {
                CfChallengeRuntime.Current?.RegisterExplosiveDestroyed(explosive);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerVitals), nameof(PlayerVitals.Update))]
    private static class PlayerVitalsNoSkillKeyPatch
    {
        /// <summary>
        /// Only for the local player's vitals on the frame G is pressed. Both counters are saved
        /// and set to 0, so this Update sees no testing damage or fullness loss. The postfix writes
        /// the saved values back, so damage 25 and fullness 10 read as 0 and 0 during Update, then
        /// 25 and 10 again afterwards.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerVitals __instance, out TestingState __state)
        {
            __state = default;

            if (__instance == Player.LocalPlayer?.Vitals
                && Input.GetKeyDown(KeyCode.G)
                && NoSkillTestingDamageField is not null
                && NoSkillTestingFullnessLostField is not null
                && NoSkillTestingDamageField.GetValue(__instance) is int damage
                && NoSkillTestingFullnessLostField.GetValue(__instance) is int fullnessLost)
            {
                __state = new TestingState(true, damage, fullnessLost);
                NoSkillTestingDamageField.SetValue(__instance, 0);
                NoSkillTestingFullnessLostField.SetValue(__instance, 0);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerVitals __instance, TestingState __state)
        {
            // Changed is false on every other frame because the prefix starts from default.
            if (__state.Changed)
            {
                NoSkillTestingDamageField?.SetValue(__instance, __state.Damage);
                NoSkillTestingFullnessLostField?.SetValue(__instance, __state.FullnessLost);
            }
        }

        /// <summary>
        /// Carries the saved counters from prefix to postfix; default(TestingState) means nothing
        /// was touched.
        /// </summary>
        private readonly struct TestingState
        {
            public TestingState(bool changed, int damage, int fullnessLost)
            {
                Changed = changed;
                Damage = damage;
                FullnessLost = fullnessLost;
            }

            public bool Changed { get; }
            public int Damage { get; }
            public int FullnessLost { get; }
        }
    }
}
