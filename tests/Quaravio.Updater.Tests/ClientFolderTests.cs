using System.Diagnostics;

namespace Quaravio.Updater.Tests;

public sealed class ClientFolderTests
{
    [Fact]
    public void Job2_ClientFolderIsFoundAtStartAndSaved()
    {
        // The updater looks beside its own exe, so the built exe runs from a folder tree of its
        // own, as users run it.
        string tree = Ui.TempDir();
        string parentClient = Ui.MakeClient(Path.Combine(tree, "a", "LineageII"));
        string savedClient = Ui.MakeClient(Path.Combine(tree, "x"));
        string updater = Path.Combine(tree, "a", "b", "c", "updater");
        string config = Path.Combine(updater, "pelreno-updater.path");
        Directory.CreateDirectory(updater);
        string built = Ui.BuildDir;
        foreach (string file in Directory.GetFiles(built, "*.dll").Concat(Directory.GetFiles(built, "Quaravio.Updater.exe*")))
            File.Copy(file, Path.Combine(updater, Path.GetFileName(file)));

        // Nothing saved: the walk up finds the LineageII folder of the third parent and saves it.
        RunUpdater(updater, () => File.Exists(config));
        Assert.Equal(parentClient, File.ReadAllText(config).Trim());

        // A saved path, quoted by hand, wins over the walk and is saved back without quotes.
        File.WriteAllText(config, $"\"{savedClient}\"");
        RunUpdater(updater, () => !File.ReadAllText(config).StartsWith("\""));
        Assert.Equal(savedClient, File.ReadAllText(config).Trim());
    }

    private static void RunUpdater(string dir, Func<bool> done)
    {
        using var updater = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Quaravio.Updater.exe")}\"") { UseShellExecute = false })!;
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30) && !updater.HasExited)
            Thread.Sleep(100);
        if (!updater.HasExited)
            updater.Kill();
    }

    [Fact]
    public void Job3_ChosenFolderBecomesTheClient()
    {
        string chosen = Ui.TempDir();
        string client = Ui.MakeClient(Path.Combine(chosen, "LineageII"));
        string empty = Ui.TempDir();
        Ui.Run(form =>
        {
            // The dialog opens on the current folder, so setting it stands for the user's pick.
            form.Call("SetClientRoot", empty, false);
            Ui.AcceptNextDialog(form);
            form.Press("_btnBrowse");
            Assert.Equal("Клиент не найден — нажмите «Выбрать»", form.Get<Label>("_clientStatus").Text);
            Assert.False(File.Exists(Ui.HostConfigPath));

            // A folder that only holds a client in LineageII is replaced by that subfolder.
            form.Call("SetClientRoot", chosen, false);
            Ui.AcceptNextDialog(form);
            form.Press("_btnBrowse");
            Assert.Equal(client, form.Get<string>("_clientRoot"));
            Assert.Equal("Клиент найден", form.Get<Label>("_clientStatus").Text);
            Assert.Contains("Клиент найден.", form.Log());
            Assert.Equal(client, File.ReadAllText(Ui.HostConfigPath).Trim());
        });
    }
}
