/*
 * Tests the plug-in by sending hits between a player, a melee enemy and an archer in an Arena,
 * with the stub clock moved on by hand through Time.Advance. The tests check that a hit which
 * follows the player's own hit closely is countered, that the counter's follow-ups happen (chain
 * level, delayed weapon XP, parry pitch), that archers are interrupted during their windup whether
 * it runs locally or is announced by RPC from another peer, and that the counter is refused where
 * its conditions fail. Settings are static and the stub world is shared, so every test builds on a
 * fresh Arena and depends on it being disposed.
 */
using System.Linq;
using UnityEngine;
using VelroTra;
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for every test and calls Dispose after it, so each test gets its
/// own Arena and the Arena is torn down afterwards.
/// </summary>
public sealed class VelroTraTests : System.IDisposable
{
    private readonly Arena m_arena = new Arena();

    public void Dispose()
    {
        m_arena.Dispose();
    }

    [Fact]
    public void LoadBindsAndSyncsSettingsAndUnloadRemovesPatches()
    {
        Assert.True(VelroTraPlugin.LockConfiguration.Value);
        Assert.True(VelroTraPlugin.Enabled.Value);
        Assert.Equal(new[] { 1.5f, 0.5f, 3f, 1.5f }, new[] { VelroTraPlugin.OffensiveBlockPower.Value, VelroTraPlugin.RangedInterruptDamageFactor.Value,
            VelroTraPlugin.WeaponXpMultiplier.Value, VelroTraPlugin.CounterSoundPitch.Value });
        Assert.Same(VelroTraPlugin.LockConfiguration, VelroTraPlugin.ServerConfig.LockingConfigEntry);
        // Only the last five synced entries are compared, so any entries registered before these
        // do not affect the test.
        var synced = VelroTraPlugin.ServerConfig.SyncedEntries.TakeLast(5).ToArray();
        Assert.Equal(new object[] { VelroTraPlugin.Enabled, VelroTraPlugin.OffensiveBlockPower, VelroTraPlugin.RangedInterruptDamageFactor,
            VelroTraPlugin.WeaponXpMultiplier, VelroTraPlugin.CounterSoundPitch }, synced.Select(entry => entry.SourceConfig));
        Assert.All(synced, entry => Assert.True(entry.SynchronizedConfig));

        // The stub's Destroy runs OnDestroy at once, so the exchange that follows already runs
        // unpatched: the enemy is not staggered and the player loses the club's 30, going from 100
        // to 70.
        UnityEngine.Object.Destroy(m_arena.Plugin);
        m_arena.Exchange(0.1f);
        Assert.False(m_arena.Enemy.IsStaggering());
        Assert.Equal(70f, m_arena.Player.m_health);
    }

    // In the second case the counter holds only because its block uses the sword's skill, not Blocking's.
    [Theory]
    [InlineData(0f, 30f)]
    [InlineData(100f, 100f)]
    public void EnemyHitSoonAfterPlayersHitIsCountered(float swordLevel, float clubDamage)
    {
        // Full health and stamina after the exchange show that the counter took neither damage nor
        // any blocking cost, even against a club raised to 100.
        m_arena.Player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = swordLevel;
        WeaponOf(m_arena.Enemy).m_shared.m_damages.m_blunt = clubDamage;
        m_arena.Exchange(0.1f);

        Assert.True(m_arena.Enemy.IsStaggering());
        Assert.Equal(100f, m_arena.Player.m_health);
        Assert.Equal(100f, m_arena.Player.m_stamina);
    }

    [Fact]
    public void NextAttackAfterCounterIsFinalChainLevel()
    {
        m_arena.Exchange(0.1f);
        m_arena.Player.StartAttack(m_arena.Enemy, false);

        // After a counter, the next attack is expected to jump straight to chain level 2.
        Assert.Equal(2, m_arena.PlayerChainLevel);
    }

    [Theory]
    [InlineData(3f, 4.5f)]
    [InlineData(1f, 1.5f)]
    public void CounterGrantsBonusWeaponXpAfterDelay(float weaponSkillXp, float totalXp)
    {
        // The totals are the base 1.5 times the multiplier: 1.5 × 3 = 4.5 and 1.5 × 1 = 1.5. So
        // the bonus of 3 or 0 arrives only after the clock moves on.
        VelroTraPlugin.WeaponXpMultiplier.Value = weaponSkillXp;
        m_arena.Exchange(0.1f);
        Assert.Equal(1.5f, m_arena.SwordXp);

        Time.Advance(0.1f);
        Assert.Equal(totalXp, m_arena.SwordXp);
    }

