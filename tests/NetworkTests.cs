/*
 * Runs two copies of the game over the loopback: the host inside the test and the joiner as a
 * child process fed commands on its standard input, whose output lines are gathered for checks.
 * Until advances the host's frames in real time so the joiner can answer, failing after 30
 * seconds. The second fact holds the port with a listener so that hosting fails, then checks
 * joining without an address, that Back releases the port, and that a solo battle still starts
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Godot;
using Xunit;

// Two copies over the loopback: this one in the test, the other the play program as a child
// process, typed into through its standard input.
public class NetworkTests
{
    /// <summary>
    /// The second test opens a listener on this port itself to make hosting fail, and later opens
    /// it again to see that it was let go.
    /// </summary>
    private const int Port = 7777; // GameManager's

    // Runs this copy's frames in real time until done, as the other copy runs its own.
    private static void Until(SceneTree tree, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out");
            tree.Advance(0.02);
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void HostAndJoinerSetUpTogetherAndTheJoinerReceivesTheFighters()
    {
        var output = new StringBuilder();
        // Output lines arrive on another thread, so reads and writes of the buffer share the same
        // lock.
        bool Shows(string text) { lock (output) return output.ToString().Contains(text); }
        using var joiner = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Play.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        });
        joiner.OutputDataReceived += (_, line) => { lock (output) output.AppendLine(line.Data); };
        joiner.BeginOutputReadLine();
        var host = Game.Start();
        try
        {
            host.Type("MultiplayerButton");
            host.Type("HostButton");
            Assert.Equal("Serveur créé ! En attente du joueur 2...", ((NetworkSetup)host.CurrentScene).StatusLabel.Text);

            // Several commands go in one write, one per line, and the joiner runs them in order.
            joiner.StandardInput.WriteLine("MultiplayerButton\nAddressInput=127.0.0.1\nJoinButton");
            // Both sides must reach the setup: the host's scene changes and the joiner prints the
            // setup header.
            Until(host, () => host.CurrentScene is BattleSetup && Shows("== BattleSetup =="));
            var setup = (BattleSetup)host.CurrentScene;

            joiner.StandardInput.WriteLine("PresetInput=Ondine\nTeamInput=Équipe 2\nAddButton\nStartButton");
            // The joiner's fighter reaches the host's roster, while its Start is refused because
            // only the host may start the battle.
            Until(host, () => setup.RosterLabel.Text.Contains("[2] Ondine") && Shows("Seul l'hôte de la partie peut lancer le combat !"));
            Assert.IsType<BattleSetup>(host.CurrentScene);

            foreach (var command in new[] { "PresetInput=Sylphe", "AddButton", "StartButton" }) host.Type(command);
            // The joiner must receive both fighters over the network and show a turn label before
            // the host's fighter count is checked.
            Until(host, () => Shows("Cube reçu en réseau : Ondine") && Shows("Cube reçu en réseau : Sylphe") && Shows("TurnLabel: Tour de"));
            Assert.Equal(2, host.CurrentScene.GetNode<Node>("FightersContainer").GetChildren().Count);
        }
        finally
        {
            // Killing the child and closing the connection releases the port for the next test,
            // since tests run one at a time.
            joiner.Kill();
            GameManager.Instance.CloseConnection();
        }
    }

    [Fact]
    public void HostOnATakenPortJoinWithoutAddressAndBackToPlayAlone()
    {
        var tree = Game.Start();
        tree.Type("MultiplayerButton");
        var network = (NetworkSetup)tree.CurrentScene;
        var taken = new TcpListener(IPAddress.Loopback, Port);
        taken.Start();
        tree.Type("HostButton");
        taken.Stop();
        Assert.Equal("Erreur : Impossible de créer le serveur.", network.StatusLabel.Text);

        // No address has been typed, so joining fails.
        tree.Type("JoinButton");
        Assert.Equal("Erreur de connexion.", network.StatusLabel.Text);

        tree.Type("HostButton");
        // After a successful host, both buttons stay disabled.
        Assert.True(network.HostButton.Disabled && network.JoinButton.Disabled);
        tree.Type("BackButton");
        Assert.IsType<TitleScreen>(tree.CurrentScene);
        var freed = new TcpListener(IPAddress.Loopback, Port);
        freed.Start(); // the port was let go
        freed.Stop();

        foreach (var command in new[] { "PlayButton", "PresetInput=Sylphe", "AddButton", "PresetInput=Ondine", "TeamInput=Équipe 2", "AddButton", "StartButton" })
            tree.Type(command);
        tree.Advance(1.1);
        var battle = (BattleManager)tree.CurrentScene;
        Assert.Equal(2, battle.Participants.Count);
        Assert.True(battle.SkillContainer.Visible);
    }
}
