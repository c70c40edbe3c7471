using Godot;
using System;
using System.Collections.Generic;

public partial class BattleSetup : Control
{
    [Export] public LineEdit NameInput { get; set; }
    [Export] public SpinBox HpInput { get; set; }
    [Export] public SpinBox AttackInput { get; set; }
    [Export] public SpinBox SpeedInput { get; set; }
    [Export] public OptionButton ElementInput { get; set; }
    [Export] public SpinBox DefInput { get; set; }
    [Export] public SpinBox CrInput { get; set; }
    [Export] public SpinBox CdInput { get; set; }
    [Export] public OptionButton TeamInput { get; set; }
    [Export] public Label RosterLabel { get; set; }
    [Export] public Button AddButton { get; set; }
    [Export] public Button StartButton { get; set; }
    [Export] public OptionButton PresetInput { get; set; }

    /// <summary>
    /// Index 0 holds null for the placeholder entry, and real presets start at index 1, matching
    /// the ids assigned in LoadPresets.
    /// </summary>
    private List<FighterData> _loadedPresets = new List<FighterData>();
    private List<string> _loadedPresetPaths = new List<string>();

    public override void _Ready()
    {
        // Clearing on entry drops spawn entries left from an earlier visit, so the list holds only
        // fighters added in this lobby.
        if (GameManager.Instance != null)
        {
            GameManager.Instance.FightersToSpawn.Clear();
        }

        // Ids 1 and 2 are the team numbers sent with each add request, and ServerAddFighter
        // rejects any id not among these items.
        TeamInput.AddItem("Équipe 1", 1);
        TeamInput.AddItem("Équipe 2", 2);

        // Select in OnPresetSelected picks by position, and positions here equal ids 0 to 2, so
        // this order must follow the FighterElement values cast to int.
        ElementInput.AddItem("Feu", 0);
        ElementInput.AddItem("Eau", 1);
        ElementInput.AddItem("Vent", 2);

        if (AddButton != null)
        {
            AddButton.Pressed += OnAddFighterPressed;
        }
        
        if (StartButton != null)
        {
            StartButton.Pressed += OnStartGamePressed;
        }

        // On bloque la saisie manuelle pour empêcher de casser l'équilibre
        NameInput.Editable = false;
        HpInput.Editable = false;
        AttackInput.Editable = false;
        SpeedInput.Editable = false;
        DefInput.Editable = false;
        CrInput.Editable = false;
        CdInput.Editable = false;
        ElementInput.Disabled = true;

        LoadPresets();
    }

    private void LoadPresets()
    {
        if (PresetInput == null) return;

        // The placeholder gets id 0 with a null entry and an empty path, which keeps list index,
        // item id and item position aligned.
        PresetInput.AddItem("--- Sélectionnez un Combattant ---", 0);
        _loadedPresets.Add(null);
        _loadedPresetPaths.Add("");

        string dirPath = "res://entite/";
        using (var dir = DirAccess.Open(dirPath))
        {
            if (dir != null)
            {
                dir.ListDirBegin();
                string file = dir.GetNext();
                int index = 1;
                while (file != "")
                {
                    if (!dir.CurrentIsDir())
                    {
                        // Stripping ".remap" lets a file listed as "x.tres.remap" be loaded
                        // through its ".tres" path.
                        string actualFile = file.Replace(".remap", "");
                        if (actualFile.EndsWith(".tres"))
                        {
                            string fullPath = dirPath + actualFile;
                            var res = GD.Load<FighterData>(fullPath);
                            if (res != null)
                            {
                                PresetInput.AddItem(res.FighterName, index);
                                _loadedPresets.Add(res);
                                _loadedPresetPaths.Add(fullPath);
                                // index grows only for resources that loaded, so a failed load
                                // leaves no gap between ids and list positions.
                                index++;
                            }
                        }
                    }
                    file = dir.GetNext();
                }
            }
        }
        
        PresetInput.ItemSelected += OnPresetSelected;
    }

    private void OnPresetSelected(long index)
    {
        // The signal passes the item position, which equals the list index because items and list
        // entries are added in the same order. The placeholder yields null and leaves the inputs
        // unchanged.
        var selectedData = _loadedPresets[(int)index];
        if (selectedData != null)
        {
            NameInput.Text = selectedData.FighterName;
            HpInput.Value = selectedData.MaxHp;
            AttackInput.Value = selectedData.AttackPower;
            SpeedInput.Value = selectedData.Speed;
            ElementInput.Select((int)selectedData.Element);
            DefInput.Value = selectedData.Defense;
            CrInput.Value = selectedData.CritRate;
            CdInput.Value = selectedData.CritDamage;
        }
    }

