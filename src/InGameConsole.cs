using Godot;

// Console de jeu (autoload) : affiche par-dessus les scènes les messages en BBCode
public partial class InGameConsole : RichTextLabel
{
    public static InGameConsole Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        BbcodeEnabled = true;
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore; // Laisse passer les clics vers le jeu
    }

    public void Print(string message)
    {
        AppendText(message + "\n");
    }
}