    [Fact]
    public void CounterParrySoundPlaysAtCounterPitch()
    {
        m_arena.Exchange(0.1f);

        // Single also requires that exactly one AudioSource exists, and its pitch must equal the
        // default CounterSoundPitch of 1.5.
        Assert.Equal(1.5f, UnityEngine.Object.FindObjectsOfType<AudioSource>().Single().pitch);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HitDuringArchersWindupInterruptsIt(bool withArrow)
    {
        // The player's hit must stagger the archer and cancel its attack whether or not a bow is
        // equipped, and the player must take no stagger in return.
        if (withArrow) m_arena.Player.EquipItem(Arena.Bow());
        m_arena.ApproachArcher();
        m_arena.Archer.StartAttack(m_arena.Player, false);
        Arena.PlayAttack(m_arena.Player);

        Assert.True(m_arena.Archer.IsStaggering());
        Assert.False(m_arena.Archer.InAttack());
        Assert.Equal(0f, m_arena.Player.GetStaggerPercentage());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WindupThatEndedIsNotInterrupted(bool launched)
    {
        m_arena.ApproachArcher();
        m_arena.Archer.StartAttack(m_arena.Player, false);
        // The windup ends in one of two ways: the shot goes off, or the archer is staggered first.
        if (launched) m_arena.Archer.OnAttackTrigger();
        else m_arena.Archer.Stagger(Vector3.forward);
        Time.Advance(1.5f);
        Arena.PlayAttack(m_arena.Player);

        Assert.False(m_arena.Archer.IsStaggering());
    }

    [Theory]
    [InlineData(0f, false, true)]
    [InlineData(0f, true, false)]
    [InlineData(11f, false, false)]
    public void WindupFromAnotherPeerCanBeInterruptedUntilItEndsOrExpires(float age, bool ended, bool interrupted)
    {
        var archerZdo = m_arena.Archer.GetComponent<ZNetView>().GetZDO();
        // Giving the archer owner 2 makes it another peer's character, so the player learns of the
        // windup only through the RPC.
        archerZdo.m_owner = 2L;
        var arrow = new HitData { m_damage = new HitData.DamageTypes { m_pierce = 20f }, m_blockable = true, m_skill = Skills.SkillType.Bows };
        SendWindup(archerZdo.m_uid, arrow);
        if (ended) SendWindup(archerZdo.m_uid, null);
        // An age of 0 still interrupts, while 11 s does not, so the windup's time limit lies
        // somewhere between these two ages.
        Time.Advance(age);
        m_arena.ApproachArcher();
        Arena.PlayAttack(m_arena.Player);

        Assert.Equal(interrupted, m_arena.Archer.IsStaggering());
    }

    // The archer's owner announces a windup (with the hit to come) or its end.
    private static void SendWindup(ZDOID archer, HitData arrow)
    {
        // The package holds a flag, then the archer's ZDOID, then the serialized hit only when the
        // flag is true. The receiver must read the fields in this same order.
        var pkg = new ZPackage();
        pkg.Write(arrow != null);
        pkg.Write(archer);
        if (arrow != null) arrow.Serialize(ref pkg);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, VelroTraPlugin.RangedWindupRpc, pkg);
    }

    [Theory]
    [InlineData("late", 70f)]
    [InlineData("disabled", 70f)]
    [InlineData("blocking", 100f)]
    [InlineData("boss", 70f)]
    [InlineData("no timed bonus", 70f)]
    [InlineData("magic", 70f)]
    [InlineData("staggering hit", -50f)]
    public void CounterIsRefused(string situation, float playerHealth)
    {
        // A delay of 0.3 s is used for the too-late case, against 0.1 s for every other case.
        var delay = situation == "late" ? 0.3f : 0.1f;
        var sword = WeaponOf(m_arena.Player).m_shared;
        if (situation == "disabled") VelroTraPlugin.Enabled.Value = false;
        if (situation == "blocking") m_arena.Player.m_blocking = true;
        if (situation == "boss") m_arena.Enemy.m_boss = true;
        if (situation == "no timed bonus") sword.m_timedBlockBonus = 1f;
        if (situation == "magic") sword.m_skillType = Skills.SkillType.ElementalMagic;
        // A blunt hit of 150 staggers the player, who then takes it in full, going from 100 to
        // -50. In the blocking case the block absorbs the hit and health stays at 100, and in the
        // remaining cases the default club takes 30, leaving 70.
        if (situation == "staggering hit") WeaponOf(m_arena.Enemy).m_shared.m_damages.m_blunt = 150f;
        m_arena.Exchange(delay);

        Assert.False(m_arena.Enemy.IsStaggering());
        Assert.Equal(playerHealth, m_arena.Player.m_health);
    }

    private static ItemDrop.ItemData WeaponOf(Humanoid character)
    {
        // Reads the private field m_rightItem by reflection through Harmony's Traverse.
        return HarmonyLib.Traverse.Create(character).Field("m_rightItem").GetValue<ItemDrop.ItemData>();
    }
}
