using Godot;
using System;

// Enums pour savoir QUOI viser et QUOI faire
public enum TargetGroup { SingleEnemy, SingleAlly, AllEnemies, AllAllies, RandomEnemies, RandomAllies, Self }
/// <summary>
/// Damage uses DamageMultiplier; ApplyEffect uses EffectToApply and EffectDuration.
/// </summary>
public enum ActionType { Damage, ApplyEffect }

[GlobalClass]
public partial class SkillAction : Resource
{
    [Export] public TargetGroup Target { get; set; } = TargetGroup.SingleEnemy;
    /// <summary>
    /// Read only for random targeting groups, giving how many targets are picked.
    /// </summary>
    [Export] public int TargetCount { get; set; } = 1; // Pour les sorts de zone en tir aléatoire (X cibles par ex.)

    [Export] public ActionType Action { get; set; } = ActionType.Damage;

    // Paramètres de Dégâts
    [Export] public float DamageMultiplier { get; set; } = 1.0f; // 1.0 = 100% de l'ATQ

    // Paramètres d'Effets (Buff/Debuff)
    [Export] public EffectType EffectToApply { get; set; } = EffectType.Poison;
    [Export] public int EffectDuration { get; set; } = 2;
}
