namespace PrisaNix;

/// <summary>The app's dark look, to match the dark title bars Native.StyleWindow asks for.</summary>
static class Theme
{
    public static readonly Color Bg = Color.FromArgb(24, 26, 34);
    public static readonly Color Accent = Color.FromArgb(110, 190, 255);
    public static readonly Color Text = Color.FromArgb(236, 238, 244);
    public static readonly Color Muted = Color.FromArgb(140, 146, 162);

    /// <summary>The exe's own icon, for windows and the tray.</summary>
    public static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(typeof(Theme).Assembly.Location) ?? SystemIcons.Application;

    public static Font UiFont(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    /// <summary>A flat button: filled with the accent, or an accent outline on the background.</summary>
    public static Button MakeButton(string text, bool outline)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Font = UiFont(10, FontStyle.Bold),
            ForeColor = outline ? Accent : Bg,
            BackColor = outline ? Bg : Accent,
            Cursor = Cursors.Hand,
            Padding = new Padding(10, 2, 10, 2),
            UseVisualStyleBackColor = false,
        };
        b.FlatAppearance.BorderColor = Accent;
        b.FlatAppearance.BorderSize = outline ? 1 : 0;
        return b;
    }
}
