// The start of the game on the Godot stand-in (stubs/Godot): the node trees of the scenes that the
// code loads, in place of their .tscn files, then the engine's run.
using System;
using System.Linq;
using Godot;

Scenes.Register();
return new SceneTree().Run();

public static class Scenes
{
    public static void Register()
    {
        PackedScene.Register("res://title_screen.tscn", () => Build(new TitleScreen { Name = "TitleScreen" }));
        PackedScene.Register("res://network_setup.tscn", () => Build(new NetworkSetup { Name = "NetworkSetup" }));
        PackedScene.Register("res://battle_setup.tscn", () => Build(new BattleSetup { Name = "BattleSetup" }));
        PackedScene.Register("res://damage_text.tscn", () => new DamageText { Name = "DamageText" });
        PackedScene.Register("res://fighter.tscn", () =>
        {
            var fighter = Build(new Fighter { Name = "Fighter", DamageTextScene = GD.Load<PackedScene>("res://damage_text.tscn") });
            fighter.AddChild(new Area3D { Name = "Area3D" });
            fighter.ActionBar.MaxValue = 1000; // the gauge's full turn
            fighter.SelectionIndicator.Visible = false;
            fighter.ActiveIndicator.Visible = false;
            return fighter;
        });
        PackedScene.Register("res://battlefield.tscn", () =>
        {
            var battle = Build(new BattleManager { Name = "Battlefield", FighterScene = GD.Load<PackedScene>("res://fighter.tscn") });
            battle.FighterSpawner.SpawnPath = "../FightersContainer";
            battle.FighterSpawner.AddSpawnableScene("res://fighter.tscn");
            return battle;
        });
    }

    // One child per exported node property, named after the property, as the editor wires a scene.
    private static T Build<T>(T root) where T : Node
    {
        foreach (var property in typeof(T).GetProperties().Where(p => p.IsDefined(typeof(ExportAttribute), true) && p.PropertyType.IsSubclassOf(typeof(Node))))
        {
            var child = (Node)Activator.CreateInstance(property.PropertyType);
            child.Name = property.Name;
            root.AddChild(child);
            property.SetValue(root, child);
        }
        return root;
    }
}
