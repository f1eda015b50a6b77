/*
 * Turns a hit the local player lands into a perfect parry against the enemy that was hit.
 * RegisterActualPlayerHit stores one record per target, and TryOffensiveParry uses a recent record
 * to test an incoming blockable hit from that target against the game's stagger math. If the test
 * passes, it calls the game's BlockAttack with the player's weapon briefly set up as a parrying
 * weapon. On success the record is marked used, the player's combo skips to its last step and
 * bonus weapon XP is queued. Enemy ranged wind-ups are shared with all peers by a routed RPC so a
 * hit landed during one can interrupt it, and Unity Invoke timers prune old hits and pay out XP.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace VelroTra
{
    /// <summary>
    /// Requires the same version on server and clients, and requires the mod on both, because
    /// MinimumRequiredVersion equals CurrentVersion and ModRequired is set.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public sealed class VelroTraPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "anvil.meisterhau";
        public const string ModName = "Anvil's Meisterhau";
        public const string ModVersion = "0.2.5";

        /// <summary>
        /// Largest age, in seconds, a recorded hit may have for GetRecentHit to return it.
        /// </summary>
        internal const float VanillaPerfectParryWindow = 0.25f;
        /// <summary>
        /// Name of the routed RPC that carries ranged wind-up start and stop messages. Prefixing it
        /// with the plugin GUID keeps it apart from other RPC names.
        /// </summary>
        internal const string RangedWindupRpc = ModGuid + ".rangedwindup";

        internal static readonly ConfigSync ServerConfig = new ConfigSync(ModGuid)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion,
            MinimumRequiredVersion = ModVersion,
            ModRequired = true
        };

        internal static VelroTraPlugin Instance;
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> OffensiveBlockPower;
        internal static ConfigEntry<float> RangedInterruptDamageFactor;
        internal static ConfigEntry<float> WeaponXpMultiplier;
        internal static ConfigEntry<float> CounterSoundPitch;

        /// <summary>
        /// Keyed by the instance ID of the character the player hit, so a record is found again
        /// when that same character later becomes the attacker. Each new hit on a target replaces
        /// that target's older record.
        /// </summary>
        internal static readonly Dictionary<int, HitRecord> RecentHits = new Dictionary<int, HitRecord>();
        internal static readonly Dictionary<int, RangedWindupState> RangedWindups = new Dictionary<int, RangedWindupState>();
        /// <summary>
        /// Keyed by the attacker's network object ID, because instance IDs are local to each
        /// client. Entries are filled by RPC_RangedWindup, and GetActiveRangedWindup drops them
        /// after 10 seconds.
        /// </summary>
        internal static readonly Dictionary<ZDOID, RangedWindupState> NetworkRangedWindups = new Dictionary<ZDOID, RangedWindupState>();
        internal static readonly List<PendingXp> PendingXpAwards = new List<PendingXp>();
        /// <summary>
        /// Scratch list reused by PruneOldHits, because entries can't be removed from RecentHits
        /// while it is being enumerated.
        /// </summary>
        internal static readonly List<int> PruneKeys = new List<int>();

        /// <summary>
        /// Weapon and attack behind the player's current hit. RegisterActualPlayerHit does nothing
        /// while this is null.
        /// </summary>
        internal static AttackSourceContext CurrentSource;
        /// <summary>
        /// These statics are set only for the length of one RunVanillaPerfectParry call, so other
        /// code running inside BlockAttack can tell a counter-parry from a normal block.
        /// </summary>
        internal static bool InOffensiveBlock;
        internal static bool GrantingBonusXp;
        internal static Skills.SkillType ActiveCounterSkill = Skills.SkillType.None;
        internal static Character ActiveParryTarget;
        internal static bool ActiveCounterIsRanged;
        /// <summary>
        /// RunVanillaPerfectParry only clears this flag; the counter counts as a success only if it
        /// is true when BlockAttack returns.
        /// </summary>
        internal static bool OffensiveParryStaggerSeen;

        /// <summary>
        /// Private game members reached by reflection. Each lookup yields null if the member is
        /// missing, and every use below checks for that first.
        /// </summary>
        private static readonly MethodInfo BlockAttackMethod = AccessTools.Method(
            typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) });
        private static readonly FieldInfo LeftItemField = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly FieldInfo RightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo BlockTimerField = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly FieldInfo NextChainField = AccessTools.Field(typeof(Attack), "m_nextAttackChainLevel");
        private static readonly FieldInfo CurrentChainField = AccessTools.Field(typeof(Attack), "m_currentAttackCainLevel");
        private static readonly FieldInfo CurrentAttackField = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static readonly FieldInfo ProjectileAttackStartedField = AccessTools.Field(typeof(Attack), "m_projectileAttackStarted");
        private static readonly FieldInfo StaggerDamageField = AccessTools.Field(typeof(Character), "m_staggerDamage");
        private static readonly MethodInfo GetStaggerThresholdMethod = AccessTools.Method(typeof(Character), "GetStaggerTreshold");
        private static readonly MethodInfo ModifyDamageMethod = AccessTools.Method(
            typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) });

        private Harmony _harmony;
        private bool _xpInvokePending;
        private bool _hitPruneInvokePending;

        private void Awake()
        {
            Instance = this;
            // Not synced itself; registered as ServerSync's locking entry so the server decides
            // whether clients may change the synced values.
            LockConfiguration = Config.Bind("Server", "LockConfiguration", true,
                "Server controls and locks all Meisterhau gameplay settings for connected clients.");
            ServerConfig.AddLockingConfigEntry(LockConfiguration);
            Enabled = BindSynced("General", "Enabled", true, "Enable Anvil's Meisterhau.");
            OffensiveBlockPower = BindSynced("Balance", "OffensiveParryPower", 1.5f,
                "Multiplier on the attacking melee weapon's vanilla parry power.");
            RangedInterruptDamageFactor = BindSynced("Balance", "RangedInterruptDamageFactor", 0.5f,
                "Fraction of ranged weapon damage used as base interrupt power.");
            WeaponXpMultiplier = BindSynced("Balance", "WeaponSkillXP", 3f,
                "Total weapon-skill XP for a successful Meisterhau versus a normal connected hit.");
            CounterSoundPitch = BindSynced("Feedback", "CounterSoundPitch", 1.5f,
                "Pitch/speed multiplier for the vanilla parry sound during Meisterhau.");
            // Patching has to come after all config entries are bound, since patch code can read
            // them.
            _harmony = new Harmony(ModGuid);
            PatchOwnHarmonyClasses();
            Logger.LogInfo(ModName + " " + ModVersion + " loaded. Multiplayer enforcement and server config sync enabled.");
        }

        /// <summary>
        /// Binds a local config entry and registers it with ServerSync, so the server's value
        /// replaces the client's while the lock is on.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string section, string key, T value, string description)
        {
            var entry = Config.Bind(section, key, value, description);
            ServerConfig.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Applies only types in this plugin's own namespace that carry a HarmonyPatch attribute,
        /// one class processor per type. Patch classes placed in another namespace are not applied.
        /// </summary>
        private void PatchOwnHarmonyClasses()
        {
            var ns = typeof(VelroTraPlugin).Namespace;
            foreach (var candidate in typeof(VelroTraPlugin).Assembly.GetTypes())
            {
                if (candidate.Namespace != ns) continue;
                var patchAttributes = candidate.GetCustomAttributes(typeof(HarmonyPatch), true);
                if (patchAttributes == null || patchAttributes.Length == 0) continue;
                _harmony.CreateClassProcessor(candidate).Patch();
            }
        }

        /// <summary>
        /// Stops the pending Invoke timers and resets their flags so a later schedule call is not
        /// blocked, then empties the hit and XP state and removes all of this Harmony instance's
        /// patches.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke();
            _xpInvokePending = _hitPruneInvokePending = false;
            PendingXpAwards.Clear();
            RecentHits.Clear();
            PruneKeys.Clear();
            if (_harmony != null) _harmony.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Invoke target looked up by name in SchedulePendingXp, so renaming this method breaks the
        /// timer. The flag is cleared before rescheduling so awards that are not yet due get a new
        /// timer.
        /// </summary>
        private void ResolvePendingXpDue()
        {
            _xpInvokePending = false;
            ResolvePendingXp();
            SchedulePendingXp();
        }

        /// <summary>
        /// Keeps at most one pending timer, aimed at the earliest ResolveAt. For example, awards
        /// due at 10.05 and 10.20 with Time.time 10.00 set a 0.05 s timer; the 10.20 award is
        /// rescheduled when that timer fires. The 0.001 s floor keeps an overdue award from giving
        /// a zero or negative delay.
        /// </summary>
        private static void SchedulePendingXp()
        {
            var plugin = Instance;
            if (plugin == null || PendingXpAwards.Count == 0 || plugin._xpInvokePending) return;
            var next = float.PositiveInfinity;
            foreach (var pending in PendingXpAwards) if (pending.ResolveAt < next) next = pending.ResolveAt;
            plugin._xpInvokePending = true;
            plugin.Invoke("ResolvePendingXpDue", Mathf.Max(0.001f, next - Time.time));
        }

        /// <summary>
        /// Invoke target looked up by name in ScheduleHitPrune. Same pattern as
        /// ResolvePendingXpDue: clear the flag, prune, then schedule for whatever remains.
        /// </summary>
        private void PruneHitsDue()
        {
            _hitPruneInvokePending = false;
            PruneOldHits();
            ScheduleHitPrune();
        }

        /// <summary>
        /// Aims the timer just after the oldest record passes PruneOldHits' 0.75 s cutoff. The
        /// extra 0.001 s makes record.Time strictly less than the cutoff when the timer fires. A
        /// null or consumed record asks for an immediate prune, clamped to 0.001 s.
        /// </summary>
        private static void ScheduleHitPrune()
        {
            var plugin = Instance;
            if (plugin == null || RecentHits.Count == 0 || plugin._hitPruneInvokePending) return;
            var next = float.PositiveInfinity;
            foreach (var record in RecentHits.Values)
            {
                if (record == null || record.Consumed) { next = Time.time; break; }
                var at = record.Time + 0.751f;
                if (at < next) next = at;
            }
            plugin._hitPruneInvokePending = true;
            plugin.Invoke("PruneHitsDue", Mathf.Max(0.001f, next - Time.time));
        }

        /// <summary>
        /// Removes records older than 0.75 s, null records and consumed records. That limit is
        /// three times the 0.25 s window in which GetRecentHit still returns a record.
        /// </summary>
        internal static void PruneOldHits()
        {
            if (RecentHits.Count == 0) return;
            var cutoff = Time.time - 0.75f;
            PruneKeys.Clear();
            foreach (var pair in RecentHits)
            {
                if (pair.Value == null || pair.Value.Time < cutoff || pair.Value.Consumed) PruneKeys.Add(pair.Key);
            }
            foreach (var key in PruneKeys) RecentHits.Remove(key);
        }

        /// <summary>
        /// Looks up by the attacker's ID because the enemy now attacking is the target of the
        /// stored hit. Returns null for consumed records, records over 0.25 s old, and records
        /// stamped in the future.
        /// </summary>
        internal static HitRecord GetRecentHit(Character attacker)
        {
            if (attacker == null) return null;
            HitRecord record;
            if (!RecentHits.TryGetValue(attacker.GetInstanceID(), out record) || record == null || record.Consumed) return null;
            var age = Time.time - record.Time;
            if (age < 0f || age > VanillaPerfectParryWindow) return null;
            return record;
        }

        /// <summary>
        /// Only weapons whose timed-block bonus is above 1 can make a melee counter.
        /// </summary>
        internal static bool IsUsableCounterWeapon(ItemDrop.ItemData weapon)
        {
            return weapon != null && weapon.m_shared != null && weapon.m_shared.m_timedBlockBonus > 1f;
        }

        /// <summary>
        /// Prefers the skill carried on the hit and falls back to the weapon's own skill type.
        /// </summary>
        internal static Skills.SkillType GetCounterSkill(HitRecord record)
        {
            if (record == null) return Skills.SkillType.None;
            if (record.Skill != Skills.SkillType.None) return record.Skill;
            if (record.Weapon == null || record.Weapon.m_shared == null) return Skills.SkillType.None;
            return record.Weapon.m_shared.m_skillType;
        }

        internal static bool IsMagicSkill(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
        }

        /// <summary>
        /// Adds up to 50% of the base power as the skill factor goes from 0 to 1. For example, base
        /// 40 at factor 0.6 gives 40 × (1 + 0.3) = 52. Factors outside 0–1 are clamped.
        /// </summary>
        internal static float ApplyVanillaBlockSkillScaling(float basePower, float skillFactor)
        {
            return basePower * (1f + Mathf.Clamp01(skillFactor) * 0.5f);
        }

        /// <summary>
        /// Base interrupt power is the ranged weapon's total damage times the config factor. For
        /// example, 60 damage at 0.5 gives 30. Negative inputs count as 0.
        /// </summary>
        internal static float GetRangedInterruptBasePower(HitRecord record)
        {
            if (record == null || record.Weapon == null) return 0f;
            return Mathf.Max(0f, record.Weapon.GetDamage().GetTotalDamage()) * Mathf.Max(0f, RangedInterruptDamageFactor.Value);
        }

        /// <summary>
        /// Counts an attack as ranged if its type is a projectile type, or if it has a projectile
        /// prefab at all.
        /// </summary>
        internal static bool IsRangedAttack(Attack attack)
        {
            if (attack == null) return false;
            return attack.m_attackType == Attack.AttackType.Projectile
                || attack.m_attackType == Attack.AttackType.TriggerProjectile
                || attack.m_attackProjectile != null;
        }

        internal static ZDOID GetCharacterZdoId(Character character)
        {
            if (character == null) return ZDOID.None;
            var view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return ZDOID.None;
            var zdo = view.GetZDO();
            return zdo == null ? ZDOID.None : zdo.m_uid;
        }

        /// <summary>
        /// Rebuilds the damage an enemy's ranged attack would deal, or returns null if its weapon
        /// can't be blocked. The attack's own ModifyDamage is called with a fresh random skill
        /// factor, so two calls can give different damage.
        /// </summary>
        internal static HitData BuildEnemyRangedAttackHit(Humanoid owner, Attack attack)
        {
            if (owner == null || attack == null) return null;
            var weapon = attack.GetWeapon();
            if (weapon == null || weapon.m_shared == null || !weapon.m_shared.m_blockable) return null;
            var hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_staggerMultiplier = attack.m_staggerMultiplier,
                m_skill = weapon.m_shared.m_skillType
            };
            hit.SetAttacker(owner);
            var skillFactor = owner.GetRandomSkillFactor(weapon.m_shared.m_skillType);
            if (ModifyDamageMethod != null) ModifyDamageMethod.Invoke(attack, new object[] { hit, skillFactor });
            return hit;
        }

        /// <summary>
        /// Only the owner of the character's network view sends. The package holds, in order, the
        /// active flag, the ZDOID and, when active, the serialized hit; RPC_RangedWindup reads it
        /// back in that order. If no blockable hit can be built, no start message is sent. Target 0
        /// routes the call to every peer.
        /// </summary>
        internal static void BroadcastRangedWindup(Humanoid owner, Attack attack, bool active)
        {
            if (owner == null || ZRoutedRpc.instance == null) return;
            var view = owner.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            var pkg = new ZPackage();
            pkg.Write(active);
            pkg.Write(zdo.m_uid);
            if (active)
            {
                var hit = BuildEnemyRangedAttackHit(owner, attack);
                if (hit == null) return;
                hit.Serialize(ref pkg);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RangedWindupRpc, pkg);
        }

        /// <summary>
        /// Ignores players and stale calls: state is cleared only if the stored wind-up belongs to
        /// this same attack. The local entry, the network entry and all peers are cleared.
        /// </summary>
        internal static void EndRangedWindup(Humanoid owner, Attack attack)
        {
            if (owner == null || attack == null || owner.IsPlayer()) return;
            RangedWindupState state;
            if (!RangedWindups.TryGetValue(owner.GetInstanceID(), out state) || state == null || state.Attack != attack) return;
            RangedWindups.Remove(owner.GetInstanceID());
            var id = GetCharacterZdoId(owner);
            if (!id.IsNone()) NetworkRangedWindups.Remove(id);
            BroadcastRangedWindup(owner, attack, false);
        }

        /// <summary>
        /// Read errors are caught and logged, so a bad package leaves the dictionary as it was.
        /// StartedAt is this client's receive time, and that time starts the 10 s expiry.
        /// </summary>
        internal static void RPC_RangedWindup(long sender, ZPackage pkg)
        {
            try
            {
                var active = pkg.ReadBool();
                var id = pkg.ReadZDOID();
                if (!active)
                {
                    NetworkRangedWindups.Remove(id);
                    return;
                }
                var hit = new HitData();
                hit.Deserialize(ref pkg);
                NetworkRangedWindups[id] = new RangedWindupState
                {
                    IncomingHit = hit,
                    NetworkId = id,
                    StartedAt = Time.time,
                    IsNetworkState = true
                };
            }
            catch (Exception exception)
            {
                if (Instance != null) Instance.Logger.LogWarning("Meisterhau ranged-windup RPC failed: " + exception.Message);
            }
        }

        /// <summary>
        /// A local wind-up counts only while the character is still in the same attack and its
        /// projectile has not been launched; otherwise the local entry is dropped. The check then
        /// falls through to the network entry, which also applies on clients that do not own the
        /// character.
        /// </summary>
        internal static RangedWindupState GetActiveRangedWindup(Character target)
        {
            if (target == null) return null;
            RangedWindupState local;
            if (RangedWindups.TryGetValue(target.GetInstanceID(), out local) && local != null)
            {
                var localHumanoid = target as Humanoid;
                var localAttack = localHumanoid != null && CurrentAttackField != null ? CurrentAttackField.GetValue(localHumanoid) as Attack : null;
                var projectileStarted = false;
                if (localAttack != null && ProjectileAttackStartedField != null)
                {
                    var projectileValue = ProjectileAttackStartedField.GetValue(localAttack);
                    if (projectileValue is bool) projectileStarted = (bool)projectileValue;
                }
                if (localAttack == local.Attack && localAttack != null && target.InAttack() && !projectileStarted) return local;
                RangedWindups.Remove(target.GetInstanceID());
            }
            var id = GetCharacterZdoId(target);
            if (id.IsNone()) return null;
            RangedWindupState network;
            if (!NetworkRangedWindups.TryGetValue(id, out network) || network == null) return null;
            if (Time.time - network.StartedAt > 10f) { NetworkRangedWindups.Remove(id); return null; }
            return network;
        }

        /// <summary>
        /// Uses a copy of the hit received over the network when there is one, otherwise rebuilds
        /// it from the local owner and attack. The hit is redirected to point from the enemy toward
        /// the player. If the two stand on the same spot, the player's backward direction is used.
        /// </summary>
        internal static HitData BuildRangedWindupHit(RangedWindupState state, Character target, Player player)
        {
            if (state == null || target == null || player == null) return null;
            var hit = state.IncomingHit != null ? state.IncomingHit.Clone() : BuildEnemyRangedAttackHit(state.Owner, state.Attack);
            if (hit == null || !hit.m_blockable) return null;
            hit.SetAttacker(target);
            var direction = player.transform.position - target.transform.position;
            if (direction.sqrMagnitude < 0.0001f) direction = -player.transform.forward;
            hit.m_dir = direction.normalized;
            return hit;
        }

        /// <summary>
        /// Called after each recorded player hit. It runs only on the local player, never against
        /// bosses or dead or staggering targets, and only during an active wind-up. It passes a
        /// cloned hit with the player's stagger kept unchanged.
        /// </summary>
        internal static bool TryRangedWindupInterrupt(Character target, HitRecord record)
        {
            var player = Player.m_localPlayer;
            if (player == null || target == null || record == null) return false;
            if (target.IsBoss() || target.IsDead() || target.IsStaggering()) return false;
            var state = GetActiveRangedWindup(target);
            if (state == null) return false;
            var incoming = BuildRangedWindupHit(state, target, player);
            if (incoming == null) return false;
            var interrupted = TryOffensiveParry(player, incoming, target, record, true, incoming.m_dir, true);
            // Once the interrupt lands, the wind-up is removed both locally and from the network
            // map so the same wind-up can't be countered twice.
            if (interrupted)
            {
                RangedWindups.Remove(target.GetInstanceID());
                var id = GetCharacterZdoId(target);
                if (!id.IsNone()) NetworkRangedWindups.Remove(id);
            }
            return interrupted;
        }

        /// <summary>
        /// Predicts the outcome without changing game state. It computes the counter's block power,
        /// applies the weapon's damage modifiers and that power as armor, then checks that the
        /// resulting stagger damage leaves the player below the stagger threshold.
        /// </summary>
        internal static bool WouldPerfectParrySucceed(Player player, HitData incoming, HitRecord record)
        {
            if (player == null || incoming == null || record == null || record.Weapon == null) return false;
            if (!incoming.m_blockable || !player.HaveStamina(0f)) return false;
            var skill = GetCounterSkill(record);
            if (skill == Skills.SkillType.None || IsMagicSkill(skill)) return false;
            var weapon = record.Weapon;
            var skillFactor = player.GetSkillFactor(skill);
            float blockPower;
            if (record.IsProjectile)
            {
                var rangedBase = GetRangedInterruptBasePower(record);
                if (rangedBase <= 0f) return false;
                blockPower = ApplyVanillaBlockSkillScaling(rangedBase, skillFactor);
            }
            else
            {
                if (!IsUsableCounterWeapon(weapon)) return false;
                // Melee power example: block power 40 at the current skill × OffensiveParryPower
                // 1.5 × timed bonus 2 = 120, before status effects adjust it.
                blockPower = weapon.GetBlockPower(skillFactor) * Mathf.Max(0f, OffensiveBlockPower.Value);
                blockPower *= weapon.m_shared.m_timedBlockBonus;
                player.GetSEMan().ModifyTimedBlockBonus(ref blockPower);
            }
            var hit = incoming.Clone();
            // The player's weapon's damage modifiers are applied as resistances to a copy of the
            // incoming hit before block power is taken off as armor.
            if (weapon.m_shared.m_damageModifiers != null && weapon.m_shared.m_damageModifiers.Count > 0)
            {
                var counterDamageModifiers = new HitData.DamageModifiers();
                counterDamageModifiers.Apply(weapon.m_shared.m_damageModifiers);
                hit.ApplyResistance(counterDamageModifiers, out _);
            }
            var postArmor = hit.m_damage.Clone();
            postArmor.ApplyArmor(blockPower);
            var staggerDamage = postArmor.GetTotalStaggerDamage();
            var adjustedStaggerDamage = staggerDamage;
            player.GetSEMan().ModifyStagger(staggerDamage, ref adjustedStaggerDamage);
            var threshold = GetStaggerThreshold(player);
            // A threshold of 0 or less, including when the reflected method is missing, counts as
            // success.
            if (threshold <= 0f) return true;
            // Example: threshold 100, player already at 30% stagger, 50 adjusted stagger damage
            // gives 30 + 50 = 80 < 100, so the parry succeeds.
            return player.GetStaggerPercentage() * threshold + adjustedStaggerDamage < threshold;
        }

        /// <summary>
        /// Requires an enabled plugin, an unused record, a living player who is neither staggering
        /// nor blocking, and a non-boss attacker that can be staggered by a block. With useClone
        /// false, the caller's HitData is changed while the call runs and its point and direction
        /// are restored before returning.
        /// </summary>
        internal static bool TryOffensiveParry(Player player, HitData incoming, Character attacker, HitRecord record,
            bool useClone, Vector3? forcedDirection = null, bool preservePlayerStagger = false)
        {
            if (!Enabled.Value || player == null || incoming == null || attacker == null || record == null) return false;
            if (record.Consumed || player.IsDead() || player.IsStaggering() || player.IsBlocking()) return false;
            if (attacker.IsDead() || attacker.IsBoss() || attacker.IsStaggering() || !attacker.m_staggerWhenBlocked) return false;
            if (!incoming.m_blockable || record.Weapon == null) return false;
            var skill = GetCounterSkill(record);
            if (skill == Skills.SkillType.None || IsMagicSkill(skill)) return false;
            if (!record.IsProjectile && !IsUsableCounterWeapon(record.Weapon)) return false;
            if (record.IsProjectile && GetRangedInterruptBasePower(record) <= 0f) return false;
            var hit = useClone ? incoming.Clone() : incoming;
            var point = hit.m_point;
            var direction = hit.m_dir;
            if (forcedDirection != null && forcedDirection.Value.sqrMagnitude > 0.0001f) hit.m_dir = forcedDirection.Value.normalized;
            // The parry is placed at the point where the player's own hit landed, not where the
            // incoming hit would land.
            hit.m_point = record.HitPoint;
            hit.SetAttacker(attacker);
            if (!WouldPerfectParrySucceed(player, hit, record))
            {
                if (!useClone) { hit.m_point = point; hit.m_dir = direction; }
                return false;
            }
            var success = RunVanillaPerfectParry(player, hit, attacker, record, preservePlayerStagger);
            if (!useClone) { hit.m_point = point; hit.m_dir = direction; }
            if (!success) return false;
            // Marking the record consumed stops GetRecentHit from returning it again and lets the
            // next prune remove it.
            record.Consumed = true;
            OnCounterSuccess(record);
            return true;
        }

        /// <summary>
        /// Turns the player into a perfect blocker for one BlockAttack call: no left-hand item, the
        /// counter weapon in the right hand, a block timer of 0 and no stamina cost. Weapon block
        /// stats are adjusted as well. Every changed value is put back in the finally block, even
        /// when BlockAttack throws.
        /// </summary>
        internal static bool RunVanillaPerfectParry(Player player, HitData hit, Character attacker, HitRecord record, bool preservePlayerStagger)
        {
            if (BlockAttackMethod == null || LeftItemField == null || RightItemField == null || BlockTimerField == null) return false;
            var weapon = record.Weapon;
            var skill = GetCounterSkill(record);
            var isProjectile = record.IsProjectile;
            var originalLeft = LeftItemField.GetValue(player);
            var originalRight = RightItemField.GetValue(player);
            var originalTimer = (float)BlockTimerField.GetValue(player);
            var originalDrain = player.m_perfectBlockStaminaDrain;
            var originalPower = weapon.m_shared.m_blockPower;
            var originalPerLevel = weapon.m_shared.m_blockPowerPerLevel;
            var originalTimedBonus = weapon.m_shared.m_timedBlockBonus;
            // When asked, the player's stagger damage is saved so the parry can't add stagger to
            // the player.
            var originalPlayerStagger = preservePlayerStagger && StaggerDamageField != null ? (float)StaggerDamageField.GetValue(player) : 0f;
            var block = false;
            OffensiveParryStaggerSeen = false;
            ActiveParryTarget = attacker;
            ActiveCounterSkill = skill;
            ActiveCounterIsRanged = isProjectile;
            InOffensiveBlock = true;
            try
            {
                LeftItemField.SetValue(player, null);
                RightItemField.SetValue(player, weapon);
                BlockTimerField.SetValue(player, 0f);
                player.m_perfectBlockStaminaDrain = 0f;
                if (isProjectile)
                {
                    var basePower = GetRangedInterruptBasePower(record);
                    // Block power times timed bonus still equals the ranged base power. The bonus
                    // stays just above 1, the same bar IsUsableCounterWeapon sets for melee. Zero
                    // per-level power keeps the item level from adding to it.
                    weapon.m_shared.m_blockPower = basePower / 1.0001f;
                    weapon.m_shared.m_blockPowerPerLevel = 0f;
                    weapon.m_shared.m_timedBlockBonus = 1.0001f;
                }
                else
                {
                    var multiplier = Mathf.Max(0f, OffensiveBlockPower.Value);
                    // Both the base and per-level block power are scaled, so the
                    // OffensiveParryPower multiplier applies at every item level.
                    weapon.m_shared.m_blockPower *= multiplier;
                    weapon.m_shared.m_blockPowerPerLevel *= multiplier;
                }
                var result = BlockAttackMethod.Invoke(player, new object[] { hit, attacker });
                if (result is bool) block = (bool)result;
            }
            catch (Exception exception)
            {
                if (Instance != null) Instance.Logger.LogError("Meisterhau vanilla parry call failed: " + exception);
            }
            finally
            {
                LeftItemField.SetValue(player, originalLeft);
                RightItemField.SetValue(player, originalRight);
                BlockTimerField.SetValue(player, originalTimer);
                player.m_perfectBlockStaminaDrain = originalDrain;
                weapon.m_shared.m_blockPower = originalPower;
                weapon.m_shared.m_blockPowerPerLevel = originalPerLevel;
                weapon.m_shared.m_timedBlockBonus = originalTimedBonus;
                if (preservePlayerStagger && StaggerDamageField != null) StaggerDamageField.SetValue(player, originalPlayerStagger);
                InOffensiveBlock = false;
                ActiveParryTarget = null;
                ActiveCounterSkill = Skills.SkillType.None;
                ActiveCounterIsRanged = false;
            }
            // A block alone is not enough; the counter succeeds only if the stagger flag was also
            // set during the call.
            return block && OffensiveParryStaggerSeen;
        }

        internal static void OnCounterSuccess(HitRecord record)
        {
            if (record == null) return;
            SkipToFinalComboAttack(record);
            // Bonus XP is held back 0.05 s before it is paid.
            PendingXpAwards.Add(new PendingXp { Record = record, ResolveAt = Time.time + 0.05f });
            SchedulePendingXp();
            if (Instance != null) Instance.Logger.LogDebug("Meisterhau: " + (record.Weapon?.m_shared?.m_name ?? "weapon") + " -> " + (record.Target?.GetHoverName() ?? "enemy"));
        }

        /// <summary>
        /// Moves the player's attack chain so the next swing is the last one. For example, with 3
        /// levels and the chain at 0, the next level becomes 2. Single-step attacks and chains
        /// already at the end are left alone.
        /// </summary>
        internal static void SkipToFinalComboAttack(HitRecord record)
        {
            var attack = record.SourceAttack;
            if (attack == null || NextChainField == null || CurrentChainField == null) return;
            var levels = attack.m_attackChainLevels;
            if (levels <= 1) return;
            var finalLevel = levels - 1;
            var current = (int)CurrentChainField.GetValue(attack);
            if (current >= finalLevel) return;
            NextChainField.SetValue(attack, finalLevel);
        }

        /// <summary>
        /// Walks backward so RemoveAt does not shift entries still to be visited. Awards not yet
        /// due stay queued.
        /// </summary>
        internal static void ResolvePendingXp()
        {
            if (PendingXpAwards.Count == 0) return;
            for (var index = PendingXpAwards.Count - 1; index >= 0; index--)
            {
                var pending = PendingXpAwards[index];
                if (Time.time < pending.ResolveAt) continue;
                PendingXpAwards.RemoveAt(index);
                AwardBonusXp(pending.Record);
            }
        }

        /// <summary>
        /// Pays extra XP so the total equals WeaponSkillXP times a normal hit. When no normal
        /// amount is stored, the raise amount is used for projectile and area attacks, and 1.5
        /// times it otherwise. Example: raise 1, melee, multiplier 3 gives 1.5 × (3 − 1) = 3 bonus.
        /// </summary>
        internal static void AwardBonusXp(HitRecord record)
        {
            var player = Player.m_localPlayer;
            if (record == null || player == null || record.Skill == Skills.SkillType.None) return;
            var normalXp = record.NormalXp;
            if (normalXp <= 0f && record.BaseSkillRaiseAmount > 0f)
            {
                if (record.IsProjectile || record.SourceAttack != null && record.SourceAttack.m_attackType == Attack.AttackType.Area) normalXp = record.BaseSkillRaiseAmount;
                else normalXp = record.BaseSkillRaiseAmount * 1.5f;
            }
            var bonus = normalXp * Mathf.Max(0f, WeaponXpMultiplier.Value - 1f);
            if (bonus <= 0f) return;
            // The flag is true only while RaiseSkill runs and is reset in finally, so other code
            // can recognise this bonus XP.
            GrantingBonusXp = true;
            try { player.RaiseSkill(record.Skill, bonus); }
            finally { GrantingBonusXp = false; }
        }

        /// <summary>
        /// Records only hits that came from the local player, did damage and have a known weapon.
        /// The record is stored for counter lookups, added to the current attack's list and
        /// immediately tried as a ranged wind-up interrupt.
        /// </summary>
        internal static void RegisterActualPlayerHit(Character target, HitData hit, float damageDone)
        {
            var source = CurrentSource;
            var player = Player.m_localPlayer;
            if (source == null || player == null || target == null || hit == null || damageDone <= 0f) return;
            if (hit.GetAttacker() != player || source.Weapon == null) return;
            var record = new HitRecord
            {
                Target = target,
                Time = Time.time,
                HitPoint = hit.m_point,
                Weapon = source.Weapon,
                SourceAttack = source.Attack,
                IsProjectile = source.IsProjectile,
                Skill = hit.m_skill,
                BaseSkillRaiseAmount = hit.m_skillRaiseAmount
            };
            RecentHits[target.GetInstanceID()] = record;
            ScheduleHitPrune();
            source.Records.Add(record);
            TryRangedWindupInterrupt(target, record);
        }

        /// <summary>
        /// Calls the game's private stagger-threshold method and returns 0 if the method is missing
        /// or does not return a float.
        /// </summary>
        internal static float GetStaggerThreshold(Character character)
        {
            if (character == null || GetStaggerThresholdMethod == null) return 0f;
            var value = GetStaggerThresholdMethod.Invoke(character, null);
            return value is float ? (float)value : 0f;
        }

        internal static void LogWarn(string message)
        {
            if (Instance != null) Instance.Logger.LogWarning(message);
        }
    }

    /// <summary>
    /// Holds the weapon and attack behind the player's current swing or shot, along with every
    /// HitRecord created while it is current.
    /// </summary>
    internal sealed class AttackSourceContext
    {
        internal ItemDrop.ItemData Weapon;
        internal Attack Attack;
        internal bool IsProjectile;
        internal readonly List<HitRecord> Records = new List<HitRecord>();
    }

    /// <summary>
    /// One landed player hit. Time and HitPoint set both the parry window and the parry position.
    /// Consumed blocks reuse after a successful counter.
    /// </summary>
    internal sealed class HitRecord
    {
        internal Character Target;
        internal float Time;
        internal Vector3 HitPoint;
        internal ItemDrop.ItemData Weapon;
        internal Attack SourceAttack;
        internal bool IsProjectile;
        internal Skills.SkillType Skill;
        internal float BaseSkillRaiseAmount;
        internal float NormalXp;
        internal bool Consumed;
    }

    /// <summary>
    /// A bonus-XP award waiting until its ResolveAt time.
    /// </summary>
    internal sealed class PendingXp
    {
        internal HitRecord Record;
        internal float ResolveAt;
    }

    /// <summary>
    /// A ranged attack being charged. Local entries hold the owner and attack; entries received
    /// over the network hold only the serialized hit, its ID and the time it arrived.
    /// </summary>
    internal sealed class RangedWindupState
    {
        internal Humanoid Owner;
        internal Attack Attack;
        internal HitData IncomingHit;
        internal ZDOID NetworkId;
        internal bool IsNetworkState;
        internal float StartedAt;
    }
}
