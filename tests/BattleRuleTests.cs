using System.Linq;
using Godot;
using Xunit;
using static EffectType;
using static FighterElement;

// The battle rules, through the battlefield with fighters made for each case. Fighter_0 (team 1)
// acts first; with equal speeds the two fighters then take turns.
public class BattleRuleTests
{
    private static (SceneTree, BattleManager) Battle(params FighterSpawnInfo[] fighters)
    {
        var tree = Game.Start();
        GameManager.Instance.FightersToSpawn.AddRange(fighters);
        tree.ChangeSceneToFile("res://battlefield.tscn");
        tree.Advance(1.1);
        return (tree, (BattleManager)tree.CurrentScene);
    }

    private static FighterSpawnInfo Spawn(int team, FighterElement element, int attack, int defense, int speed, int critRate, params SkillData[] skills) => new()
    {
        TeamId = team,
        Data = new FighterData { FighterName = "Équipe" + team, MaxHp = 1000, AttackPower = attack, Defense = defense, Speed = speed, Element = element, CritRate = critRate, CritDamage = 50 },
        Skills = new(skills),
    };

    private static SkillData Skill(string name, int cooldown, SkillAction action) => new() { SkillName = name, MaxCooldown = cooldown, Actions = new() { action } };
    private static SkillData Attack => Skill("Attaque", 0, new SkillAction());
    private static SkillData Effect(string name, int cooldown, EffectType type, int duration, TargetGroup target) =>
        Skill(name, cooldown, new SkillAction { Action = ActionType.ApplyEffect, EffectToApply = type, EffectDuration = duration, Target = target });

    // Presses the skill, then waits for its actions and the start of the next turn.
    private static void Use(SceneTree tree, string skill, double seconds = 1.0)
    {
        tree.Type(skill);
        tree.Advance(seconds);
    }

    [Fact]
    public void DamageFollowsElementsCritAndDefence()
    {
        var (tree, _) = Battle(Spawn(1, Feu, 100, 0, 1000, 0, Attack), Spawn(2, Vent, 100, 250, 1, 0), Spawn(2, Eau, 100, 0, 1, 0));
        Use(tree, "Attaque"); // the first enemy by default: x1.2 on Vent, defence 250 keeps 1000/1250
        Assert.Equal(1000 - 96, tree.Fighter(1).Data.CurrentHp);
        tree.Type("click Fighter_2");
        Use(tree, "Attaque"); // x0.8 on Eau, and x0.7 more when glancing
        Assert.Equal(Game.Console.Contains("(Glancing)") ? 1000 - 56 : 1000 - 80, tree.Fighter(2).Data.CurrentHp);

        (tree, _) = Battle(Spawn(1, Feu, 100, 0, 1000, 100, Attack), Spawn(2, Feu, 100, 0, 1, 0));
        Use(tree, "Attaque"); // a crit adds CritDamage %
        Assert.Equal(1000 - 150, tree.Fighter(1).Data.CurrentHp);
        Assert.Contains("Équipe2 subit 150 dégâts (Crit) !", Game.Console);
    }

    [Fact]
    public void ShieldTakesHitsButNotPoisonWhichStacksAndTicksAtTurnStart()
    {
        var (tree, _) = Battle(
            Spawn(1, Feu, 150, 0, 1000, 0, Attack, Effect("Bouclier", 0, Shield, 9, TargetGroup.AllEnemies), Effect("Poison", 0, Poison, 3, TargetGroup.SingleEnemy)),
            Spawn(2, Feu, 1, 0, 1000, 0, Attack));
        var target = tree.Fighter(1);

        Use(tree, "Bouclier");
        Assert.Equal(200, target.CurrentShield); // 20% of MaxHp
        Use(tree, "Attaque");
        Use(tree, "Poison"); // ticks as the target's turn starts: 5% of MaxHp, through the shield
        Assert.Equal((950, 200), (target.Data.CurrentHp, target.CurrentShield));
        Use(tree, "Attaque");
        Use(tree, "Poison"); // a second stack
        Assert.Equal(850, target.Data.CurrentHp);
        Use(tree, "Attaque");
        Use(tree, "Attaque"); // the shield takes the hit of 150 whole; two stacks tick
        Assert.Equal((750, 50), (target.Data.CurrentHp, target.CurrentShield));
        Assert.Contains(tree.CurrentScene.GetNode<Godot.Node>("FightersContainer").GetChildren(), n => n is DamageText { Text: "Bouclier" });
        Use(tree, "Attaque"); // the first stack runs out
        Use(tree, "Attaque"); // the shield takes 50 of 150; one stack ticks
        Assert.Equal((600, 0), (target.Data.CurrentHp, target.CurrentShield));
    }

    [Fact]
    public void BoostsCooldownsStunAndEffectsRunningOut()
    {
        var (tree, battle) = Battle(
            Spawn(1, Feu, 100, 0, 1000, 0, Attack, Effect("Rage", 2, ATKBoost, 2, TargetGroup.Self), Effect("Étourdir", 0, Stun, 1, TargetGroup.SingleEnemy)),
            Spawn(2, Feu, 1, 250, 1000, 0, Attack, Effect("Garde", 0, DefBoost, 2, TargetGroup.SingleAlly)));
        var (attacker, target) = (tree.Fighter(0), tree.Fighter(1));

        Use(tree, "Rage");
        Use(tree, "Attaque");
        Assert.Contains(battle.SkillButtons(), b => b.Text == "Rage (1)" && b.Disabled);
        Use(tree, "Attaque"); // attack 120 against defence 250; the boost then runs out
        Assert.Equal(1000 - 96, target.Data.CurrentHp);
        Assert.Empty(attacker.ActiveEffects);
        Use(tree, "Garde");
        Assert.Contains(battle.SkillButtons(), b => b.Text == "Rage" && !b.Disabled);
        Use(tree, "Attaque"); // attack 100 against defence 300
        Assert.Equal(904 - 77, target.Data.CurrentHp);
        Use(tree, "Attaque");
        Assert.Empty(target.ActiveEffects);

        Use(tree, "Étourdir", 2.0); // the target's turn is skipped
        Assert.Contains("Équipe2 est Étourdi et passe son tour !", Game.Console);
        Assert.Empty(target.ActiveEffects);
        Assert.StartsWith("Tour de : Équipe1", battle.TurnLabel.Text);
    }
}
