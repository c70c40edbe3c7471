using Godot;
using System.Collections.Generic;

// Un combattant ajouté à la préparation, à faire apparaître sur le champ de bataille
public class FighterSpawnInfo
{
    public FighterData Data { get; set; }
    public int TeamId { get; set; }
    public Godot.Collections.Array<SkillData> Skills { get; set; }
}

public partial class GameManager : Node
{
    public static GameManager Instance { get; private set; }

    private const int Port = 7777;

    public List<FighterSpawnInfo> FightersToSpawn = new List<FighterSpawnInfo>();

    public override void _Ready()
    {
        Instance = this;
        Multiplayer.PeerConnected += OnPeerConnected;
    }

    public bool HostGame()
    {
        var peer = new ENetMultiplayerPeer();
        // Un seul autre joueur : l'équipe 2
        if (peer.CreateServer(Port, 1) != Error.Ok) return false;
        Multiplayer.MultiplayerPeer = peer;
        return true;
    }

    public bool JoinGame(string ip)
    {
        var peer = new ENetMultiplayerPeer();
        if (peer.CreateClient(ip, Port) != Error.Ok) return false;
        Multiplayer.MultiplayerPeer = peer;
        return true;
    }

    public void CloseConnection()
    {
        Multiplayer.MultiplayerPeer?.Close();
        // Hors ligne, on redevient l'hôte de sa propre partie
        Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
    }

    private void OnPeerConnected(long id)
    {
        // L'hôte emmène les deux joueurs vers la préparation du combat
        if (Multiplayer.IsServer()) Rpc(nameof(RpcGoToBattleSetup));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcGoToBattleSetup()
    {
        GetTree().ChangeSceneToFile("res://battle_setup.tscn");
    }
}
