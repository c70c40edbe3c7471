/*
 * Title menu that sends each button to another scene or quits the application. Buttons left
 * unassigned in the inspector are simply not connected.
 */
using Godot;

public partial class TitleScreen : Control
{
    [Export] public Button PlayButton { get; set; }
    [Export] public Button MultiplayerButton { get; set; }

    [Export] public Button QuitButton { get; set; }

    public override void _Ready()
    {
        if (PlayButton != null)
            PlayButton.Pressed += OnPlayPressed;

        if (MultiplayerButton != null)
            MultiplayerButton.Pressed += OnMultiplayerPressed;

        if (QuitButton != null)
            QuitButton.Pressed += OnQuitPressed;
    }

    private void OnPlayPressed()
    {
        // Single-player skips the network menu and goes straight to battle setup.
        GetTree().ChangeSceneToFile("res://battle_setup.tscn");
    }

    private void OnMultiplayerPressed()
    {
        GetTree().ChangeSceneToFile("res://network_setup.tscn");
    }

    private void OnQuitPressed()
    {
        GetTree().Quit();
    }
}
