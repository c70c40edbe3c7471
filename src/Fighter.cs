using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class Fighter : Node3D
{
    [Export] public FighterData Data { get; set; }
    [Export] public ProgressBar HealthBar { get; set; }
    [Export] public ProgressBar ActionBar { get; set; }
    [Export] public Node3D SelectionIndicator { get; set; }
    [Export] public Node3D ActiveIndicator { get; set; }
    [Export] public PackedScene DamageTextScene { get; set; }
    [Export] public HBoxContainer EffectIcons { get; set; }

    public int TeamId { get; set; }
    public Godot.Collections.Array<SkillData> Skills { get; set; }
    public List<StatusEffect> ActiveEffects = new List<StatusEffect>();
    public int CurrentShield = 0;

    public int GetEffectiveAttack()
    {
        // Any number of ATKBoost entries gives one flat 20% rise, rounded, so 15 attack becomes 18
        // whether one boost or several are active.
        if (ActiveEffects.Any(e => e.Type == EffectType.ATKBoost)) return Mathf.RoundToInt(Data.AttackPower * 1.2f);
        return Data.AttackPower;
    }

    public int GetEffectiveDefense()
    {
        if (ActiveEffects.Any(e => e.Type == EffectType.DefBoost)) return Mathf.RoundToInt(Data.Defense * 1.2f);
        return Data.Defense;
    }

    /// <summary>
    /// For a Shield, value is the absorb amount; for other types it is stored on the effect and not
    /// read anywhere in this class.
    /// </summary>
    public void ApplyEffect(EffectType type, int duration, int value = 0)
    {
        // A new shield replaces the remaining shield points rather than adding to them.
        if (type == EffectType.Shield) CurrentShield = value;
        
        if (type == EffectType.Poison)
        {
            // Stacks
            ActiveEffects.Add(new StatusEffect(type, duration, value));
        }
        else
        {
            // Non-poison effects never stack: reapplying keeps the longer duration, so an existing
            // 4 refreshed with 1 stays 4, and 2 refreshed with 3 becomes 3.
            var existing = ActiveEffects.FirstOrDefault(e => e.Type == type);
            if (existing != null)
            {
                existing.Duration = Mathf.Max(existing.Duration, duration);
                if (type == EffectType.Shield) existing.Value = value;
            }
            else
            {
                ActiveEffects.Add(new StatusEffect(type, duration, value));
            }
        }

        UpdateEffectIcons();
        if (DamageTextScene != null)
        {
            var textNode = DamageTextScene.Instantiate<DamageText>();
            GetParent().AddChild(textNode);
            textNode.GlobalPosition = GlobalPosition + new Vector3(0, 1.0f, 0);
            // Shows a popup with the effect's name above the fighter; the amount passed is 0.
            textNode.Setup(0, type.ToString()); // 0 amount just for icon text
        }
    }

    public void ProcessEndTurnEffects()
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = ActiveEffects.Count - 1; i >= 0; i--)
        {
            ActiveEffects[i].Duration--;
            
            if (ActiveEffects[i].Duration <= 0)
            {
                // When the shield effect expires, any unspent shield points are dropped too.
                if (ActiveEffects[i].Type == EffectType.Shield) CurrentShield = 0;
                ActiveEffects.RemoveAt(i);
            }
        }
        
        UpdateEffectIcons();
    }

    public void UpdateEffectIcons()
    {
        if (EffectIcons == null) return;

        // QueueFree frees the old icons at the end of the frame, so they briefly coexist with the
        // icons added below.
        foreach (var child in EffectIcons.GetChildren()) child.QueueFree();

        foreach (var effect in ActiveEffects)
        {
            var rect = new ColorRect();
            rect.CustomMinimumSize = new Vector2(20, 20);

            // Primitive colors for effects
            if (effect.Type == EffectType.Poison) rect.Color = new Color(0.6f, 0, 0.8f);
            else if (effect.Type == EffectType.Stun) rect.Color = new Color(0.8f, 0.8f, 0);
            else rect.Color = new Color(0.2f, 0.6f, 1.0f);

            var label = new Label();
            // Label is the first letter of the type plus the turns left, so Poison with 3 turns
            // shows "P3".
            label.Text = $"{effect.Type.ToString().Substring(0,1)}{effect.Duration}";
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            label.AddThemeFontSizeOverride("font_size", 12);
            rect.AddChild(label);

            EffectIcons.AddChild(rect);
        }
    }

    private float _actionGauge = 0.0f;
    public float ActionGauge
    {
        get => _actionGauge;
        // Every write refreshes the action bar, so callers need not update it themselves.
        set { _actionGauge = value; UpdateActionBar(); }
    }

    public override void _Ready()
    {
        // A node named like "Fighter_2" takes entry 2 of the spawn list; any other name, or an
        // index past the list's end, keeps the Data set in the inspector.
        string[] nameParts = Name.ToString().Split('_');
        if (nameParts.Length == 2 && int.TryParse(nameParts[1], out int index))
        {
            if (index < GameManager.Instance.FightersToSpawn.Count)
            {
                var spawnInfo = GameManager.Instance.FightersToSpawn[index];
                Data = spawnInfo.Data;
                TeamId = spawnInfo.TeamId;
                Skills = spawnInfo.Skills;
            }
        }

        if (Data != null)
        {
            // Deep copy so damage to this fighter does not change the shared FighterData resource
            // or other fighters that use it.
            Data = (FighterData)Data.Duplicate(true);
            Data.ResetHealth();
            UpdateHealthBar();
        }

        // The scene must contain a child named "Area3D" for click targeting to work.
        var area = GetNode<Area3D>("Area3D");
        area.InputEvent += OnAreaInputEvent;
        
        UpdateActionBar();
    }

    private void OnAreaInputEvent(Node camera, InputEvent @event, Vector3 position, Vector3 normal, long shapeIdx)
    {
        // Only the press of the left button selects; releases and other buttons are ignored.
        if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            BattleManager.Instance.SelectTarget(this);
        }
    }

    public void SetActiveTurn(bool isActive)
    {
        if (ActiveIndicator != null)
        {
            ActiveIndicator.Visible = isActive;
        }
    }

    public void SetSelected(bool isSelected)
    {
        if (SelectionIndicator != null)
        {
            SelectionIndicator.Visible = isSelected;
        }
    }

    public void TakeDamage(int amount, string hitType = "Normal")
    {
        // Poison skips the shield. With a shield of 10, a hit of 4 leaves a shield of 6 and deals
        // no HP damage, while a hit of 15 deals 5 and empties the shield.
        if (hitType != "Poison" && CurrentShield > 0)
        {
            if (amount <= CurrentShield)
            {
                CurrentShield -= amount;
                amount = 0;
                hitType = "Bouclier";
            }
            else
            {
                amount -= CurrentShield;
                CurrentShield = 0;
            }
        }

        if (amount > 0)
        {
            // HP is clamped at 0 so the health bar and the death check below see exactly 0.
            Data.CurrentHp -= amount;
            if (Data.CurrentHp < 0) Data.CurrentHp = 0;
        }

        UpdateHealthBar();

        // A popup appears for real damage or for a hit the shield fully absorbed, but not for a
        // zero-damage hit with no shield.
        if (DamageTextScene != null && (amount > 0 || hitType == "Bouclier"))
        {
            var textNode = DamageTextScene.Instantiate<DamageText>();
            GetParent().AddChild(textNode);
            textNode.GlobalPosition = GlobalPosition + new Vector3(0, 1.0f, 0);
            textNode.Setup(amount, hitType);
        }

        // A defeated fighter is only hidden and deselected, not removed, so IsAlive is what tells
        // whether it still counts.
        if (Data.CurrentHp == 0)
        {
            SetSelected(false);
            Visible = false;
        }
    }

    private void UpdateHealthBar()
    {
        if (HealthBar != null)
        {
            HealthBar.MaxValue = Data.MaxHp;
            HealthBar.Value = Data.CurrentHp;
        }
    }

    private void UpdateActionBar()
    {
        if (ActionBar != null)
        {
            // The gauge may exceed the bar's maximum, so the displayed value is clamped to it.
            ActionBar.Value = Mathf.Min(_actionGauge, ActionBar.MaxValue);
        }
    }

    public bool IsAlive()
    {
        // A fighter with no Data counts as dead.
        return Data != null && Data.CurrentHp > 0;
    }

}
