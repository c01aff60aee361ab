using System.Drawing.Drawing2D;

namespace Quaravio.Updater;

/// <summary>
/// The primary action button: a rounded Accent-to-Accent2 gradient with white text, dimmed while
/// disabled.
/// </summary>
internal sealed class AccentButton : Button
{
    public AccentButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Theme.Ui(10.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Bg);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        int alpha = Enabled ? 255 : 90;
        using var path = Theme.RoundRect(r, 10);
        using var brush = new LinearGradientBrush(r, Color.FromArgb(alpha, Theme.Accent), Color.FromArgb(alpha, Theme.Accent2), 0f);
        e.Graphics.FillPath(brush, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, r, Enabled ? Color.White : Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
