using Godot;

// Texte flottant au-dessus d'un combattant : dégâts, ou nom de l'effet quand le montant est 0
public partial class DamageText : Label3D
{
    public void Setup(int amount, string hitType)
    {
        Text = amount > 0 ? amount.ToString() : hitType;

        if (hitType == "Crit") Modulate = new Color(1, 0.5f, 0);
        else if (hitType == "Glancing") Modulate = new Color(0.6f, 0.6f, 0.6f);
        else if (hitType == "Poison") Modulate = new Color(0.6f, 0, 0.8f);
        else if (amount == 0) Modulate = new Color(0.2f, 0.6f, 1.0f);
        else Modulate = new Color(1, 1, 1);

        // Monte pendant une seconde puis disparaît
        var tween = CreateTween();
        tween.TweenProperty(this, "position", Position + new Vector3(0, 1.0f, 0), 1.0);
        GetTree().CreateTimer(1.0).Timeout += QueueFree;
    }
}
