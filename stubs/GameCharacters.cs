// Stand-in for the game's assembly (assembly_valheim): characters, skills and status effects, with
// the game's own flow for damage, stagger and the timed block that the plug-in hooks. Plain and
// deterministic: no animation, no randomness, no status effects.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Clubs,
        Spears,
        Bows,
        Blocking,
        ElementalMagic,
        BloodMagic
    }

    public sealed class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return GetSkill(skillType).m_level / 100f;
    }

    public void RaiseSkill(SkillType skillType, float factor)
    {
        // Only the accumulator grows here, by the factor as given; the game scales the raise and
        // levels the skill up from it.
        GetSkill(skillType).m_accumulator += factor;
    }
}

public class SEMan
{
    /// <summary>
    /// Leaves the value unchanged here, as ModifyStagger does; in the game, active status effects
    /// may change both.
    /// </summary>
    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
    }

    public void ModifyStagger(float baseValue, ref float use)
    {
    }
}

public class Character : MonoBehaviour
{
    private const float StaggerDuration = 1f;

    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 0.4f;
    private float m_staggerDamage;
    private float m_staggerEnd = float.NegativeInfinity;
    private readonly SEMan m_seman = new SEMan();

    public bool IsPlayer()
    {
        return this is Player;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public bool IsStaggering()
    {
        return Time.time < m_staggerEnd;
    }

    public virtual void Stagger(Vector3 forceDirection)
    {
        m_staggerDamage = 0f;
        m_staggerEnd = Time.time + StaggerDuration;
    }

    public bool AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return false;
        Stagger(forceDirection);
        return true;
    }

    private float GetStaggerTreshold()
    {
        // Uses current health in this stub; the game takes the threshold from maximum health.
        return m_health * m_staggerDamageFactor;
    }

    public float GetStaggerPercentage()
    {
        var threshold = GetStaggerTreshold();
        return threshold <= 0f ? 0f : Mathf.Clamp01(m_staggerDamage / threshold);
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        // No randomness here; the game draws a factor around the skill level.
        return GetSkillFactor(skill);
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public void Damage(HitData hit)
    {
        // Calls the handler directly here; the game sends the damage as an RPC to the object's
        // owner.
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        // A blocked hit goes on with what the block left of its damage.
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, hit.GetAttacker());
        ApplyDamage(hit);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    private void ApplyDamage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    private const float PerfectBlockWindow = 0.25f;

    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_rightItem;
    private float m_blockTimer = -1f;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    public EffectList m_perfectBlockEffect = new EffectList();
    public float m_perfectBlockStaminaDrain = 10f;

    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
    }

    /// <summary>
    /// target and secondaryAttack are ignored here; the game uses secondaryAttack to choose the
    /// weapon's secondary attack.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = m_rightItem ?? m_leftItem;
        if (weapon == null) return false;
        // The attack still running ends here and the new one follows it in the chain.
        if (m_currentAttack != null) m_currentAttack.Stop();
        var attack = weapon.m_shared.m_attack.Clone();
        attack.Start(this, weapon, m_previousAttack);
        m_currentAttack = attack;
        return true;
    }

    // The animation event of the current attack.
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    internal void OnAttackStopped(Attack attack)
    {
        if (m_currentAttack != attack) return;
        m_previousAttack = attack;
        m_currentAttack = null;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public override void Stagger(Vector3 forceDirection)
    {
        base.Stagger(forceDirection);
        if (m_currentAttack != null) m_currentAttack.Stop();
    }

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // No block from behind, nor without a blocker.
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0f) return false;
        var blocker = m_leftItem ?? m_rightItem;
        if (blocker == null) return false;
        // This stub never starts m_blockTimer itself; in the game it counts up from the moment the
        // block begins.
        var timed = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < PerfectBlockWindow;
        var blockPower = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (timed)
        {
            blockPower *= blocker.m_shared.m_timedBlockBonus;
            GetSEMan().ModifyTimedBlockBonus(ref blockPower);
        }
        var modifiers = new HitData.DamageModifiers();
        modifiers.Apply(blocker.m_shared.m_damageModifiers);
        hit.ApplyResistance(modifiers, out _);
        var reduced = hit.m_damage.Clone();
        reduced.ApplyArmor(blockPower);
        var staggerDamage = reduced.GetTotalStaggerDamage();
        GetSEMan().ModifyStagger(staggerDamage, ref staggerDamage);
        // A block that staggers the blocker lets the armor-reduced damage through.
        if (AddStaggerDamage(staggerDamage, hit.m_dir))
        {
            hit.m_damage = reduced;
            return true;
        }
        hit.m_damage = new HitData.DamageTypes();
        RaiseSkill(Skills.SkillType.Blocking, timed ? 2f : 1f);
        if (!timed || attacker == null) return true;
        m_perfectBlockEffect.Create(hit.m_point);
        UseStamina(m_perfectBlockStaminaDrain);
        if (attacker.m_staggerWhenBlocked) attacker.Stagger(-hit.m_dir);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    // Set by the host: the player holds the block button.
    public bool m_blocking;
    private readonly Skills m_skills = new Skills();

    public Skills GetSkills()
    {
        return m_skills;
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float stamina)
    {
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
    }

    public override bool IsBlocking()
    {
        return m_blocking;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills.GetSkillFactor(skill);
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }
}
