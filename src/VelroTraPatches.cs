/*
 * Harmony patches that feed the plug-in's combat state from the game's own methods. While the
 * local player's melee, area or projectile hits are dealt, CurrentSource names their weapon, and
 * the postfixes clear it afterwards. A hit on the local player from an attacker with a recent
 * recorded hit goes to TryOffensiveParry first. While InOffensiveBlock is set, blocking uses
 * ActiveCounterSkill, a stagger of ActiveParryTarget is noted and new effect sounds are
 * re-pitched. Ranged windups of other characters are tracked from Attack.Start until Stop or
 * launch and announced by routed RPC.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelroTra
{
    /// <summary>
    /// While the local player's melee or area attack deals its hits, those hits are recorded
    /// against it.
    /// </summary>
    [HarmonyPatch]
    internal static class AttackSourcePatch
    {
        /// <summary>
        /// Harmony patches each method yielded here, so melee and area attacks share this prefix
        /// and postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }

        private static void Prefix(Attack __instance, Humanoid ___m_character)
        {
            if (___m_character == null || ___m_character != Player.m_localPlayer) return;
            VelroTraPlugin.CurrentSource = new AttackSourceContext { Weapon = __instance.GetWeapon(), Attack = __instance };
        }

        private static void Postfix()
        {
            VelroTraPlugin.CurrentSource = null;
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class ProjectileSourcePatch
    {
        private static void Prefix(Projectile __instance)
        {
            // A projectile carries no Attack, so only its weapon is recorded, and IsProjectile
            // marks the source.
            if (__instance.m_owner == null || __instance.m_owner != Player.m_localPlayer) return;
            VelroTraPlugin.CurrentSource = new AttackSourceContext { Weapon = __instance.m_weapon, IsProjectile = true };
        }

        private static void Postfix()
        {
            VelroTraPlugin.CurrentSource = null;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ActualHitPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            // Runs for every character's damage, not only the local player's hits.
            // Character.RPC_Damage blocks before ApplyDamage, so a blocked hit reports only what
            // the block left.
            VelroTraPlugin.RegisterActualPlayerHit(__instance, hit, hit.GetTotalDamage());
        }
    }

    /// <summary>
    /// The attack's own skill raise is the normal XP that the bonus for a counter is measured
    /// against.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    internal static class NormalXpPatch
    {
        private static void Prefix(Skills.SkillType skill, float value)
        {
            var source = VelroTraPlugin.CurrentSource;
            // GrantingBonusXp keeps the plug-in's own bonus raises from being taken as the normal
            // amount.
            if (source == null || VelroTraPlugin.GrantingBonusXp) return;
            foreach (var record in source.Records)
            {
                // Attack.HitAll raises the skill after every target's Damage call. So a sword
                // melee hit with m_raiseSkillAmount 1 (times 1.5) stores NormalXp 1.5 on each
                // Swords record of the source.
                if (record.Skill == skill) record.NormalXp = value;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class OffensiveParryPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || VelroTraPlugin.InOffensiveBlock) return;
            var attacker = hit.GetAttacker();
            var record = VelroTraPlugin.GetRecentHit(attacker);
            if (record == null) return;
            // The hit goes on into the damage as the block left it.
            VelroTraPlugin.TryOffensiveParry(player, hit, attacker, record, false);
        }
    }

    /// <summary>
    /// During a counter the block is as good as the countering weapon's skill.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetSkillFactor")]
    internal static class CounterSkillPatch
    {
        private static void Prefix(ref Skills.SkillType skill)
        {
            // skill is passed by ref, so Humanoid.BlockAttack asks for Blocking and gets the
            // factor of ActiveCounterSkill instead.
            if (VelroTraPlugin.InOffensiveBlock && skill == Skills.SkillType.Blocking) skill = VelroTraPlugin.ActiveCounterSkill;
        }
    }

    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class ParryStaggerPatch
    {
        private static void Prefix(Character __instance)
        {
            // The stagger is only noted here, and the original still runs. A timed block in
            // Humanoid.BlockAttack staggers the attacker through this method.
            if (VelroTraPlugin.InOffensiveBlock && __instance == VelroTraPlugin.ActiveParryTarget) VelroTraPlugin.OffensiveParryStaggerSeen = true;
        }
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class CounterSoundPatch
    {
        private static void Postfix(GameObject[] __result)
        {
            if (!VelroTraPlugin.InOffensiveBlock || __result == null) return;
            foreach (var effect in __result)
            {
                // Pitches multiply, so an effect at pitch 1 with CounterSoundPitch 0.8 plays at
                // 0.8.
                foreach (var audio in effect.GetComponentsInChildren<AudioSource>()) audio.pitch *= VelroTraPlugin.CounterSoundPitch.Value;
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class RangedWindupStartPatch
    {
        private static void Postfix(Attack __instance, Humanoid character)
        {
            if (character == null || character.IsPlayer() || !VelroTraPlugin.IsRangedAttack(__instance)) return;
            // Keyed by instance ID, so a newer windup by the same character replaces the older
            // entry.
            VelroTraPlugin.RangedWindups[character.GetInstanceID()] = new RangedWindupState
            {
                Owner = character,
                Attack = __instance,
                StartedAt = Time.time
            };
            VelroTraPlugin.BroadcastRangedWindup(character, __instance, true);
        }
    }

    [HarmonyPatch(typeof(Attack), "Stop")]
    internal static class RangedWindupStopPatch
    {
        private static void Postfix(Attack __instance, Humanoid ___m_character)
        {
            // Every stopped attack lands here, ranged or not. Humanoid.Stagger stops the current
            // attack, so staggering an archer ends its windup here too.
            VelroTraPlugin.EndRangedWindup(___m_character, __instance);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class RangedWindupLaunchPatch
    {
        private static void Postfix(Attack __instance, Humanoid ___m_character, bool ___m_projectileAttackStarted)
        {
            // Read after the trigger has run. Only the projectile branch sets it, so melee and
            // area triggers keep the windup going.
            if (___m_projectileAttackStarted) VelroTraPlugin.EndRangedWindup(___m_character, __instance);
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    internal static class RangedWindupRpcPatch
    {
        private static void Postfix(ZRoutedRpc __instance)
        {
            // A constructor postfix, so every new ZRoutedRpc has the handler before any call can
            // reach it.
            __instance.Register<ZPackage>(VelroTraPlugin.RangedWindupRpc, VelroTraPlugin.RPC_RangedWindup);
        }
    }
}
