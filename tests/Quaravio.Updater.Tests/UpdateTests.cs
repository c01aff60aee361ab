using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Quaravio.Updater.Tests;

public sealed class UpdateTests
{
    [Fact]
    public void Job4_UpdateDownloadsWhatDiffersThenReportsCurrent()
    {
        string patch = Ui.TempDir();
        Ui.Write(patch, "system/New File.dat", "missing in the client");
        Ui.Write(patch, "system/Option.ini", "AAAA");
        Ui.Write(patch, "readme.txt", "already current");
        string client = Ui.MakeClient(Ui.TempDir());
        Ui.Write(client, "system/Option.ini", "BBBB");
        Ui.Write(client, "readme.txt", "already current");
        using var server = new StubServer(patch, "7.1");

        Ui.Run(async form =>
        {
            form.Call("SetClientRoot", client, false);
            await Update(form);
            Assert.Equal("Обновлено · 7.1", form.Get<Label>("_status").Text);
            Assert.Equal(new[] { "/downloads/client/files/system/New%20File.dat", "/downloads/client/files/system/Option.ini" }, server.Downloads);
            Assert.Equal("AAAA", File.ReadAllText(Path.Combine(client, "system", "Option.ini")));
            Assert.Equal("missing in the client", File.ReadAllText(Path.Combine(client, "system", "New File.dat")));
            Assert.Equal("7.1", File.ReadAllText(Path.Combine(client, "pelreno.version")).Trim());
            Assert.Empty(Directory.GetFiles(client, "*.part", SearchOption.AllDirectories));
            Assert.True(form.Get<AccentButton>("_btnPlay").Enabled);

            await Update(form);
            Assert.Equal("Актуально · 7.1", form.Get<Label>("_status").Text);
            Assert.Equal(2, server.Downloads.Length);
        });
    }

    [Fact]
    public void Job4_FileChangedAfterPublishingFailsItsHashAndKeepsTheOldFile()
    {
        string patch = Ui.TempDir();
        Ui.Write(patch, "system/Option.ini", "AAAA");
        string client = Ui.MakeClient(Ui.TempDir());
        string old = Ui.Write(client, "system/Option.ini", "BBBB");
        using var server = new StubServer(patch, "7.2");
        Ui.Write(patch, "system/Option.ini", "CCCC");

        Ui.Run(async form =>
        {
            form.Call("SetClientRoot", client, false);
            // A manual run reports its error in a dialog as well.
            Ui.AcceptNextDialog(form);
            await Update(form);
            Assert.Equal("Ошибка", form.Get<Label>("_status").Text);
            Assert.Contains("Хэш не совпал: system/Option.ini", form.Log());
            Assert.Equal("BBBB", File.ReadAllText(old));
            Assert.Empty(Directory.GetFiles(client, "*.part", SearchOption.AllDirectories));
            Assert.False(form.Get<AccentButton>("_btnPlay").Enabled);
        });
    }

    [Fact]
    public void Job4_ManifestPathsOutsideTheClientAreRefused()
    {
        string root = Path.Combine(Ui.TempDir(), "Game");
        var resolve = typeof(MainForm).GetMethod("ResolveClientFile", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(Path.Combine(root, "system", "x"), resolve.Invoke(null, new object[] { root, "system/x" }));
        foreach (string outside in new[] { "../x", Path.Combine(Path.GetTempPath(), "x"), "../Game2/x" })
        {
            var refused = Assert.Throws<TargetInvocationException>(() => resolve.Invoke(null, new object[] { root, outside }));
            Assert.StartsWith("Недопустимый путь в манифесте", Assert.IsType<InvalidOperationException>(refused.InnerException).Message);
        }
    }

    [Fact]
    public void Job5_CancelWhileTheManifestIsPending()
    {
        // A server that takes the connection and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Environment.SetEnvironmentVariable("PELRENO_URL", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        string client = Ui.MakeClient(Ui.TempDir());
        try
        {
            Ui.Run(async form =>
            {
                form.Call("SetClientRoot", client, false);
                form.Press("_btnUpdate");
                await Task.Delay(500);
                Assert.Equal("Загрузка манифеста…", form.Get<Label>("_status").Text);
                form.Press("_btnCancel");
                await WhileBusy(form);
                Assert.Equal("Отменено", form.Get<Label>("_status").Text);
                Assert.True(form.Get<AccentButton>("_btnUpdate").Enabled);
                Assert.False(form.Get<PillButton>("_btnCancel").Visible);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PELRENO_URL", null);
            silent.Stop();
        }
    }

    private static async Task Update(MainForm form)
    {
        form.Press("_btnUpdate");
        await WhileBusy(form);
    }

    private static async Task WhileBusy(MainForm form)
    {
        while (form.Get<PillButton>("_btnCancel").Visible)
            await Task.Delay(50);
    }
}
