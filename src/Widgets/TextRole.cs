/*
 * Names the theme brushes that text is drawn in by what the text is for. Each name is the brush's
 * resource key itself, so a role goes wherever Ui takes a brush key, and nameof(TextRole.Faint)
 * gives the same key.
 */
namespace NestDock.Widgets;

/// <summary>Brush resource keys for text, named by role.</summary>
public static class TextRole
{
    /// <summary>Main text.</summary>
    public const string Text = "Text";
    /// <summary>Secondary text: captions and labels.</summary>
    public const string SubText = "SubText";
    /// <summary>Least prominent text: hints and what is switched off.</summary>
    public const string Faint = "Faint";
    /// <summary>The theme's accent.</summary>
    public const string Accent = "Accent";
    /// <summary>A good state, such as a goal reached.</summary>
    public const string Good = "Good";
}
