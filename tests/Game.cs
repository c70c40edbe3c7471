using System.Linq;
using Godot;
using Xunit;

// The game keeps static Instances: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the game as play/ does, and reads what it shows.
static class Game
{
    public static SceneTree Start()
    {
        Scenes.Register();
        return new SceneTree();
    }

    // Types a command, then lets the frame end.
    public static void Type(this SceneTree tree, string command)
    {
        tree.Command(command);
        tree.Advance(0.05);
    }

    public static Fighter Fighter(this SceneTree tree, int index) => tree.CurrentScene.GetNode<Fighter>("FightersContainer/Fighter_" + index);

    public static Button[] SkillButtons(this BattleManager battle) => battle.SkillContainer.GetChildren().OfType<Button>().ToArray();

    public static string Console => InGameConsole.Instance.Text;
}
