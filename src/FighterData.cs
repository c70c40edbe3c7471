using Godot;
using System;

// Ordre des ids de BattleSetup.ElementInput : Feu 0, Eau 1, Vent 2
public enum FighterElement { Feu, Eau, Vent }

[GlobalClass]
public partial class FighterData : Resource
{
    [Export] public string FighterName { get; set; } = "Combattant";
    [Export] public int MaxHp { get; set; } = 1000;
    [Export] public int AttackPower { get; set; } = 100;
    [Export] public int Speed { get; set; } = 100;
    [Export] public FighterElement Element { get; set; } = FighterElement.Feu;
    [Export] public int Defense { get; set; } = 0;
    [Export] public int CritRate { get; set; } = 10;   // En %, tiré entre 1 et 100
    [Export] public int CritDamage { get; set; } = 50; // % de dégâts ajoutés sur un critique
    [Export] public Godot.Collections.Array<SkillData> Skills { get; set; } = new Godot.Collections.Array<SkillData>();

    // Non exporté : propre à chaque combat
    public int CurrentHp { get; set; }

    public void ResetHealth()
    {
        CurrentHp = MaxHp;
    }
}
