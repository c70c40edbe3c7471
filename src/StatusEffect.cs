using System;

// Les effets qu'une compétence peut appliquer
public enum EffectType { Poison, Stun, Shield, ATKBoost, DefBoost }

/// <summary>
/// Plain C# class rather than a Resource, so it is not exported or saved with skills.
/// </summary>
public class StatusEffect
{
    public EffectType Type { get; set; }
    public int Duration { get; set; }
    public int Value { get; set; } // Ex: +50 Def ou -20 Atk

    public StatusEffect(EffectType type, int duration, int value = 0)
    {
        Type = type;
        Duration = duration;
        Value = value;
    }
}
