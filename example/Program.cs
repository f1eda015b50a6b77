/*
 * Drives one scripted fight through an Arena and prints what came of it: a club blow landing
 * shortly after the player's sword hit, the pitch of the parry sound, the sword attack's next
 * chain level and skill gain, and a sword hit during an archer's windup. Destroying the plug-in
 * ends the run.
 */
using System;
using UnityEngine;

using var arena = new Arena();
arena.Exchange(0.1f);
Console.WriteLine("Club lands 0.1 s after the sword hit: enemy staggered " + arena.Enemy.IsStaggering() + ", player health " + arena.Player.m_health);
Console.WriteLine("Parry sound pitch " + UnityEngine.Object.FindObjectsOfType<AudioSource>()[0].pitch);
arena.Player.StartAttack(arena.Archer, false);
Console.WriteLine("Next sword attack at chain level " + arena.PlayerChainLevel + " (levels 0 to 2)");
Time.Advance(0.1f);
Console.WriteLine("Sword skill raised by " + arena.SwordXp + " for a hit worth 1.5");
arena.ApproachArcher();
arena.Archer.StartAttack(arena.Player, false);
arena.Player.OnAttackTrigger();
Console.WriteLine("Sword hit during the archer's windup: archer staggered " + arena.Archer.IsStaggering() + ", still attacking " + arena.Archer.InAttack()
    + ", player stagger " + arena.Player.GetStaggerPercentage());
UnityEngine.Object.Destroy(arena.Plugin);
Console.WriteLine("Plug-in destroyed: its patches are removed.");
