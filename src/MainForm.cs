/*
 * Runs a Windows Forms updater that finds a game client folder, checks its files against a JSON
 * manifest fetched over HTTP, downloads and verifies any that differ, and launches the client. At
 * construction it builds the controls and picks a client root from a saved path file, the
 * updater's folder, up to four parent folders or a fixed candidate list. When the window is first
 * shown, it starts an automatic update if that root is valid. RunUpdateAsync does the work and
 * reports through AppendLog and SetStatus, which are safe to call from any thread. The update run
 * and the Cancel button share _cts, and the Play button is enabled only at the end of a successful
 * run.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace Quaravio.Updater;

internal sealed class MainForm : Form
{
    // PELRENO_URL, when set, replaces the update server's origin, so a local server can stand in.
    private static string Origin => Environment.GetEnvironmentVariable("PELRENO_URL") ?? "https://pelreno.example";
    private static string ManifestUrl => Origin + "/downloads/client/manifest.json";
    /// <summary>
    /// Ends with a slash, because RunUpdateAsync appends the escaped relative file path straight
    /// after it.
    /// </summary>
    private static string FilesBaseUrl => Origin + "/downloads/client/files/";
    /// <summary>
    /// Unlike the manifest and file URLs, this address ignores PELRENO_URL. Only the Site button
    /// uses it.
    /// </summary>
    private const string SiteUrl = "https://pelreno.example";
    /// <summary>
    /// Shown in the log and the header label, and sent as the User-Agent product version on every
    /// request.
    /// </summary>
    private const string UpdaterVersion = "1.2.1";

    private readonly Label _eyebrow;
    private readonly Label _brand;
    private readonly Label _tagline;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly Label _versionLbl;
    private readonly Label _clientStatus;
    private readonly FancyProgress _progress;
    private readonly TextBox _log;
    private readonly AccentButton _btnPlay;
    private readonly AccentButton _btnUpdate;
    private readonly PillButton _btnBrowse;
    private readonly PillButton _btnCancel;
    private readonly PillButton _btnSite;
    private readonly Panel _badge;

    /// <summary>
    /// Belongs to the update run in progress. The Cancel button cancels it, and it stays null until
    /// the first run, so Cancel does nothing before then.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the raw value. All readers go through ClientRoot, so stray surrounding whitespace
    /// never reaches a path operation.
    /// </summary>
    private string _clientRoot = "";

    private string ClientRoot => _clientRoot.Trim();

    protected override CreateParams CreateParams
    {
        get
        {
            // The composited extended style makes Windows paint the whole window and its children
            // in one double-buffered pass, which cuts flicker when the many docked panels repaint.
            CreateParams p = base.CreateParams;
            p.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
            return p;
        }
    }

    public MainForm()
    {
        _eyebrow = new Label();
        _brand = new Label();
        _tagline = new Label();
        _status = new Label();
        _detail = new Label();
        _versionLbl = new Label();
        _clientStatus = new Label();
        _progress = new FancyProgress();
        _log = new TextBox();
        _btnPlay = new AccentButton { Text = "Играть", Enabled = false };
        _btnUpdate = new AccentButton { Text = "Обновить" };
        _btnBrowse = new PillButton { Text = "Изменить" };
        _btnCancel = new PillButton { Text = "Отмена", Visible = false };
        _btnSite = new PillButton { Text = "Сайт" };
        _badge = new Panel();

        Text = "pelreno.example · Updater";
        Width = 820;
        Height = 600;
        MinimumSize = new Size(720, 520);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Ui(9.5f);
        DoubleBuffered = true;
        // Double-buffers the form's own painting. UpdateStyles applies the changed styles to the
        // already created handle.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        UpdateStyles();

        // Takes the window icon from the updater's own executable. Any failure leaves the default
        // icon.
        try
        {
            string? exe = Application.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(exe))
                Icon = Icon.ExtractAssociatedIcon(exe) ?? Icon;
        }
        catch { /* ignore window icon failures */ }

        BuildUi();
        WireEvents();

        // ResolveClientRoot returns a path even when no client is found, so SetClientRoot decides
        // what is shown. announce is false so the startup log stays quiet.
        string root = ResolveClientRoot();
        SetClientRoot(root, announce: false);
        AppendLog($"Updater {UpdaterVersion}");

        // The short delay lets the window paint before the check starts. An invalid root skips the
        // automatic run, and auto: true suppresses message boxes.
        Shown += async (_, _) =>
        {
            await Task.Delay(200);
            if (IsClientRoot(ClientRoot))
                await RunUpdateAsync(auto: true);
        };
    }

    private void BuildUi()
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(28, 24, 28, 22), BackColor = Theme.Bg };
        Controls.Add(root);

        // ---- header --------------------------------------------------------
        var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Theme.Bg };

        _badge.Size = new Size(52, 44);
        _badge.Location = new Point(0, 10);
        _badge.BackColor = Theme.Bg;
        // Redraws the badge as an anti-aliased rounded rectangle with a gradient fill and centred
        // text, clearing to the background first so the rounded corners match the header.
        _badge.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.Clear(Theme.Bg);
            var r = new Rectangle(0, 0, _badge.Width - 1, _badge.Height - 1);
            using var path = Theme.RoundRect(r, 11);
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(r, Theme.Accent, Theme.Accent2, 135f);
            e.Graphics.FillPath(brush, path);
            using var font = Theme.Ui(12f, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, "24", font, r, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };

        void StyleLabel(Label l)
        {
            l.BackColor = Theme.Bg;
            l.AutoSize = true;
        }

        _eyebrow.Text = "LINEAGE II · PVP · HIGH FIVE ×30";
        _eyebrow.Font = Theme.Ui(8f, FontStyle.Bold);
        _eyebrow.ForeColor = Theme.Warm;
        _eyebrow.Location = new Point(64, 6);
        StyleLabel(_eyebrow);

        _brand.Text = "pelreno.example";
        _brand.Font = Theme.Ui(20f, FontStyle.Bold);
        _brand.ForeColor = Theme.Text;
        _brand.Location = new Point(64, 24);
        StyleLabel(_brand);

        _tagline.Text = "PvP craft-мультипрофа · клиент и патчи";
        _tagline.Font = Theme.Ui(9.5f);
        _tagline.ForeColor = Theme.Muted;
        _tagline.Location = new Point(64, 56);
        StyleLabel(_tagline);

        _versionLbl.Text = "v" + UpdaterVersion;
        _versionLbl.Font = Theme.Ui(8.5f);
        _versionLbl.ForeColor = Theme.Muted;
        _versionLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        StyleLabel(_versionLbl);

        header.Controls.Add(_badge);
        header.Controls.Add(_eyebrow);
        header.Controls.Add(_brand);
        header.Controls.Add(_tagline);
        header.Controls.Add(_versionLbl);
        // The version label is anchored right and AutoSize sets its width, so each header resize
        // moves it back to 4 px from the right edge.
        header.Resize += (_, _) => _versionLbl.Location = new Point(header.Width - _versionLbl.Width - 4, 10);

        // ---- status card ---------------------------------------------------
        var card = new CardPanel { Dock = DockStyle.Top, Height = 118, Padding = new Padding(18, 14, 18, 14) };
        var inner = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };

        var clientRow = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Theme.Card };

        _clientStatus.Dock = DockStyle.Fill;
        _clientStatus.Font = Theme.Ui(9.5f);
        _clientStatus.ForeColor = Theme.Muted;
        _clientStatus.BackColor = Theme.Card;
        _clientStatus.TextAlign = ContentAlignment.MiddleLeft;
        _clientStatus.Text = "Поиск клиента…";

        _btnBrowse.Width = 108;
        _btnBrowse.Height = 34;
        _btnBrowse.Dock = DockStyle.Fill;
        _btnBrowse.BackColor = Theme.Card;

        // Reserve the full right column width for the button so the Label fills
        // the rest of the row.
        var browseHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 118,
            Padding = new Padding(10, 1, 0, 1),
            BackColor = Theme.Card
        };
        browseHost.Controls.Add(_btnBrowse);

        clientRow.Controls.Add(browseHost);
        clientRow.Controls.Add(_clientStatus);

        _status.Dock = DockStyle.Top;
        _status.Height = 26;
        _status.Text = "Готов к проверке";
        _status.ForeColor = Theme.Warm;
        _status.BackColor = Theme.Card;
        _status.Font = Theme.Ui(12f, FontStyle.Bold);
        _status.TextAlign = ContentAlignment.MiddleLeft;

        _detail.Dock = DockStyle.Top;
        _detail.Height = 20;
        _detail.Text = "Автопроверка патчей с pelreno.example";
        _detail.ForeColor = Theme.Muted;
        _detail.BackColor = Theme.Card;
        _detail.Font = Theme.Ui(9f);
        _detail.TextAlign = ContentAlignment.MiddleLeft;

        var progWrap = new Panel { Dock = DockStyle.Bottom, Height = 14, BackColor = Theme.Card, Padding = new Padding(0, 4, 0, 0) };
        _progress.Dock = DockStyle.Fill;
        _progress.BackColor = Theme.Card;
        progWrap.Controls.Add(_progress);

        // The last control added docks first. So clientRow ends up topmost, followed by _status
        // and then _detail below it, and the progress bar sits on the bottom edge.
        inner.Controls.Add(progWrap);
        inner.Controls.Add(_detail);
        inner.Controls.Add(_status);
        inner.Controls.Add(clientRow);
        card.Controls.Add(inner);

        // This wrapper adds 8 px above and below the card. The card is switched to Fill here,
        // which replaces the Top docking set in its initializer.
        var statusSection = new Panel { Dock = DockStyle.Top, Height = 130, Padding = new Padding(0, 8, 0, 8), BackColor = Theme.Bg };
        card.Dock = DockStyle.Fill;
        statusSection.Controls.Add(card);

        // ---- log card ------------------------------------------------------
        var logCard = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        var logLabel = new Label
        {
            Text = "Журнал",
            Dock = DockStyle.Top,
            Height = 22,
            Font = Theme.Ui(9f, FontStyle.Bold),
            ForeColor = Theme.Muted,
            BackColor = Theme.Card
        };

        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Dock = DockStyle.Fill;
        _log.Font = new Font("Consolas", 8.75f);
        _log.BackColor = Theme.CardInner;
        _log.ForeColor = Color.FromArgb(200, 208, 224);
        _log.BorderStyle = BorderStyle.None;

        logCard.Controls.Add(_log);
        logCard.Controls.Add(logLabel);

        // ---- action bar ----------------------------------------------------
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(0, 12, 0, 0), BackColor = Theme.Bg };
        _btnPlay.Size = new Size(140, 40);
        _btnUpdate.Size = new Size(140, 40);
        _btnCancel.Size = new Size(110, 40);
        _btnSite.Size = new Size(100, 40);

        _btnPlay.Location = new Point(0, 8);
        _btnUpdate.Location = new Point(150, 8);
        _btnCancel.Location = new Point(300, 8);

        actions.Controls.Add(_btnPlay);
        actions.Controls.Add(_btnUpdate);
        actions.Controls.Add(_btnCancel);
        actions.Controls.Add(_btnSite);
        // Keeps the Site button flush with the right edge, while the other three buttons keep
        // fixed positions on the left.
        actions.Resize += (_, _) => _btnSite.Location = new Point(actions.Width - _btnSite.Width, 8);

        // ---- assemble ------------------------------------------------------
        // WinForms z-order: the LAST added control is docked first. Add in
        // reverse visual order — log card first (Fill, last to dock), then
        // status card and header (they take their edges in dock order).
        root.Controls.Add(logCard);      // Fill — claims whatever's left after edges are docked
        root.Controls.Add(actions);      // Bottom
        root.Controls.Add(statusSection); // Top — second
        root.Controls.Add(header);       // Top — first, topmost
    }

    private void WireEvents()
    {
        _btnBrowse.Click += (_, _) => BrowseFolder();
        // The async lambda returns nothing to await, so RunUpdateAsync catches its own exceptions
        // and the handler never sees them.
        _btnUpdate.Click += async (_, _) => await RunUpdateAsync(auto: false);
        _btnPlay.Click += (_, _) => LaunchGame();
        _btnCancel.Click += (_, _) => _cts?.Cancel();
        _btnSite.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = SiteUrl, UseShellExecute = true });
    }

    /// <summary>
    /// Trailing separators are trimmed because Directory.GetParent on "D:\a\b\" returns "D:\a\b"
    /// itself, which would make the parent walk in ResolveClientRoot test the same folder twice.
    /// </summary>
    private static string UpdaterDirectory()
    {
        string? dir = Path.GetDirectoryName(Application.ExecutablePath);
        if (!string.IsNullOrWhiteSpace(dir))
            return dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// The saved client path lives next to the updater executable, not in a per-user folder.
    /// </summary>
    private static string ConfigPath() =>
        Path.Combine(UpdaterDirectory(), "pelreno-updater.path");

    /// <summary>
    /// A folder counts as a client root only if it contains system\L2.exe. A blank path, or any
    /// exception while building or probing the path, counts as not a root.
    /// </summary>
    private static bool IsClientRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            return File.Exists(Path.Combine(path, "system", "L2.exe"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only paths that pass IsClientRoot are written, so the file never holds a path that failed
    /// the check when it was saved. Write errors, such as a read-only updater folder, are
    /// swallowed.
    /// </summary>
    private static void SaveClientRoot(string path)
    {
        try
        {
            if (!IsClientRoot(path))
                return;
            File.WriteAllText(ConfigPath(), path.Trim() + Environment.NewLine);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Surrounding whitespace and quotes are stripped, so a hand-edited file holding "D:\Client"
    /// still works. The path is checked again, and a stale one yields null so the search carries
    /// on.
    /// </summary>
    private static string? LoadSavedClientRoot()
    {
        try
        {
            string p = ConfigPath();
            if (!File.Exists(p))
                return null;
            string line = File.ReadAllText(p).Trim().Trim('"');
            return IsClientRoot(line) ? line : null;
        }
        catch
        {
            return null;
        }
    }

    private static string ResolveClientRoot()
    {
        string? saved = LoadSavedClientRoot();
        if (saved is not null)
            return saved;

        string updaterDir = UpdaterDirectory();
        if (IsClientRoot(updaterDir))
            return updaterDir;

        string dir = updaterDir;
        for (int i = 0; i < 4; i++)
        {
            string? parent = Directory.GetParent(dir)?.FullName;
            if (parent is null)
                break;
            if (IsClientRoot(parent))
                return parent;
            string lineageII = Path.Combine(parent, "LineageII");
            if (IsClientRoot(lineageII))
                return lineageII;
            dir = parent;
        }

        foreach (string candidate in CommonClientCandidates())
        {
            if (IsClientRoot(candidate))
                return candidate;
        }

        // Returning the updater folder even though it failed the check makes the UI show "not
        // found" and gives the folder dialog a sensible start.
        return updaterDir;
    }

    /// <summary>
    /// Yields 3 drives × 7 names = 21 fixed paths in the order D, C, E, then folders under the user
    /// profile and Documents. Each path is produced lazily, so ResolveClientRoot stops probing at
    /// the first hit.
    /// </summary>
    private static IEnumerable<string> CommonClientCandidates()
    {
        string[] drives = { "D:", "C:", "E:" };
        string[] names =
        {
            @"Game\Lineage II",
            @"Games\Lineage II",
            @"Games\pelreno",
            @"Games\pelreno\LineageII",
            "Lineage II",
            "pelreno",
            @"pelreno\LineageII",
        };
        foreach (string drive in drives)
        foreach (string name in names)
            yield return Path.Combine(drive + Path.DirectorySeparatorChar, name);

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
        {
            yield return Path.Combine(home, "Games", "Lineage II");
            yield return Path.Combine(home, "Games", "pelreno");
            yield return Path.Combine(home, "Desktop", "Lineage II");
            yield return Path.Combine(home, "Desktop", "pelreno");
        }

        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrEmpty(docs))
            yield return Path.Combine(docs, "pelreno");
    }

    /// <summary>
    /// Stores the trimmed path whether or not it is valid. A valid root is saved straight to the
    /// config file, and the browse button text switches between its two labels to match.
    /// </summary>
    private void SetClientRoot(string? path, bool announce)
    {
        _clientRoot = path?.Trim() ?? "";
        if (IsClientRoot(_clientRoot))
        {
            _clientStatus.Text = "Клиент найден";
            _clientStatus.ForeColor = Theme.Success;
            _btnBrowse.Text = "Изменить";
            SaveClientRoot(_clientRoot);
            if (announce)
                AppendLog("Клиент найден.");
        }
        else
        {
            _clientStatus.Text = "Клиент не найден — нажмите «Выбрать»";
            _clientStatus.ForeColor = Theme.Danger;
            _btnBrowse.Text = "Выбрать";
            if (announce)
                AppendLog("Клиент не найден — укажите папку с system\\L2.exe.");
        }
    }

    /// <summary>
    /// Lets the user pick the client folder. If the chosen folder fails the check but its fixed
    /// subfolder passes, the subfolder is used instead. An invalid choice is still stored, so the
    /// UI shows "not found" and RunUpdateAsync refuses to run.
    /// </summary>
    private void BrowseFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Выберите корень клиента (папка, где лежит system\\)",
        };
        // Starts the dialog at the current root if that folder exists, and otherwise at the
        // updater's folder.
        dlg.SelectedPath = Directory.Exists(ClientRoot) ? ClientRoot : UpdaterDirectory();
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        string path = dlg.SelectedPath;
        if (!IsClientRoot(path))
        {
            string lineageII = Path.Combine(path, "LineageII");
            if (IsClientRoot(lineageII))
                path = lineageII;
        }

        SetClientRoot(path, announce: true);
    }

    /// <summary>
    /// When called from a non-UI thread, this re-posts itself with BeginInvoke and returns at once.
    /// Otherwise it appends a line stamped with the local time.
    /// </summary>
    private void AppendLog(string msg)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendLog(msg)));
            return;
        }
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
    }

    /// <summary>
    /// Same marshalling as AppendLog. A null detail keeps the previous detail text, and a null
    /// color falls back to the warm accent.
    /// </summary>
    private void SetStatus(string title, string? detail = null, Color? color = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetStatus(title, detail, color)));
            return;
        }
        _status.Text = title;
        _status.ForeColor = color ?? Theme.Warm;
        if (detail is not null)
            _detail.Text = detail;
    }

    /// <summary>
    /// Toggles only the update, browse and cancel controls. RunUpdateAsync sets the Play button on
    /// its own.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnUpdate.Enabled = !busy;
        _btnBrowse.Enabled = !busy;
        _btnCancel.Visible = busy;
        if (!busy)
            _btnCancel.Enabled = true;
    }

    /// <summary>
    /// Checks the root, then fetches the manifest and compares every listed file. It downloads the
    /// ones that differ to .part files, verifies each one's SHA-256 hash, moves it into place, and
    /// finally writes the version file. Direct assignments to _progress are made on the UI thread,
    /// because these awaits have no ConfigureAwait(false) and resume on the form's synchronization
    /// context.
    /// </summary>
    private async Task RunUpdateAsync(bool auto)
    {
        if (string.IsNullOrWhiteSpace(ClientRoot) || !IsClientRoot(ClientRoot))
        {
            // Only a manual run warns about a missing client. The automatic run on startup returns
            // silently.
            if (!auto)
                MessageBox.Show(this, "Укажите папку клиента (где лежит system\\L2.exe).", "Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Directory.CreateDirectory(ClientRoot);
        SetBusy(true);
        _btnPlay.Enabled = false;
        // Any earlier token source is cancelled before it is replaced, so a run still holding it
        // stops at its next token check.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var timer = Stopwatch.StartNew();

        try
        {
            // Each run gets its own HttpClient, which is disposed when the try block exits on any
            // path.
            using var http = CreateHttp();

            SetStatus("Загрузка манифеста…", "Связь с pelreno.example");
            _progress.Value = 0;
            AppendLog(auto ? "Автопроверка обновлений…" : "Проверка обновлений…");

            string manifestJson = await http.GetStringAsync(ManifestUrl, token);
            // An empty JSON literal such as null deserializes to null and becomes an exception. It
            // is reported through the general catch below, like a network failure.
            ManifestDto manifest = JsonSerializer.Deserialize<ManifestDto>(manifestJson)
                                   ?? throw new InvalidOperationException("Пустой манифест");

            // An empty file list is treated as an error, not as "up to date".
            if (manifest.Files.Count == 0)
                throw new InvalidOperationException("В манифесте нет файлов");

            AppendLog($"Версия патча: {manifest.Version} · файлов: {manifest.Files.Count}");
            SetStatus($"Проверка · {manifest.Version}", $"Сверка файлов · {manifest.Files.Count}");

            var toDownload = new List<ManifestFileDto>();
            long totalBytes = 0;

            // A file is queued unless it exists, has the manifest size and has a matching hash.
            // Comparing the size first avoids hashing files whose length already differs. The hash
            // comparison ignores case because Sha256FileAsync returns lowercase hex.
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                ManifestFileDto f = manifest.Files[i];
                // Throws for any manifest path that resolves outside the client root, which aborts
                // the whole run before anything is downloaded.
                string fullPath = ResolveClientFile(ClientRoot, f.Path);

                bool needs = true;
                if (File.Exists(fullPath))
                {
                    if (new FileInfo(fullPath).Length == f.Size)
                    {
                        string hash = await Sha256FileAsync(fullPath, token);
                        needs = !hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                }

                if (needs)
                {
                    toDownload.Add(f);
                    totalBytes += f.Size;
                }

                // Progress during checking counts files, not bytes. For example, the 3rd of 120
                // files sets 0.025.
                _progress.Value = (i + 1.0) / manifest.Files.Count;
                // The detail text is refreshed only when i is 0, 40, 80 and so on, to limit
                // repaints on large manifests.
                if (i % 40 == 0)
                    SetStatus($"Проверка · {manifest.Version}", $"{i + 1} / {manifest.Files.Count}");
            }

            // The up-to-date branch returns without rewriting the version file. That file is
            // written only after downloads.
            if (toDownload.Count == 0)
            {
                _progress.Value = 1;
                SaveClientRoot(ClientRoot);
                AppendLog("Клиент актуален.");
                SetStatus($"Актуально · {manifest.Version}", "Можно играть", Theme.Success);
                _btnPlay.Enabled = true;
                return;
            }

            AppendLog($"Нужно обновить: {toDownload.Count} файл(ов), ~{FormatSize(totalBytes)}");

            long doneBytes = 0;
            var dlStart = Stopwatch.StartNew();

            for (int i = 0; i < toDownload.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                ManifestFileDto f = toDownload[i];
                // Backslashes become slashes and a leading slash is dropped. Each segment is
                // escaped separately so the separators survive, for example "system\My File.dat"
                // becomes "system/My%20File.dat".
                string rel = f.Path.Replace('\\', '/').TrimStart('/');
                string encoded = string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
                string url = FilesBaseUrl + encoded;
                string dest = ResolveClientFile(ClientRoot, f.Path);
                string? dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                AppendLog($"↓ {f.Path} ({FormatSize(f.Size)})");

                // Downloading to a .part file leaves the existing file untouched until the new one
                // passes the hash check. A .part file left by a cancelled or failed run is
                // overwritten on the next attempt.
                string tmp = dest + ".part";
                await DownloadFileAsync(http, url, tmp, token, read =>
                {
                    // Example: totalBytes 200 MB, doneBytes 50 MB, read 10 MB, 6 s elapsed. That
                    // gives current 60 MB, progress 0.3, speed 10 MB/s and an ETA of 14 s. Elapsed
                    // time is floored at 1 ms to avoid dividing by zero, and a speed of 1 B/s or
                    // less shows a zero ETA.
                    long current = doneBytes + read;
                    _progress.Value = totalBytes <= 0 ? 0 : current / (double)totalBytes;
                    double elapsed = Math.Max(0.001, dlStart.Elapsed.TotalSeconds);
                    double speed = current / elapsed;
                    long remain = Math.Max(0, totalBytes - current);
                    TimeSpan eta = speed > 1 ? TimeSpan.FromSeconds(remain / speed) : TimeSpan.Zero;
                    SetStatus(
                        $"Загрузка {i + 1}/{toDownload.Count}",
                        $"{Path.GetFileName(f.Path)} · {FormatSize(current)} / {FormatSize(totalBytes)} · {FormatSize((long)speed)}/s · ETA {FormatEta(eta)}");
                });

                string gotHash = await Sha256FileAsync(tmp, token);
                // On a mismatch the partial file is deleted and the run aborts. Files already
                // moved into place earlier in this run stay updated.
                if (!gotHash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    throw new InvalidOperationException($"Хэш не совпал: {f.Path}");
                }

                // File.Move without overwrite throws if the destination exists, so the old file is
                // deleted first.
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(tmp, dest);
                // Advances by the manifest size, not the bytes actually read, so the next file's
                // progress starts from the expected total.
                doneBytes += f.Size;
            }

            _progress.Value = 1;
            // The version file is written only after every queued file has been verified and
            // moved.
            File.WriteAllText(Path.Combine(ClientRoot, "pelreno.version"), manifest.Version + Environment.NewLine);
            SaveClientRoot(ClientRoot);
            AppendLog($"Готово за {timer.Elapsed:mm\\:ss}. Версия {manifest.Version}");
            SetStatus($"Обновлено · {manifest.Version}", "Можно играть", Theme.Success);
            _btnPlay.Enabled = true;
        }
        catch (OperationCanceledException)
        {
            AppendLog("Отменено.");
            SetStatus("Отменено", "Обновление прервано", Theme.Muted);
        }
        catch (Exception ex)
        {
            AppendLog($"Ошибка: {ex.Message}");
            SetStatus("Ошибка", ex.Message, Theme.Danger);
            if (!auto)
                MessageBox.Show(this, ex.Message, "Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every exit path, so the buttons come back even after an error. The Play
            // button keeps whatever state the run left it in.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Starts system\L2.exe through the shell, with system as the working directory.
    /// </summary>
    private void LaunchGame()
    {
        string l2 = Path.Combine(ClientRoot, "system", "L2.exe");
        if (!File.Exists(l2))
        {
            MessageBox.Show(this, "Не найден L2.exe.\nСначала обновите клиент.", "Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = l2,
            WorkingDirectory = Path.GetDirectoryName(l2)!,
            UseShellExecute = true
        });
        AppendLog("Запуск игры…");
    }

    /// <summary>
    /// Turns a manifest path into an absolute path and rejects any that escapes the root. With root
    /// C:\Game, "../x" resolves to C:\x and fails the prefix check against "C:\Game\". A rooted
    /// entry also fails, because Path.Combine then returns that rooted path unchanged.
    /// </summary>
    private static string ResolveClientFile(string root, string relative)
    {
        string baseFull = Path.GetFullPath(root);
        string full = Path.GetFullPath(Path.Combine(baseFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as C:\Game2\f from matching the root C:\Game
        // by prefix.
        string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Недопустимый путь в манифесте: {relative}");
        return full;
    }

    private static HttpClient CreateHttp() =>
        new()
        {
            Timeout = TimeSpan.FromHours(6),
            DefaultRequestHeaders =
            {
                UserAgent = { new ProductInfoHeaderValue("QuaravioUpdater", UpdaterVersion) }
            }
        };

    /// <summary>
    /// ResponseHeadersRead streams the body, so large files are never buffered in memory. A
    /// non-success status throws before the destination file is created. onProgress receives the
    /// total bytes written so far after each 128 KiB buffer write.
    /// </summary>
    private static async Task DownloadFileAsync(HttpClient http, string url, string dest, CancellationToken token, Action<long> onProgress)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        resp.EnsureSuccessStatusCode();
        using Stream input = await resp.Content.ReadAsStreamAsync(token);
        using var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 131072, useAsync: true);
        var buffer = new byte[131072];
        long readTotal = 0;
        int n;
        while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), token);
            readTotal += n;
            onProgress(readTotal);
        }
    }

    /// <summary>
    /// Hashes the file as a stream and returns lowercase hex, the format the manifest comparison
    /// expects.
    /// </summary>
    private static async Task<string> Sha256FileAsync(string path, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Uses decimal units. For example, 1,536,000 bytes gives "1.54 MB", because 1.536 rounds to
    /// two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_000_000_000)
            return $"{bytes / 1_000_000_000.0:0.##} GB";
        if (bytes >= 1_000_000)
            return $"{bytes / 1_000_000.0:0.##} MB";
        if (bytes >= 1_000)
            return $"{bytes / 1_000.0:0.##} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// One hour or more shows whole hours plus two-digit minutes, so 3725 s gives 1 hour and 02
    /// minutes. One minute or more shows minutes and two-digit seconds, and anything shorter shows
    /// whole seconds, never negative.
    /// </summary>
    private static string FormatEta(TimeSpan t)
    {
        if (t.TotalHours >= 1)
            return $"{(int)t.TotalHours}ч {t.Minutes:D2}м";
        if (t.TotalMinutes >= 1)
            return $"{t.Minutes}м {t.Seconds:D2}с";
        return $"{Math.Max(0, (int)t.TotalSeconds)}с";
    }
}
