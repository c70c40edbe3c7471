/*
 * Lets the player host or join a two-player network game from a menu. The connection work is
 * handed to the shared GameManager singleton, and the outcome is shown in StatusLabel. When
 * hosting or joining succeeds, both buttons are disabled so a second connection can't be started
 * from this screen. Back closes any connection before returning to the title screen.
 */
using Godot;

public partial class NetworkSetup : Control
{
    [Export] public LineEdit AddressInput { get; set; }
    [Export] public Button HostButton { get; set; }
    [Export] public Button JoinButton { get; set; }
    [Export] public Button BackButton { get; set; }
    [Export] public Label StatusLabel { get; set; }

    public override void _Ready()
    {
        if (HostButton != null) HostButton.Pressed += OnHostPressed;
        if (JoinButton != null) JoinButton.Pressed += OnJoinPressed;
        if (BackButton != null) BackButton.Pressed += OnBackPressed;
    }

    private void OnHostPressed()
    {
        StatusLabel.Text = "Création du serveur...";

        // HostGame reports success as a bool, which picks the message shown next.
        bool success = GameManager.Instance.HostGame();

        if (success)
        {
            StatusLabel.Text = "Serveur créé ! En attente du joueur 2...";
            HostButton.Disabled = true;
            JoinButton.Disabled = true;
        }
        else
        {
            StatusLabel.Text = "Erreur : Impossible de créer le serveur.";
        }
    }

    private void OnJoinPressed()
    {
        // The address is passed to JoinGame exactly as typed.
        string ip = AddressInput.Text;
        StatusLabel.Text = "Tentative de connexion à " + ip + "...";

        // On appelle le GameManager
        bool success = GameManager.Instance.JoinGame(ip);

        if (success)
        {
            HostButton.Disabled = true;
            JoinButton.Disabled = true;
        }
        else
        {
            StatusLabel.Text = "Erreur de connexion.";
        }
    }

    private void OnBackPressed()
    {
        // The connection is closed before the scene is left.
        GameManager.Instance.CloseConnection();
        GetTree().ChangeSceneToFile("res://title_screen.tscn");
    }
}
