using System.Drawing.Drawing2D;

namespace Quaravio.Updater;

/// <summary>
/// A panel drawn as a rounded Theme.Card card on the window's background; its Padding keeps the
/// children inside the rounded corners.
/// </summary>
internal sealed class CardPanel : Panel
{
    public CardPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Bg;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Theme.Bg);
        using var path = Theme.RoundRect(new Rectangle(0, 0, Width - 1, Height - 1), 14);
        using var brush = new SolidBrush(Theme.Card);
        e.Graphics.FillPath(brush, path);
    }
}
