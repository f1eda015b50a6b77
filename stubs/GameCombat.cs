// Stand-in for the game's assembly (assembly_valheim): items, attacks, projectiles, hits and
// effects. An attack's animation event (OnAttackTrigger) deals its hits at once; a projectile
// hits the nearest other character in range as it leaves.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();

        /// <summary>
        /// m_quality is ignored here; the game adds the per-level damage for each quality above 1.
        /// </summary>
        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages.Clone();
        }

        public float GetBlockPower(float skillFactor)
        {
            return (m_shared.m_blockPower + m_shared.m_blockPowerPerLevel * (m_quality - 1)) * (1f + Mathf.Clamp01(skillFactor) * 0.5f);
        }

        public class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Attack m_attack = new Attack();
        }
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
        TriggerProjectile
    }

    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public float m_attackRange = 2f;
    public int m_attackChainLevels;
    public float m_damageMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public float m_staggerMultiplier = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_nextAttackChainLevel;
    private int m_currentAttackCainLevel;
    private bool m_projectileAttackStarted;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public void Start(Humanoid character, ItemDrop.ItemData weapon, Attack previousAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_currentAttackCainLevel = previousAttack != null ? previousAttack.m_nextAttackChainLevel : 0;
        m_nextAttackChainLevel = (m_currentAttackCainLevel + 1) % System.Math.Max(1, m_attackChainLevels);
    }

    public void Stop()
    {
        m_character.OnAttackStopped(this);
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Area)
        {
            DoAreaAttack();
            return;
        }
        if (m_attackType != AttackType.Projectile && m_attackType != AttackType.TriggerProjectile && m_attackProjectile == null)
        {
            DoMeleeAttack();
            return;
        }
        m_projectileAttackStarted = true;
        var nearest = HitTargets().OrderBy(Distance).FirstOrDefault();
        if (nearest == null) return;
        var projectile = new Projectile
        {
            m_owner = m_character,
            m_weapon = m_weapon,
            m_damage = CreateHit(nearest).m_damage,
            m_skill = m_weapon.m_shared.m_skillType,
            m_raiseSkillAmount = m_raiseSkillAmount
        };
        projectile.OnHit(nearest);
    }

    private void DoMeleeAttack()
    {
        HitAll(1.5f);
    }

    private void DoAreaAttack()
    {
        HitAll(1f);
    }

    private void HitAll(float skillRaiseFactor)
    {
        var targets = HitTargets();
        foreach (var target in targets) target.Damage(CreateHit(target));
        if (targets.Count > 0) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount * skillRaiseFactor);
    }

    private List<Character> HitTargets()
    {
        var targets = new List<Character>();
        foreach (var character in Object.FindObjectsOfType<Character>())
        {
            if (character != m_character && !character.IsDead() && Distance(character) <= m_attackRange) targets.Add(character);
        }
        return targets;
    }

    private float Distance(Character character)
    {
        return Vector3.Distance(character.transform.position, m_character.transform.position);
    }

    private HitData CreateHit(Character target)
    {
        var hit = HitData.Create(m_character, target, m_weapon, m_weapon.GetDamage(), m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        hit.m_staggerMultiplier = m_staggerMultiplier;
        ModifyDamage(hit, m_character.GetRandomSkillFactor(hit.m_skill));
        return hit;
    }

    private void ModifyDamage(HitData hit, float damageFactor)
    {
        hit.m_damage.Modify(m_damageMultiplier * (1f + damageFactor));
    }
}

public class Projectile
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_raiseSkillAmount = 1f;

    /// <summary>
    /// Takes the character directly in this stub; the game's OnHit receives a collider and a hit
    /// point.
    /// </summary>
    public void OnHit(Character character)
    {
        character.Damage(HitData.Create(m_owner, character, m_weapon, m_damage.Clone(), m_skill, m_raiseSkillAmount));
        m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
    }
}

