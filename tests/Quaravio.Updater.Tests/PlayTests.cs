namespace Quaravio.Updater.Tests;

public sealed class PlayTests
{
    [Fact]
    public void Job6_PlayStartsTheGameInItsSystemFolder()
    {
        string client = Ui.TempDir();
        string system = Path.Combine(client, "system");
        Directory.CreateDirectory(system);
        // The game client's stand-in, stubs/L2, notes where it was started in L2.log.
        File.Copy(Path.Combine(Ui.BuildDir, "L2.exe"), Path.Combine(system, "L2.exe"));
        string l2Log = Path.Combine(system, "L2.log");

        Ui.Run(async form =>
        {
            form.Call("SetClientRoot", client, false);
            // Играть is enabled by a finished update.
            form.Get<AccentButton>("_btnPlay").Enabled = true;
            form.Press("_btnPlay");
            Assert.Contains("Запуск игры…", form.Log());
            for (int i = 0; i < 200 && !File.Exists(l2Log); i++)
                await Task.Delay(100);
            Assert.Equal(system, File.ReadAllText(l2Log).Split('\t')[1]);
        });
    }
}
