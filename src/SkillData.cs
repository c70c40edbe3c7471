using Godot;
using System;

[GlobalClass]
public partial class SkillData : Resource
{
    [Export] public string SkillName { get; set; } = "Compétence";
    [Export] public int MaxCooldown { get; set; } = 0;   // En tours (0 = attaque de base, libre tout le temps)
    /// <summary>
    /// Not exported, so it is not saved with the resource and starts at zero.
    /// </summary>
    public int CurrentCooldown { get; set; } = 0; // Tours restants avant de pouvoir réutiliser

    // La liste des actions que cette compétence va effectuer
    [Export] public Godot.Collections.Array<SkillAction> Actions { get; set; } = new Godot.Collections.Array<SkillAction>();
}