public class EffectList
{
    /// <summary>
    /// Always makes one object with an AudioSource here; the game instantiates the list's
    /// configured prefabs, which may be none.
    /// </summary>
    public GameObject[] Create(Vector3 basePos)
    {
        var effect = new GameObject("effect");
        effect.transform.position = basePos;
        effect.AddComponent<AudioSource>();
        return new[] { effect };
    }
}

public class HitData
{
    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Fire
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_fire;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
            {
                if (pair.m_type == DamageType.Blunt) m_blunt = pair.m_modifier;
                else if (pair.m_type == DamageType.Slash) m_slash = pair.m_modifier;
                else if (pair.m_type == DamageType.Pierce) m_pierce = pair.m_modifier;
                else m_fire = pair.m_modifier;
            }
        }
    }

    // Physical damage (blunt, slash, pierce) staggers; elemental damage does not.
    public struct DamageTypes
    {
        /// <summary>
        /// Only four types exist here; the game's damage also has chop, pickaxe, frost, lightning,
        /// poison and spirit.
        /// </summary>
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;

        public DamageTypes Clone()
        {
            return this;
        }

        public float GetTotalStaggerDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalDamage()
        {
            return GetTotalStaggerDamage() + m_fire;
        }

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
        }

        /// <summary>
        /// Armor is taken from each type separately here; the game applies it once to the total and
        /// scales every type by that ratio. For example, 10 slash and 10 fire against armor 4 give
        /// 12 here and 16 in the game.
        /// </summary>
        public void ApplyArmor(float ac)
        {
            m_blunt = ApplyArmor(m_blunt, ac);
            m_slash = ApplyArmor(m_slash, ac);
            m_pierce = ApplyArmor(m_pierce, ac);
            m_fire = ApplyArmor(m_fire, ac);
        }

        private static float ApplyArmor(float damage, float ac)
        {
            if (damage <= 0f) return 0f;
            return ac < damage / 2f ? damage - ac : damage * damage / (4f * ac);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_blockable;
    public bool m_dodgeable;
    public float m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    private Character m_attacker;

    // A hit of the weapon from the attacker on the target, where the target stands.
    internal static HitData Create(Character attacker, Character target, ItemDrop.ItemData weapon, DamageTypes damage, Skills.SkillType skill, float skillRaiseAmount)
    {
        var hit = new HitData
        {
            m_damage = damage,
            m_point = target.transform.position,
            m_dir = (target.transform.position - attacker.transform.position).normalized,
            m_blockable = weapon.m_shared.m_blockable,
            m_dodgeable = weapon.m_shared.m_dodgeable,
            m_skill = skill,
            m_skillRaiseAmount = skillRaiseAmount
        };
        hit.SetAttacker(attacker);
        return hit;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    // The significant modifier is the one that met the largest part of the damage.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        var largest = 0f;
        m_damage.m_blunt = Resist(m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        m_damage.m_slash = Resist(m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        m_damage.m_pierce = Resist(m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        m_damage.m_fire = Resist(m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
    }

    private static float Resist(float damage, DamageModifier modifier, ref float largest, ref DamageModifier significantModifier)
    {
        if (damage > largest)
        {
            largest = damage;
            significantModifier = modifier;
        }
        if (modifier == DamageModifier.Immune) return 0f;
        if (modifier == DamageModifier.Resistant) return damage * 0.5f;
        return modifier == DamageModifier.Weak ? damage * 1.5f : damage;
    }

    /// <summary>
    /// The attacker is not written in this stub; the game's package also carries the attacker's
    /// ZDOID and further fields.
    /// </summary>
    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_blunt);
        pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_fire);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_blockable);
        pkg.Write(m_dodgeable);
        pkg.Write(m_staggerMultiplier);
        pkg.Write((int)m_skill);
        pkg.Write(m_skillRaiseAmount);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_blockable = pkg.ReadBool();
        m_dodgeable = pkg.ReadBool();
        m_staggerMultiplier = pkg.ReadSingle();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillRaiseAmount = pkg.ReadSingle();
    }
}
