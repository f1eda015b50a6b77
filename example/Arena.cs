using System;
using HarmonyLib;
using UnityEngine;
using VelroTra;

/// <summary>
/// The host's part around the plug-in: BepInEx loads it on a GameObject of its own, the game
/// starts its routed RPC, spawns a local player with a sword, an enemy with a club and an archer
/// with a bow, facing each other, and plays their attacks. Disposing destroys every GameObject,
/// the plug-in's too.
/// </summary>
public sealed class Arena : IDisposable
{
    public readonly VelroTraPlugin Plugin;
    public readonly Player Player;
    public readonly Humanoid Enemy;
    public readonly Humanoid Archer;

    public Arena()
    {
        Plugin = new GameObject("BepInEx_Manager").AddComponent<VelroTraPlugin>();
        new ZRoutedRpc(true);
        Player = Spawn<Player>("Player", 0f, 1f, Weapon("Sword", Skills.SkillType.Swords, Attack.AttackType.Horizontal, new HitData.DamageTypes { m_slash = 20f }));
        Player.m_localPlayer = Player;
        Enemy = Spawn<Humanoid>("Greydwarf", 1.5f, -1f, Weapon("Club", Skills.SkillType.Clubs, Attack.AttackType.Vertical, new HitData.DamageTypes { m_blunt = 30f }));
        Archer = Spawn<Humanoid>("Skeleton", 8f, -1f, Bow());
    }

    public static ItemDrop.ItemData Bow()
    {
        var bow = Weapon("Bow", Skills.SkillType.Bows, Attack.AttackType.Projectile, new HitData.DamageTypes { m_pierce = 20f });
        bow.m_shared.m_attack.m_attackRange = 20f;
        return bow;
    }

    private static ItemDrop.ItemData Weapon(string name, Skills.SkillType skill, Attack.AttackType attackType, HitData.DamageTypes damage)
    {
        var weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_name = name;
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_damages = damage;
        weapon.m_shared.m_blockPower = 20f;
        weapon.m_shared.m_timedBlockBonus = 2f;
        weapon.m_shared.m_attack = new Attack { m_attackType = attackType, m_attackChainLevels = 3 };
        return weapon;
    }

    private static T Spawn<T>(string name, float z, float facing, ItemDrop.ItemData weapon) where T : Humanoid, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = new Vector3(0f, 0f, z);
        gameObject.transform.forward = new Vector3(0f, 0f, facing);
        gameObject.AddComponent<ZNetView>();
        var character = gameObject.AddComponent<T>();
        character.m_name = name;
        character.EquipItem(weapon);
        return character;
    }

    public static void PlayAttack(Humanoid attacker)
    {
        attacker.StartAttack(null, false);
        attacker.OnAttackTrigger();
    }

    // The player's sword hits the enemy, and the enemy's club lands on the player after the delay.
    public void Exchange(float delay)
    {
        PlayAttack(Player);
        Time.Advance(delay);
        PlayAttack(Enemy);
    }

    // Out of the enemy's reach, within sword reach of the archer.
    public void ApproachArcher()
    {
        Player.transform.position = new Vector3(0f, 0f, 6.5f);
    }

    public int PlayerChainLevel => Traverse.Create(Player).Field("m_currentAttack").Field("m_currentAttackCainLevel").GetValue<int>();

    public float SwordXp => Player.GetSkills().GetSkill(Skills.SkillType.Swords).m_accumulator;

    public void Dispose()
    {
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>()) UnityEngine.Object.Destroy(transform.gameObject);
    }
}
