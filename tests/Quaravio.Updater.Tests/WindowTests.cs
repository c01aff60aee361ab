namespace Quaravio.Updater.Tests;

public sealed class WindowTests
{
    [Fact]
    public void Job1_WindowOpensWithHeaderStatusLogAndActions()
    {
        Ui.Run(form =>
        {
            Assert.True(form.Visible);
            Assert.Equal(Theme.Bg, form.BackColor);
            Assert.Equal("pelreno.example", form.Get<Label>("_brand").Text);
            Assert.Equal("v1.2.1", form.Get<Label>("_versionLbl").Text);
            Assert.Equal("Готов к проверке", form.Get<Label>("_status").Text);
            Assert.IsType<FancyProgress>(form.Get<Control>("_progress"));
            Assert.Contains("Updater 1.2.1", form.Log());

            var play = form.Get<AccentButton>("_btnPlay");
            Assert.True(play.Visible);
            Assert.False(play.Enabled);
            Assert.True(form.Get<AccentButton>("_btnUpdate").Enabled);
            Assert.False(form.Get<PillButton>("_btnCancel").Visible);
            Assert.True(form.Get<PillButton>("_btnSite").Visible);
            Assert.Contains(form.Get<PillButton>("_btnBrowse").Text, new[] { "Выбрать", "Изменить" });

            // The custom controls paint themselves in Theme's colours: the card is rounded on the
            // window's background, the primary button is filled, the pill is an outline.
            var card = (CardPanel)form.Get<Control>("_status").Parent!.Parent!;
            Assert.Equal(Theme.Bg.ToArgb(), Pixel(card, 0, 0));
            Assert.Equal(Theme.Card.ToArgb(), Pixel(card, card.Width / 2, card.Height / 2));
            var update = form.Get<AccentButton>("_btnUpdate");
            Assert.NotEqual(Theme.Bg.ToArgb(), Pixel(update, 8, update.Height / 2));
            var site = form.Get<PillButton>("_btnSite");
            Assert.Equal(site.BackColor.ToArgb(), Pixel(site, 1, 1));
            Assert.NotEqual(site.BackColor.ToArgb(), Pixel(site, site.Width / 2, 0));
        });
    }

    private static int Pixel(Control control, int x, int y)
    {
        using var shot = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(shot, new Rectangle(Point.Empty, control.Size));
        return shot.GetPixel(x, y).ToArgb();
    }
}
