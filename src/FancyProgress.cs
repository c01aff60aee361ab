using System.Drawing.Drawing2D;

namespace Quaravio.Updater;

/// <summary>
/// A slim rounded progress bar whose filled part runs from Theme.Accent to Theme.Accent2.
/// </summary>
internal sealed class FancyProgress : Control
{
    private double _value;

    public FancyProgress()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Completed share, from 0 to 1.</summary>
    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Max(0, Math.Min(1, value));
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(BackColor);
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        if (track.Width <= 0 || track.Height <= 0)
            return;
        int radius = track.Height / 2;
        using (var path = Theme.RoundRect(track, radius))
        using (var brush = new SolidBrush(Theme.CardInner))
            e.Graphics.FillPath(brush, path);

        int filled = (int)(track.Width * _value);
        if (filled <= 0)
            return;
        // The fill is never narrower than its own height, so its rounded ends stay round.
        var bar = new Rectangle(0, 0, Math.Max(filled, track.Height), track.Height);
        using var barPath = Theme.RoundRect(bar, radius);
        using var fill = new LinearGradientBrush(track, Theme.Accent, Theme.Accent2, 0f);
        e.Graphics.FillPath(fill, barPath);
    }
}
