/*
 * Runs a turn-based battle over Godot's high-level multiplayer. The server alone decides turn
 * order, skill results and the end of the battle, and it broadcasts each result through RPCs that
 * also run locally. After the scene loads, the server waits one second, spawns the fighters listed
 * by GameManager, then CalculateNextTurn fills action gauges until one fighter reaches 1000, and
 * RpcSyncTurn starts that turn on every peer. A skill button sends ServerRequestSkill to peer 1,
 * which checks the request, resolves each action with pauses, sets the cooldown through
 * RpcEndTurnEffects, then CheckWinCondition either ends the battle or loops back to
 * CalculateNextTurn. Fighters are matched across peers by node Name, so every peer's Participants
 * must hold the same names.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class BattleManager : Node
{
    /// <summary>
    /// Assigned in _Ready, so it points at the most recently readied BattleManager.
    /// </summary>
    public static BattleManager Instance { get; private set; }

    [Export] public PackedScene FighterScene { get; set; }
    /// <summary>
    /// Filled by SpawnFighters on the server and by the spawner signal on clients; every RPC finds
    /// its fighters in this list by Name.
    /// </summary>
    public Godot.Collections.Array<Fighter> Participants = new Godot.Collections.Array<Fighter>();
    
    [Export] public Label TurnLabel { get; set; }
    [Export] public HBoxContainer SkillContainer { get; set; }
    [Export] public Label VictoryLabel { get; set; }
    [Export] public Button ReturnButton { get; set; } 
    
    [Export] public Node3D FightersContainer { get; set; }
    [Export] public MultiplayerSpawner FighterSpawner { get; set; } 
    
    [Export] public Camera3D CameraTeam1 { get; set; }
    [Export] public Camera3D CameraTeam2 { get; set; }

    /// <summary>
    /// Set by RpcSyncTurn on every peer; ServerRequestSkill rejects any attacker that is not this
    /// fighter.
    /// </summary>
    private Fighter _activeFighter;
    /// <summary>
    /// Local selection only; the server learns the target through the name sent in the skill
    /// request.
    /// </summary>
    private Fighter _currentTarget;
    /// <summary>
    /// Server-side guard held across the awaits in ServerRequestSkill, so a second request cannot
    /// start while one is still resolving.
    /// </summary>
    private bool _isResolvingSkill;

    public override void _Ready()
    {
        Instance = this;

        VictoryLabel.Visible = false;
        
        if (ReturnButton != null)
        {
            ReturnButton.Visible = false;
            ReturnButton.Pressed += OnReturnButtonPressed;
        }

        // Affecte la caméra selon l'équipe (Équipe 1 ou 2)
        if (CameraTeam1 != null && CameraTeam2 != null)
        {
            // The host watches from team 1's side and any client from team 2's, which matches the
            // team split used in StartTurn.
            if (Multiplayer.IsServer()) CameraTeam1.MakeCurrent();
            else CameraTeam2.MakeCurrent();
        }

        if (FighterSpawner != null)
        {
            // SpawnFighters runs on the server only, so clients add the replicated fighters to
            // Participants here.
            FighterSpawner.Spawned += OnFighterSpawnedOnClient;
        }

        // Côté serveur : pause de 1.0s pour que les clients chargent la scène Combat
        if (Multiplayer.IsServer())
        {
            // One-shot timer: the fighters exist before the first turn is computed.
            GetTree().CreateTimer(1.0).Timeout += () => 
            {
                SpawnFighters();
                CalculateNextTurn(); 
            };
        }
    }

    private void SpawnFighters()
    {
        // Team sizes are counted first so each row can be centred on x = 0.
        int team1Count = GameManager.Instance.FightersToSpawn.Count(s => s.TeamId == 1);
        int team2Count = GameManager.Instance.FightersToSpawn.Count(s => s.TeamId == 2);
        int team1Index = 0, team2Index = 0;
        float spacing = 2.0f; 

        for (int i = 0; i < GameManager.Instance.FightersToSpawn.Count; i++)
        {
            var info = GameManager.Instance.FightersToSpawn[i];

            var fighter = FighterScene.Instantiate<Fighter>();
            // The index-based name is the key that every RPC uses to find this fighter on each
            // peer.
            fighter.Name = "Fighter_" + i;
            
            if (info.TeamId == 1)
            {
                // With 3 team-1 fighters and spacing 2: offset = -(3-1)*2/2 = -2, which gives x =
                // -2, 0 and 2 at z = 3.
                float offset = -(team1Count - 1) * spacing / 2.0f;
                fighter.Position = new Vector3(offset + (team1Index * spacing), 0.5f, 3);
                team1Index++;
            }
            else
            {
                // Any TeamId other than 1 lands in this row at z = -3.
                float offset = -(team2Count - 1) * spacing / 2.0f;
                fighter.Position = new Vector3(offset + (team2Index * spacing), 0.5f, -3);
                team2Index++;
            }
            
            FightersContainer.AddChild(fighter);
            Participants.Add(fighter);
        }
    }

    private void OnFighterSpawnedOnClient(Node node)
    {
        if (node is Fighter fighter)
        {
            Participants.Add(fighter);
            InGameConsole.Instance.Print("Cube reçu en réseau : " + fighter.Data.FighterName);
        }
    }

    // ==========================================
    // GESTION D'ATB (SERVEUR UNIQUEMENT)
    // ==========================================

    private void CalculateNextTurn()
    {
        if (!Multiplayer.IsServer()) return;

        var activeFighters = Participants.Where(f => f.IsAlive()).ToList();
        // If nobody is alive, no turn starts and the loop stays idle.
        if (activeFighters.Count == 0) return;

        Fighter nextActive = null;
        // Every pass adds each living fighter's Speed to its gauge. With Speed 120 and gauge 0,
        // the ninth pass reaches 1080 and the fighter is ready.
        while (nextActive == null)
        {
            foreach (var f in activeFighters) f.ActionGauge += f.Data.Speed;
            var ready = activeFighters.Where(f => f.ActionGauge >= 1000f).ToList();
            // When several fighters pass 1000 together, the highest gauge acts. On a tie,
            // OrderByDescending is stable, so the fighter earlier in Participants wins.
            if (ready.Count > 0) nextActive = ready.OrderByDescending(f => f.ActionGauge).First();
        }

        // Only the chosen fighter resets; the others keep their progress, overflow included.
        nextActive.ActionGauge = 0f;

        // Dégâts de début de tour (Poison)
        int poisonStacks = nextActive.ActiveEffects.Count(e => e.Type == EffectType.Poison);
        if (poisonStacks > 0)
        {
            // Each poison stack costs 5% of MaxHp: with MaxHp 1000 and 2 stacks, the fighter loses
            // 1000*0.05*2 = 100.
            int poisonDmg = Mathf.RoundToInt(nextActive.Data.MaxHp * 0.05f * poisonStacks);
            // CallLocal applies the damage on the server as well, so the IsAlive check below sees
            // the poison result.
            Rpc(nameof(RpcTakeDamage), nextActive.Name, poisonDmg, "Poison");

            if (!nextActive.IsAlive())
            {
                // Either ends the battle or moves straight on to the next turn.
                CheckWinCondition();
                return;
            }
        }

        // Vérification d'État Stun
        if (nextActive.ActiveEffects.Any(e => e.Type == EffectType.Stun))
        {
            Rpc(nameof(RpcLogMessage), $"[color=red]{nextActive.Data.FighterName} est Étourdi et passe son tour ![/color]");
            // Index -1 skips the cooldown step but still ticks this fighter's end-of-turn effects.
            // StartTurn is not called, so its cooldowns do not drop on a stunned turn.
            Rpc(nameof(RpcEndTurnEffects), nextActive.Name, -1);
            GetTree().CreateTimer(1.0).Timeout += CalculateNextTurn;
            return;
        }

        // Synchro de l'ActionGauge avant de commencer le tour
        string[] names = new string[activeFighters.Count];
        float[] gauges = new float[activeFighters.Count];
        for(int i = 0; i < activeFighters.Count; i++)
        {
            names[i] = activeFighters[i].Name;
            gauges[i] = activeFighters[i].ActionGauge;
        }
        Rpc(nameof(RpcSyncTurn), nextActive.Name, names, gauges);
    }

    // ==========================================
    // GESTION DES TOURS (RPCs)
    // ==========================================

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcSyncTurn(string fighterName, string[] names, float[] gauges)
    {
        // Mise à jour des gauges locales
        for(int i=0; i<names.Length; i++)
        {
            // Indexes pair names[i] with gauges[i]; names missing on this peer are skipped.
            var f = Participants.FirstOrDefault(p => p.Name == names[i]);
            if (f != null) f.ActionGauge = gauges[i];
        }

        _activeFighter = Participants.FirstOrDefault(f => f.Name == fighterName);
        
        if (_activeFighter != null)
        {
            StartTurn();
        }
        else
        {
            // Retry si l'info arrive en avance
            GetTree().CreateTimer(0.1).Timeout += () => RpcSyncTurn(fighterName, names, gauges);
        }
    }

    private void StartTurn()
    {
        _activeFighter.SetActiveTurn(true);
        TurnLabel.Text = $"Tour de : {_activeFighter.Data.FighterName}\nÉquipe: {_activeFighter.TeamId}";

        // Décrémente les cooldowns à chaque nouveau tour
        if (_activeFighter.Skills != null)
        {
            // Runs on every peer at the start of the fighter's turn. A skill set to MaxCooldown 2
            // drops to 1 on the next turn (still disabled) and to 0 on the one after, when it can
            // be used again.
            foreach (var skill in _activeFighter.Skills)
                if (skill.CurrentCooldown > 0) skill.CurrentCooldown--;
        }

        // Built after the decrement so the button labels and disabled states show the new
        // cooldowns.
        UpdateSkillUI();
        SelectDefaultTarget();

        // Hors ligne (Jouer), le joueur seul joue les deux équipes
        bool isMyTurn = Multiplayer.MultiplayerPeer is OfflineMultiplayerPeer || (Multiplayer.IsServer() && _activeFighter.TeamId == 1) || (!Multiplayer.IsServer() && _activeFighter.TeamId == 2);
        SkillContainer.Visible = isMyTurn;
    }

    private void OnSkillButtonPressed(SkillData skill)
    {
        // Nothing is sent without a living target.
        if (_currentTarget == null || !_currentTarget.IsAlive()) return;

        // Buttons stay disabled until UpdateSkillUI rebuilds them on the next turn, which blocks
        // double submissions.
        foreach (var child in SkillContainer.GetChildren()) if (child is Button b) b.Disabled = true;

        // The index is sent instead of the SkillData; the server resolves it against its own copy
        // of the fighter's skills.
        int skillIdx = _activeFighter.Skills.IndexOf(skill);
        // Peer 1 is the server; when the host presses the button, CallLocal lets the request run
        // on the host itself.
        RpcId(1, nameof(ServerRequestSkill), _activeFighter.Name, _currentTarget.Name, skillIdx);
    }

    // ==========================================
    // RÉSOLUTION DES COMPÉTENCES
    // ==========================================

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = true)]
    private async void ServerRequestSkill(string attackerName, string targetName, int skillIndex)
    {
        if (!Multiplayer.IsServer()) return;

        Fighter attacker = Participants.FirstOrDefault(f => f.Name == attackerName);
        Fighter primaryTarget = Participants.FirstOrDefault(f => f.Name == targetName);

        if (attacker == null) return;
        // Drops requests that arrive during a resolution, requests from a fighter whose turn it no
        // longer is, and requests from dead fighters.
        if (_isResolvingSkill || attacker != _activeFighter || !attacker.IsAlive()) return;
        // En réseau, l'hôte n'agit que pour l'équipe 1 et l'autre joueur que pour l'équipe 2
        if (Multiplayer.MultiplayerPeer is not OfflineMultiplayerPeer && (Multiplayer.GetRemoteSenderId() == 1) != (attacker.TeamId == 1)) return;
        if (attacker.Skills == null || skillIndex < 0 || skillIndex >= attacker.Skills.Count) return;
        
        SkillData skill = attacker.Skills[skillIndex];
        if (skill == null || skill.CurrentCooldown > 0) return;

        // Set before the first await so a request that arrives during the pauses is refused.
        _isResolvingSkill = true;

        Rpc(nameof(RpcLogMessage), $"{attacker.Data.FighterName} utilise {skill.SkillName} !");
        // primaryTarget may be null; the bump animation then hops upward instead.
        Rpc(nameof(RpcPlayBumpAnimation), attackerName, primaryTarget?.Name);

        await ToSignal(GetTree().CreateTimer(0.2), "timeout");

        // --- BOUCLE SUR LES ACTIONS DE LA COMPÉTENCE ---
        foreach (var action in skill.Actions)
        {
            List<Fighter> targets = new List<Fighter>();
            // Rebuilt for each action, so fighters killed by an earlier action of the same skill
            // are no longer targeted.
            var allAlive = Participants.Where(f => f.IsAlive()).ToList();
            var enemies = allAlive.Where(f => f.TeamId != attacker.TeamId).ToList();
            var allies = allAlive.Where(f => f.TeamId == attacker.TeamId).ToList();

            // Détermination des cibles de cette action
            if (action.Target == TargetGroup.SingleEnemy)
            {
                // If an earlier action killed the chosen enemy, this action hits nobody.
                if (primaryTarget != null && primaryTarget.IsAlive()) targets.Add(primaryTarget);
            }
            else if (action.Target == TargetGroup.AllEnemies) targets.AddRange(enemies);
            else if (action.Target == TargetGroup.AllAllies) targets.AddRange(allies);
            // La cible choisie est toujours un ennemi : l'allié visé est le combattant actif
            else if (action.Target == TargetGroup.Self || action.Target == TargetGroup.SingleAlly) targets.Add(attacker);
            else if (action.Target == TargetGroup.RandomEnemies) targets.AddRange(enemies.OrderBy(x => GD.Randf()).Take(action.TargetCount));
            else if (action.Target == TargetGroup.RandomAllies) targets.AddRange(allies.OrderBy(x => GD.Randf()).Take(action.TargetCount));

            // Calcul de l'effet pour chaque cible
            foreach (var t in targets)
            {
                if (action.Action == ActionType.Damage)
                {
                    float baseDamage = attacker.GetEffectiveAttack() * action.DamageMultiplier;
                    
                    // --- GESTION ÉLÉMENTAIRE ---
                    float elementalMultiplier = 1.0f;
                    bool isGlancing = false;
                    bool isCrit = false;

                    // Elements form the cycle Feu beats Vent, Vent beats Eau, Eau beats Feu: an
                    // advantage gives ×1.2, the reverse gives ×0.8 plus a 50% chance of a glancing
                    // hit, and any other pair stays at ×1.
                    if ((attacker.Data.Element == FighterElement.Feu && t.Data.Element == FighterElement.Vent) || 
                        (attacker.Data.Element == FighterElement.Vent && t.Data.Element == FighterElement.Eau) || 
                        (attacker.Data.Element == FighterElement.Eau && t.Data.Element == FighterElement.Feu))
                    {
                        elementalMultiplier = 1.2f;
                    }
                    else if ((attacker.Data.Element == FighterElement.Vent && t.Data.Element == FighterElement.Feu) || 
                             (attacker.Data.Element == FighterElement.Eau && t.Data.Element == FighterElement.Vent) || 
                             (attacker.Data.Element == FighterElement.Feu && t.Data.Element == FighterElement.Eau))
                    {
                        elementalMultiplier = 0.8f;
                        if (GD.Randf() < 0.5f) isGlancing = true;
                    }

                    // --- CRITIQUE ---
                    if (!isGlancing)
                    {
                        // CritRate is read as a percentage: 25 means rolls 1 to 25 out of 100
                        // crit. Glancing hits never crit.
                        if (GD.RandRange(1, 100) <= attacker.Data.CritRate) isCrit = true;
                    }

                    // --- FORMULE DE DÉGÂTS ---
                    float damageCalc = baseDamage * elementalMultiplier;
                    // Example: base 200 with advantage makes 240; CritDamage 50 adds 120 for 360.
                    // Against defense 500 that becomes 360*1000/1500 = 240. A glancing hit from
                    // base 200 deals 200*0.8*0.7 = 112 before defense.
                    if (isCrit) damageCalc += damageCalc * (attacker.Data.CritDamage / 100f);
                    else if (isGlancing) damageCalc *= 0.7f;

                    int finalDamage = Mathf.RoundToInt(damageCalc * (1000f / (1000f + t.GetEffectiveDefense())));

                    // Any hit that lands deals at least 1 damage.
                    if (finalDamage < 1) finalDamage = 1;
                    
                    string hitType = "Normal";
                    if (isCrit) hitType = "Crit";
                    else if (isGlancing) hitType = "Glancing";

                    Rpc(nameof(RpcTakeDamage), t.Name, finalDamage, hitType);
                }
                else if (action.Action == ActionType.ApplyEffect)
                {
                    // Shields carry 20% of the target's MaxHp (200 for MaxHp 1000); every other
                    // effect carries 0.
                    int val = (action.EffectToApply == EffectType.Shield) ? Mathf.RoundToInt(t.Data.MaxHp * 0.2f) : 0;
                    Rpc(nameof(RpcApplyEffect), t.Name, (int)action.EffectToApply, action.EffectDuration, val);
                }
            }
            // Pause de 0.3s entre chaque action de la compétence
            await ToSignal(GetTree().CreateTimer(0.3), "timeout");
        }

        // Appliquer CD sur le skill + Gérer l'avancement du temps des effets sur l'attaquant
        Rpc(nameof(RpcEndTurnEffects), attackerName, skillIndex);
        // Cleared before CheckWinCondition, which can start the next turn immediately.
        _isResolvingSkill = false;
        CheckWinCondition();
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcPlayBumpAnimation(string attackerName, string targetName)
    {
        var attacker = Participants.FirstOrDefault(f => f.Name == attackerName);
        var target = Participants.FirstOrDefault(f => f.Name == targetName);
        if (attacker == null) return;
        // Removes the acting highlight on every peer as the skill begins.
        attacker.SetActiveTurn(false);

        var tween = CreateTween();
        // The fighter returns to the position captured here when the call starts.
        Vector3 startPos = attacker.Position;
        
        // Sequential tween: a 0.1s lunge (2 units toward the target, or 1 unit up without one),
        // then a 0.25s return.
        if (target == null) tween.TweenProperty(attacker, "position", startPos + new Vector3(0, 1.0f, 0), 0.1);
        else tween.TweenProperty(attacker, "position", startPos + (target.Position - startPos).Normalized() * 2.0f, 0.1);

        tween.TweenProperty(attacker, "position", startPos, 0.25);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcTakeDamage(string targetName, int amount, string hitType)
    {
        var target = Participants.FirstOrDefault(f => f.Name == targetName);
        if (target != null) 
        {
            target.TakeDamage(amount, hitType);
            // Zero-damage hits still reach TakeDamage but are not logged.
            if (amount > 0) InGameConsole.Instance.Print($"{target.Data.FighterName} subit {amount} dégâts ({hitType}) !");
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcApplyEffect(string targetName, int effectEnumVal, int duration, int value)
    {
        var target = Participants.FirstOrDefault(f => f.Name == targetName);
        if (target != null) 
        {
            target.ApplyEffect((EffectType)effectEnumVal, duration, value);
            InGameConsole.Instance.Print($"[color=aqua]{target.Data.FighterName} reçoit {(EffectType)effectEnumVal} ({duration} tours)[/color]");
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcEndTurnEffects(string fighterName, int usedSkillIndex)
    {
        var f = Participants.FirstOrDefault(p => p.Name == fighterName);
        if (f != null) 
        {
            // Mettre le skill utilisé en Cooldown localement
            if (usedSkillIndex >= 0 && usedSkillIndex < f.Skills.Count)
            {
                // Every peer sets the cooldown on its own copy, which keeps the UI in step with
                // the server's check.
                f.Skills[usedSkillIndex].CurrentCooldown = f.Skills[usedSkillIndex].MaxCooldown;
            }
            f.ProcessEndTurnEffects();
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcLogMessage(string msg)
    {
        InGameConsole.Instance.Print(msg);
    }

    // ==========================================
    // LES MÉTHODES DE CIBLAGE ET UI
    // ==========================================

    private void UpdateSkillUI()
    {
        // RemoveChild empties the container at once; QueueFree alone would leave the old buttons
        // listed until the end of the frame.
        foreach (Node child in SkillContainer.GetChildren()) { SkillContainer.RemoveChild(child); child.QueueFree(); }
        if (_activeFighter.Skills == null) return; 

        foreach (var skill in _activeFighter.Skills)
        {
            Button btn = new Button();
            string cdText = skill.CurrentCooldown > 0 ? $" ({skill.CurrentCooldown})" : "";
            btn.Text = skill.SkillName + cdText;
            btn.Disabled = skill.CurrentCooldown > 0;
            btn.CustomMinimumSize = new Vector2(120, 50);
            // Each button's lambda captures its own skill from this iteration.
            btn.Pressed += () => OnSkillButtonPressed(skill);
            SkillContainer.AddChild(btn);
        }
    }

    public void SelectTarget(Fighter target)
    {
        // Enemies of the active fighter are the only valid targets; dead or same-team fighters are
        // ignored.
        if (!target.IsAlive() || target.TeamId == _activeFighter.TeamId) return;
        if (_currentTarget != null) _currentTarget.SetSelected(false);
        _currentTarget = target;
        _currentTarget.SetSelected(true);
    }

    private void SelectDefaultTarget()
    {
        // The previous highlight is cleared even when no living enemy remains.
        if (_currentTarget != null) _currentTarget.SetSelected(false);
        _currentTarget = null;
        // Defaults to the first living enemy in Participants order.
        var enemy = Participants.FirstOrDefault(f => f.IsAlive() && f.TeamId != _activeFighter.TeamId);
        if (enemy != null) SelectTarget(enemy);
    }

    private void CheckWinCondition()
    {
        if (!Multiplayer.IsServer()) return;
        var aliveTeams = Participants.Where(f => f.IsAlive()).Select(f => f.TeamId).Distinct().ToList();
        // With no one alive, team 0 is announced as the winner.
        if (aliveTeams.Count <= 1) Rpc(nameof(RpcEndBattle), aliveTeams.Count == 1 ? aliveTeams[0] : 0);
        else CalculateNextTurn();
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcEndBattle(int winningTeamId)
    {
        if (_activeFighter != null) _activeFighter.SetActiveTurn(false);
        SkillContainer.Visible = false; 
        TurnLabel.Visible = false;
        if (_currentTarget != null) _currentTarget.SetSelected(false);

        VictoryLabel.Text = $"VICTOIRE !\nL'Équipe {winningTeamId} a gagné !";
        VictoryLabel.Visible = true; 

        if (ReturnButton != null && Multiplayer.IsServer()) 
        {
            ReturnButton.Visible = true; // Seul le serveur voit le bouton
        }
    }

    private void OnReturnButtonPressed()
    {
        // Only the server can send everyone back to the lobby.
        if (!Multiplayer.IsServer()) return;
        Rpc(nameof(RpcLoadLobby));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
    private void RpcLoadLobby()
    {
        // The fighter list and console are emptied on every peer before the setup scene loads.
        Participants.Clear(); 
        InGameConsole.Instance.Clear(); 
        GetTree().ChangeSceneToFile("res://battle_setup.tscn"); 
    }
}