    public void OnAddFighterPressed()
    {
        // Id 0 is the placeholder, which is also the selection before any choice is made.
        int selectedId = PresetInput.GetSelectedId();
        if (selectedId == 0)
        {
            InGameConsole.Instance.Print("[color=red]Veuillez sélectionner un combattant valide ![/color]");
            return;
        }

        string fName = NameInput.Text;
        int hp = (int)HpInput.Value;
        int atk = (int)AttackInput.Value;
        int spd = (int)SpeedInput.Value;
        int ele = ElementInput.GetSelectedId();
        int def = (int)DefInput.Value;
        int cr = (int)CrInput.Value;
        int cd = (int)CdInput.Value;
        int teamId = TeamInput.GetSelectedId();
        
        // selectedId can serve as the list index because ids were assigned in sequence from 0.
        string presetPath = _loadedPresetPaths[selectedId];

        // LORSQUE L'HÔTE CLIQUE : Il ne fait PAS l'ajout. Il l'envoie à lui-même via un RPC.
        // CallLocal = true est indispensable ici pour que le chemin descende chez l'émetteur lui-même.
        RpcId(1, nameof(ServerAddFighter), fName, hp, atk, spd, ele, def, cr, cd, teamId, presetPath);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true)]
    private void ServerAddFighter(string fName, int hp, int atk, int spd, int ele, int def, int cr, int cd, int teamId, string presetPath)
    {
        // AnyPeer lets every client call this, so only the server continues.
        if (!Multiplayer.IsServer()) return;

        // Le combattant doit correspondre à un preset chargé par l'hôte ; ses statistiques en proviennent.
        int presetIndex = _loadedPresetPaths.IndexOf(presetPath);
        if (presetIndex <= 0) return;
        FighterData preset = _loadedPresets[presetIndex];
        if (preset == null) return;
        // GetItemIndex returns -1 for an id that is not in the team dropdown, such as 3.
        if (TeamInput.GetItemIndex(teamId) < 0) return;

        // L'HÔTE redistribue à TOUT LE MONDE (lui-même compris) l'ajout du personnage.
        Rpc(nameof(SyncFighterToEveryone), preset.FighterName, preset.MaxHp, preset.AttackPower, preset.Speed,
            (int)preset.Element, preset.Defense, preset.CritRate, preset.CritDamage, teamId, presetPath);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void SyncFighterToEveryone(string fName, int hp, int atk, int spd, int ele, int def, int cr, int cd, int teamId, string presetPath)
    {
        // These stats come from the broadcast arguments and not from the local resource, so every
        // peer gets the server's values.
        FighterData baseData = new FighterData {
            FighterName = fName, MaxHp = hp, AttackPower = atk, Speed = spd, Element = (FighterElement)ele,
            Defense = def, CritRate = cr, CritDamage = cd
        };

        FighterSpawnInfo spawnInfo = new FighterSpawnInfo
        {
            Data = baseData,
            TeamId = teamId,
            Skills = new Godot.Collections.Array<SkillData>()
        };

        if (presetPath != "")
        {
            // Each peer loads the preset locally only to get its skills. Duplicate(false) gives
            // each spawned fighter its own shallow SkillData copies instead of the loaded
            // resource's instances.
            FighterData presetRes = GD.Load<FighterData>(presetPath);
            if (presetRes != null && presetRes.Skills != null)
            {
                foreach (var skill in presetRes.Skills)
                {
                    spawnInfo.Skills.Add((SkillData)skill.Duplicate(false));
                }
            }
        }

        if (GameManager.Instance != null)
        {
            GameManager.Instance.FightersToSpawn.Add(spawnInfo);
        }

        // For example, team 2, "X", 120 HP, 15 attack and 10 speed appends "\n[2] X | PV:120 |
        // ATK:15 | VIT:10".
        RosterLabel.Text += $"\n[{teamId}] {fName} | PV:{hp} | ATK:{atk} | VIT:{spd}";
    }

    public void OnStartGamePressed()
    {
        // Clients get a console message instead of starting the battle.
        if (!Multiplayer.IsServer())
        {
            InGameConsole.Instance.Print("[color=red]Seul l'hôte de la partie peut lancer le combat ![/color]");
            return;
        }

        Rpc(nameof(StartBattleNetwork));
    }

    /// <summary>
    /// Authority mode with CallLocal makes the server's single Rpc change the scene on the server
    /// and on every client.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void StartBattleNetwork()
    {
        GetTree().ChangeSceneToFile("res://battlefield.tscn");
    }
}
