/*
 * Drives the game only through typed commands, each fact starting from a fresh scene tree with
 * Game.Start. The title buttons lead to the battle setup, to the network screen, or end the tree.
 * In the setup, choosing a preset fills fields that typed values cannot change, and the team
 * picked decides where the fighter goes. A solo battle is then played by pressing, for whichever
 * team has the turn, the first enabled skill until a victory is shown; returning leaves an empty
 * setup.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class JobTests
{
    [Fact]
    public void TitleButtonsGoToSetupAndNetworkScreenAndQuit()
    {
        var tree = Game.Start();
        tree.Type("PlayButton");
        Assert.IsType<BattleSetup>(tree.CurrentScene);

        tree = Game.Start();
        tree.Type("MultiplayerButton");
        Assert.IsType<NetworkSetup>(tree.CurrentScene);

        tree = Game.Start();
        tree.Type("QuitButton");
        Assert.True(tree.HasQuit);
    }

    [Fact]
    public void SetupListsPresetsFillsReadOnlyFieldsAddsToTeamAndStarts()
    {
        var tree = Game.Start();
        tree.Type("PlayButton");
        var setup = (BattleSetup)tree.CurrentScene;

        // With no preset chosen, adding is refused with a red message in the console and nothing
        // joins the spawn list.
        tree.Type("AddButton");
        Assert.Contains("[color=red]Veuillez sélectionner un combattant valide ![/color]", Game.Console);
        Assert.Empty(GameManager.Instance.FightersToSpawn);

        foreach (var name in new[] { "Salamandre", "Sylphe", "Ondine" })
        {
            tree.Type("PresetInput=" + name);
            Assert.Equal(name, setup.NameInput.Text);
        }
        // These are the values of the last preset chosen, Ondine: 1300 PV and element id 1.
        Assert.Equal(1300, setup.HpInput.Value);
        Assert.Equal(1, setup.ElementInput.GetSelectedId());
        // The field is filled from the preset and does not take typed values, so it stays at 1300.
        tree.Type("HpInput=5");
        Assert.Equal(1300, setup.HpInput.Value);

        tree.Type("TeamInput=Équipe 2");
        tree.Type("AddButton");
        var added = Assert.Single(GameManager.Instance.FightersToSpawn);
        Assert.Equal((2, "Ondine"), (added.TeamId, added.Data.FighterName));
        Assert.Equal(new[] { "Attaque", "Vague protectrice", "Torrent" }, added.Skills.Select(s => s.SkillName));
        Assert.Contains("[2] Ondine | PV:1300", setup.RosterLabel.Text);

        tree.Type("StartButton");
        Assert.IsType<BattleManager>(tree.CurrentScene);
    }

    [Fact]
    public void SoloBattleIsPlayedForBothTeamsToVictoryThenReturnsToAnEmptySetup()
    {
        var tree = Game.Start();
        foreach (var command in new[] { "PlayButton", "PresetInput=Sylphe", "AddButton", "PresetInput=Ondine", "TeamInput=Équipe 2", "AddButton", "StartButton" })
            tree.Type(command);
        var battle = (BattleManager)tree.CurrentScene;
        var teamsPlayed = new HashSet<string>();
        // At most 1000 steps of 0.1 s; the loop ends as soon as the victory label shows.
        for (int i = 0; i < 1000 && !battle.VictoryLabel.Visible; i++)
        {
            tree.Advance(0.1);
            var skill = battle.SkillButtons().FirstOrDefault(b => !b.Disabled);
            // Between turns the skill panel is hidden or has no enabled button, so the step only
            // lets time pass.
            if (!battle.SkillContainer.Visible || skill == null) continue;
            // The team number is read after "Équipe: " in the turn label; both teams must get to
            // play at least once.
            teamsPlayed.Add(battle.TurnLabel.Text.Split("Équipe: ")[1]);
            tree.Type(skill.Text);
        }
        Assert.Equal(new HashSet<string> { "1", "2" }, teamsPlayed);
        Assert.Matches("VICTOIRE !\nL'Équipe [12] a gagné !", battle.VictoryLabel.Text);

        tree.Type("ReturnButton");
        var setup = Assert.IsType<BattleSetup>(tree.CurrentScene);
        // Returning clears the spawn list, so the next setup starts with an empty roster.
        Assert.Empty(GameManager.Instance.FightersToSpawn);
        Assert.Equal("", setup.RosterLabel.Text);
    }
}
