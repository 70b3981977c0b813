using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed partial class Launcher : Form {
    // Desenha a moldura da TV: uma peça de cada lado da imagem de exemplo
    // (a variante do GT2 com o sufixo "-gt2"); sem estilo conhecido, a arte do GT.
    void PaintTvBezel(Graphics g, Rectangle r, int game, string key) {
        // Save captures the transform and clip, so the Restore at the end returns the caller's
        // Graphics unchanged even though this method clips, moves and scales it.
        GraphicsState state = g.Save();
        g.SetClip(r);
        g.TranslateTransform(r.X, r.Y);
        // From here on everything is drawn on a fixed 1920×1080 canvas. For a 960×540 target both
        // factors are 0.5, so each 240-pixel side piece comes out 120 pixels wide.
        g.ScaleTransform(r.Width / 1920f, r.Height / 1080f);
        g.FillRectangle(Brushes.Black, 0, 0, 1920, 1080);
        if (!string.IsNullOrEmpty(key)) {
            bool gt2 = key.EndsWith("-gt2");
            // A "-gt2" suffix is stripped before the lookup, so "name-gt2" finds the same style as
            // "name" and only changes the mirror argument from 1 to 2.
            int style = Array.IndexOf(BezelStyles, gt2 ? key.Substring(0, key.Length - 4) : key);
            if (style >= 0) {
                int mirror = gt2 ? 2 : 1;
                PaintBezel(g, new Rectangle(0, 0, 240, 1080), true, BezelStyles[style], mirror);
                PaintBezel(g, new Rectangle(1680, 0, 240, 1080), false, BezelStyles[style], mirror);
            } else if (game == 1 && bezelArtwork != null) {
                // An unknown key draws the full-frame artwork only for game 1. For other games, or
                // when there is no artwork, the black fill stays around the sample.
                g.DrawImage(bezelArtwork, 0, 0, 1920, 1080);
            }
        }
        // The sample always fills the middle 1440×1080 band, a 4:3 area between the two side
        // pieces. It is drawn last, so it sits over any full-frame artwork.
        PaintSampleGame(g, new Rectangle(240, 0, 1440, 1080));
        g.Restore(state);
    }

    /// <summary>
    /// Builds four display strings: thread count, GPU name, resolution with refresh rate, and
    /// display scale. The array is cached and rebuilt only when the form is on a screen with a
    /// different device name.
    /// </summary>
    string[] TvMachine() {
        Screen screen = Screen.FromControl(this);
        if (tvMachine != null && tvMachineScreen == screen.DeviceName) { return tvMachine; }
        // The screen bounds are the fallback. They stay in use if the device context can't be
        // created or the native entry points are missing.
        int width = screen.Bounds.Width, height = screen.Bounds.Height, refresh = 0, scalePercent = 0;
        try {
            IntPtr dc = CreateDC(null, screen.DeviceName, null, IntPtr.Zero);
            if (dc != IntPtr.Zero) {
                try {
                    int logicalWidth = GetDeviceCaps(dc, 8);
                    int physicalWidth = GetDeviceCaps(dc, 118);
                    int physicalHeight = GetDeviceCaps(dc, 117);
                    refresh = GetDeviceCaps(dc, 116);
                    // Only positive values replace the fallback, so a zero from the query keeps
                    // the screen bounds.
                    if (physicalWidth > 0 && physicalHeight > 0) { width = physicalWidth; height = physicalHeight; }
                    // The scale is rounded to the nearest quarter: the ratio is multiplied by
                    // four, rounded, then multiplied by 25. Physical 2560 over logical 1707 gives
                    // 5.998, which rounds to 6, so 150%. 1920 over 1920 gives 4, so 100%.
                    if (logicalWidth > 0) { scalePercent = (int)Math.Round(width * 4d / logicalWidth) * 25; }
                } finally {
                    // The finally block releases the device context even if one of the queries
                    // throws.
                    DeleteDC(dc);
                }
            }
        } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        // The GPU name is found once and reused for every screen. The adapter list is stored in
        // recommendedAdapters and shared with that cache.
        if (tvGpu == null) {
            string[] adapters = recommendedAdapters ?? (recommendedAdapters = AdapterNames());
            // Prefers the first adapter that IsDedicatedGpu accepts, then the first adapter of any
            // kind, then placeholder text when the list is empty.
            tvGpu = adapters.FirstOrDefault(IsDedicatedGpu) ?? adapters.FirstOrDefault() ?? "Não informada";
        }
        tvMachineScreen = screen.DeviceName;
        // A refresh of 0 or 1 is left out, giving "2560 × 1440" rather than "2560 × 1440 · 1 Hz".
        // A scale that couldn't be measured is shown as 100%.
        tvMachine = new string[] {
            Environment.ProcessorCount + " threads",
            tvGpu,
            width + " × " + height + (refresh > 1 ? " · " + refresh + " Hz" : ""),
            scalePercent > 0 ? scalePercent + "%" : "100%" };
        return tvMachine;
    }

    #region RetroAchievements
    /// <summary>
    /// The account file sits in DataFolder. The sign-out marker uses the same path with
    /// ".signed-out" appended.
    /// </summary>
    private static string RaAccount { get { return Path.Combine(DataFolder, "retroachievements.account"); } }
    private static string RaSignOutMarker { get { return RaAccount + ".signed-out"; } }

    private void LoadAchievementAccount() {
        try {
            // GetAttributes throws FileNotFoundException when the marker is absent, and loading
            // then continues. If the marker exists, the method returns without loading. A missing
            // folder raises DirectoryNotFoundException, which is an IOException, so the outer
            // catch also just returns.
            try { File.GetAttributes(RaSignOutMarker); return; } catch (FileNotFoundException) { }
            if (!File.Exists(RaAccount)) { return; }
            // The file holds DPAPI-protected bytes for the current Windows user. They decrypt to
            // UTF-8 text: the user name and the token, separated by one newline.
            string[] fields = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(RaAccount), null, DataProtectionScope.CurrentUser)).Split('\n');
            // Exactly two non-empty fields are accepted. A trailing newline makes three fields,
            // which leaves the account signed out. Undecryptable or unreadable files end the same
            // way through the catches below.
            if (fields.Length == 2 && fields.All(v => v.Length > 0)) { raUser = fields[0]; raToken = fields[1]; }
        } catch (CryptographicException) { } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Starts the RaHttpCaller state machine with the request fields and returns the task its
    /// builder completes with the response dictionary. State -1 is its starting state, and Start
    /// runs the first step on the calling thread.
    /// </summary>
    static Task<Dictionary<string, object>> RaRequest(params string[] fields) {
        RaHttpCaller call = new RaHttpCaller { fields = fields, Builder = AsyncTaskMethodBuilder<Dictionary<string, object>>.Create(), State = -1 };
        call.Builder.Start(ref call);
        return call.Builder.Task;
    }

    private void ShowAchievementNotice(int id) {
        // The tray icon is created on the first notice and reused after that. The Disposed handler
        // disposes it together with the form.
        if (raNotice == null) {
            raNotice = new NotifyIcon { Icon = SystemIcons.Information, Visible = true, Text = "GT Recomp" };
            Disposed += delegate { raNotice.Dispose(); };
        }
        string[] portuguese;
        string title;
        // A Portuguese UI uses column 5 of the bundled row. Otherwise raTitles is used, and an id
        // found in neither falls back to a generic translated title.
        if (uiLanguage == 0 && raPortuguese.TryGetValue(id, out portuguese)) { title = portuguese[5]; }
        else if (!raTitles.TryGetValue(id, out title)) { title = Translate("Conquista desbloqueada"); }
        raNotice.ShowBalloonTip(3500, "RetroAchievements", title, ToolTipIcon.Info);
    }

    /// <summary>
    /// Loads the bundled achievement list and the badge resource set. A non-null raBadges means
    /// this has already run, so later calls return at once.
    /// </summary>
    void LoadAchievementArt() {
        if (raBadges != null) { return; }
        Assembly assembly = typeof(Launcher).Assembly;
        using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("GT.Achievements.pt-BR"), Encoding.UTF8)) {
            for (string row; (row = reader.ReadLine()) != null;) {
                // Rows are tab-separated, as read below. Column 0 is the game ("1" or "2"), 1 the
                // numeric id and 2 the badge key. Columns 3 and 4 are the title and description
                // used when uiLanguage isn't 0, and 5 and 6 the Portuguese ones.
                string[] fields = row.Split('\t');
                int id = int.Parse(fields[1]);
                // Add throws on a repeated id, so ids in the resource must be unique. raTitles is
                // set through the indexer, so a repeat there would simply overwrite.
                raPortuguese.Add(id, fields);
                raTitles[id] = fields[3];
            }
        }
        raBadges = new ResourceSet(assembly.GetManifestResourceStream("GT.Achievements.Badges"));
        // On disposal every cached badge bitmap is freed, skipping the null entries cached for
        // missing keys, and the resource set is closed.
        Disposed += delegate { foreach (Bitmap image in raImages.Values) { if (image != null) { image.Dispose(); } } raBadges.Close(); };
    }

    /// <summary>
    /// Decodes a badge on first request and caches it by key. LoadAchievementArt must run first,
    /// because raBadges is read directly.
    /// </summary>
    Bitmap AchievementBadge(string key) {
        Bitmap image;
        if (!raImages.TryGetValue(key, out image)) {
            // A missing key, or a resource that isn't a byte array, yields null. The null is
            // cached too, so the lookup isn't repeated and callers keep getting null.
            byte[] bytes = raBadges.GetObject(key) as byte[];
            // A Bitmap built from a stream needs that stream kept open. The decoded image is
            // therefore copied into a new Bitmap before the stream and the original are disposed.
            if (bytes != null) { using (MemoryStream stream = new MemoryStream(bytes)) using (Bitmap original = new Bitmap(stream)) { image = new Bitmap(original); } }
            raImages[key] = image;
        }
        return image;
    }

    /// <summary>
    /// Starts the ConnectAchievementsState machine with the credentials, the editor control, both
    /// callbacks and the game, and returns its task for the caller to await.
    /// </summary>
    Task ConnectAchievements(string user, string password, Control editor, Action<string, bool> report, Action<bool> busy, int game) {
        ConnectAchievementsState connect = new ConnectAchievementsState { Owner = this, user = user, password = password, editor = editor, report = report, busy = busy, game = game, Builder = AsyncTaskMethodBuilder.Create(), State = -1 };
        connect.Builder.Start(ref connect);
        return connect.Builder.Task;
    }

    void AddAchievementPreview(List<TvRow> rows, int game) {
        // Keeps rows whose column 0 matches the game: "1" for game 1 and "2" for any other value.
        List<string[]> achievements = raPortuguese.Values.Where(f => f[0] == (game == 1 ? "1" : "2")).ToList();
        // With no matching rows nothing is added, not even the header row.
        if (achievements.Count == 0) { return; }
        rows.Add(TvInfo(game == 1 ? "Conquistas do Gran Turismo" : "Conquistas do Gran Turismo 2", () => achievements.Count + " " + Translate("conquistas"), game == 1 ? "Conecte sua conta para ver as conquistas, registrar as novas e acompanhar o seu progresso." : "Conecte sua conta para ver as conquistas, registrar as novas e acompanhar o seu progresso."));
        // Title is fixed when the row is built, but Help is a lambda read when shown. Each badge
        // key gets "_lock" appended to select its locked image.
        foreach (string[] fields in achievements) { rows.Add(new TvRow { Title = uiLanguage == 0 ? fields[5] : fields[3], Help = () => uiLanguage == 0 ? fields[6] : fields[4], BadgeKey = fields[2] + "_lock" }); }
    }

    bool HasOnlyEuropeanDiscFor(int game) {
        // Game 1 checks disc slot 0, and any other game checks slots 1 and 2. The result is true
        // only when no American disc of that game exists and at least one European one does, so no
        // discs at all gives false.
        return game == 1 ? !File.Exists(americanDiscs[0]) && File.Exists(europeanDiscs[0]) : !File.Exists(americanDiscs[1]) && !File.Exists(americanDiscs[2]) && (File.Exists(europeanDiscs[1]) || File.Exists(europeanDiscs[2]));
    }

    void AddAchievementRows(List<TvRow> rows, int game) {
        if (HasOnlyEuropeanDiscFor(game)) {
            // The PAL notice is added on top of the account rows below, not instead of them.
            rows.Add(TvInfo("Disco europeu (PAL)", () => Translate("Somente discos dos EUA"), "As conquistas do RetroAchievements funcionam nos discos americanos (USA/NTSC). Nos discos europeus (PAL) elas ficam desativadas."));
        }

        if (raToken == null) {
            // While signed out, the action row opens the login for this game.
            rows.Add(TvAction("Conta RetroAchievements", "Entrar", delegate { tv.OpenLogin(game); }, "Conecte sua conta para ver as conquistas, registrar as novas e acompanhar o seu progresso."));
            // Signed out, the game's achievements are previewed locked from the bundled list.
            LoadAchievementArt();
            AddAchievementPreview(rows, game);
        }
        else {
            rows.Add(TvAction(raUser, "Sair da conta", delegate {
                // The generation counter is bumped, and the user, token, pending fetches, lists
                // and statuses are cleared before any file work. The session ends in memory even
                // if the disk steps below fail.
                raGeneration++;
                raUser = null;
                raToken = null;
                raPending.Clear();
                raLists.Clear();
                raStatus.Clear();
                bool markerSaved = false;
                bool accountRemoved = false;
                try {
                    Directory.CreateDirectory(DataFolder);
                    // OpenOrCreate leaves an existing marker as it is. An empty file is enough,
                    // since LoadAchievementAccount only tests whether it exists.
                    using (File.Open(RaSignOutMarker, FileMode.OpenOrCreate, FileAccess.Write)) { }
                    markerSaved = true;
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
                bool removeFailed = false;
                // Both the account file and its ".antes-substituir.bak" copy are deleted.
                // File.Delete doesn't throw for a file that is already gone, so only real failures
                // set removeFailed.
                foreach (string path in new string[] { RaAccount, RaAccount + ".antes-substituir.bak" }) {
                    try {
                        File.Delete(path);
                        if (path == RaAccount) { accountRemoved = true; }
                    } catch (IOException) { removeFailed = true; } catch (UnauthorizedAccessException) { removeFailed = true; }
                }
                // Rows are rebuilt before any warning, so the screen already shows the signed-out
                // state behind the dialog.
                tv.Rebuild(true);
                // The sign-out persists if either step worked: the marker stops
                // LoadAchievementAccount before it reads, and a deleted file leaves nothing to
                // read. Only when both fail can the account return on the next start.
                if (!markerSaved && !accountRemoved) {
                    MessageBox.Show(this, Translate("A saída não pôde ser salva. A conta pode voltar ao reabrir o launcher."), "RetroAchievements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else if (removeFailed) {
                    MessageBox.Show(this, Translate("Sessão encerrada. Não foi possível remover todos os arquivos locais da conta."), "RetroAchievements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }, "Desconectar deste computador."));
            // Each game's list loads the first time its rows are shown; later loads come from this row.
            if (!raStatus.ContainsKey(game)) { FetchAchievements(game); }
            // The button caption is the last status for this game, or "Atualizar" before there is
            // one. The final argument disables the button while a fetch for this game is pending.
            rows.Add(TvAction(game == 1 ? "Gran Turismo" : "Gran Turismo 2 · Arcade e Simulação", raStatus.ContainsKey(game) ? raStatus[game] : "Atualizar", delegate { FetchAchievements(game); }, "Atualizar conquistas da conta.", () => !raPending.Contains(game)));
            // Achievement rows appear only after a list for this game has been stored.
            if (raLists.ContainsKey(game)) { rows.AddRange(raLists[game]); }
        }
    }
    #endregion
    void ShowGt2Discs() {
        // Page 0 is shown first, so the picker opens on a visible page.
        ShowPage(0);
        pictureHome.OpenGt2Picker();
    }
    void ShowAchievements(int game) { ShowPage(2); tv.OpenAchievements(game); }
    void FetchAchievements(int game) {
        // Runs AchievementLoader through an async-void builder. Nothing is returned, so callers
        // can't wait for it or see its outcome.
        AchievementLoader load = new AchievementLoader { Owner = this, game = game, Builder = AsyncVoidMethodBuilder.Create(), State = -1 };
        load.Builder.Start(ref load);
    }
    /// <summary>
    /// Returns zero when there is no bar or it is hidden, so callers can subtract it without
    /// checking.
    /// </summary>
    internal int CaptionHeight { get { return titleBar != null && titleBar.Visible ? titleBar.Height : 0; } }
    /// <summary>
    /// Any border style counts as a custom caption. Only a borderless form hides the bar.
    /// </summary>
    bool CustomCaption { get { return FormBorderStyle != FormBorderStyle.None; } }

    void BuildTitleBar() {
        // The height is 30 scaled by ScaleForDpi, the same value UpdateCaption and FitTitleBar
        // use.
        titleBar = new CarbonTitleBar(this) { Height = ScaleForDpi(30) };
        Controls.Add(titleBar);
        // The icon comes from the embedded "GT.Icon" resource, or else from the executable's
        // associated icon. If either load throws ArgumentException or Win32Exception, the form
        // keeps its current icon.
        try { using (Stream resource = typeof(Launcher).Assembly.GetManifestResourceStream("GT.Icon")) Icon = resource != null ? new Icon(resource) : Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { } catch (System.ComponentModel.Win32Exception) { }
        UpdateCaption();
        RefreshShellIcons();
    }

    static void RefreshShellIcons() {
        try {
            // The watermark is the executable's last-write time in ticks. The shell is therefore
            // notified once for each new executable, not on every launch.
            string mark = Path.Combine(LauncherDataFolder, "icone-launcher.txt"), watermark = File.GetLastWriteTimeUtc(Application.ExecutablePath).Ticks.ToString();
            if (File.Exists(mark) && File.ReadAllText(mark).Trim() == watermark) { return; }
            // The notification is sent before the marker is written, so a failed write means the
            // next launch notifies again. Any exception, including one from the notify call, is
            // swallowed.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            Directory.CreateDirectory(LauncherDataFolder);
            File.WriteAllText(mark, watermark);
        } catch (Exception) { }
    }

    void UpdateCaption() {
        // Before BuildTitleBar there is no bar, and this method does nothing.
        if (titleBar == null) { return; }
        bool custom = CustomCaption;
        titleBar.Visible = custom;
        if (custom) {
            titleBar.Bounds = new Rectangle(0, 0, ClientSize.Width, ScaleForDpi(30));
            titleBar.BringToFront();
        }
        // Top padding equal to the bar height keeps docked controls below the bar. The padding
        // drops to zero when the bar is hidden.
        Padding = new Padding(0, custom ? titleBar.Height : 0, 0, 0);
        // Reading Handle would create the window handle, so SetWindowPos runs only once the handle
        // exists. It passes zero position and size with a fixed set of flags.
        if (IsHandleCreated) {
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0004 | 0x0002 | 0x0020 | 0x0010);
        }
        // The game view is laid out again only when it is visible, so it picks up the new padding.
        if (gameView.Visible) { LayoutGame(); }
    }

    protected override void OnStyleChanged(EventArgs e) {
        base.OnStyleChanged(e);
        // Border-style changes switch between the custom bar and the system caption.
        UpdateCaption();
    }

    /// <summary>
    /// Runs on every resize and move. Bounds and a repaint are always refreshed; padding and game
    /// layout change only when ScaleForDpi(30) differs from the bar's current height.
    /// </summary>
    void FitTitleBar() {
        if (titleBar == null || !titleBar.Visible) { return; }
        int height = ScaleForDpi(30);
        bool scaled = height != titleBar.Height;
        titleBar.Bounds = new Rectangle(0, 0, ClientSize.Width, height);
        titleBar.Invalidate();
        if (scaled) {
            Padding = new Padding(0, height, 0, 0);
            if (gameView.Visible) { LayoutGame(); }
        }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); FitTitleBar(); }
    protected override void OnMove(EventArgs e) { base.OnMove(e); FitTitleBar(); }

    /// <summary>
    /// Handles two window messages for the custom caption. It returns true when it has set
    /// message.Result itself, and false to leave the message for normal processing.
    /// </summary>
    bool TitleBarMessage(ref Message message) {
        // Maximized, the work area ends above the extended border: use the monitor's own.
        if (titleBar == null || !CustomCaption) { return false; }
        // On WM_NCCALCSIZE with wParam set, let the default handler compute the client rectangle,
        // then pull its top back up so the custom title bar covers the area the system caption
        // would take. Elsewhere the window manager draws the caption outside the client area.
        if (message.Msg == 0x0083 && message.WParam != IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT) {
            // LParam first holds the proposed window rectangle. It is read here because
            // base.WndProc overwrites the same memory with the client rectangle.
            NativeRect rect = (NativeRect)Marshal.PtrToStructure(message.LParam, typeof(NativeRect));
            base.WndProc(ref message);
            NativeRect client = (NativeRect)Marshal.PtrToStructure(message.LParam, typeof(NativeRect));
            // When maximized, the client top is clamped to the working-area top of the screen
            // containing the proposed rectangle. Otherwise it is set to the window's own top, so
            // no system caption strip is reserved.
            if (IsZoomed(Handle)) {
                Rectangle window = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                client.Top = Screen.FromRectangle(window).WorkingArea.Top;
            } else {
                client.Top = rect.Top;
            }
            // The adjusted rectangle is written back into LParam in place, and Result is set to
            // zero.
            Marshal.StructureToPtr(client, message.LParam, false);
            message.Result = IntPtr.Zero;
            return true;
        }
        if (message.Msg == 0x0084) {
            // The default handler runs first. Only a result of 1 is refined; any other answer it
            // gave, such as a border, is kept.
            base.WndProc(ref message);
            if (message.Result.ToInt32() != 1) { return true; }
            long lParam = message.LParam.ToInt64();
            // The screen point is packed into LParam as two signed 16-bit halves, x low and y
            // high. The short casts keep negative coordinates: a low word of 0xFFF6 becomes x =
            // -10 on a monitor left of the primary.
            Point point = PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
            int border = ScaleForDpi(5);
            // The title text is not a button, so it must report the caption here.
            if (point.Y < border && WindowState == FormWindowState.Normal) {
                // The top strip is handled only in the Normal state. Within two border widths of
                // the left or right edge it gets the corner codes, and elsewhere the top-edge
                // code. At border 5, x=7 gives 13, x=Width-3 gives 14 and x=100 gives 12.
                message.Result = new IntPtr(point.X < border * 2 ? 13 : point.X >= ClientSize.Width - border * 2 ? 14 : 12);
            } else if (titleBar.Visible && point.Y < titleBar.Height && titleBar.ButtonAt(point) < 0) {
                // Points in the title bar that aren't over a button (ButtonAt is negative) get
                // code 2. Button points keep the default 1.
                message.Result = new IntPtr(2);
            }
            // Returns true whether or not the result changed, because base.WndProc has already
            // filled Result.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Index 0 minimizes, 1 toggles between maximized and normal, and 2 closes. Any other index
    /// does nothing.
    /// </summary>
    internal void TitleButton(int index) {
        switch (index) {
            case 0: WindowState = FormWindowState.Minimized; break;
            case 1: WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case 2: Close(); break;
        }
    }
    static int GetTileTop(GlassCard tile) { return tile.Top; }

    static int GetTileLeft(GlassCard tile) { return tile.Left; }

    void OnToggleDashboardFullscreen(object sender, EventArgs e) { ToggleDashboardFullscreen(); }
    void OnSizeCircuitLayout(object sender, EventArgs e) { SizeCircuitLayout(); }
    void OnFlushPreferences(object sender, EventArgs e) { FlushPendingPreferences(); }

    void OnFormClosing(object sender, FormClosingEventArgs args) {
        // Preferences are flushed first on every close request, including ones cancelled below.
        FlushPendingPreferences();
        // Only a user close while busy is intercepted. Other close reasons proceed normally.
        if (busy && args.CloseReason == CloseReason.UserClosing) {
            args.Cancel = true;
            // While a disc import runs, the close is refused with a message. Otherwise CloseGame
            // is called, and the window stays open because Cancel remains true.
            if (discImportFile != null && !discImportFinished) {
                MessageBox.Show(this, Translate("A instalação do disco está em andamento. Aguarde a conclusão antes de fechar."), Translate("Instalação do disco"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            CloseGame();
        }
    }

    void OnRefreshMemory(object sender, EventArgs e) { RefreshMemory(); }

    void ShowCopyProgress(int percent) {
        // Updates are ignored once the form is disposed or the import has finished. A
        // discImportPercent below -1 also suppresses them.
        if (!IsDisposed && !discImportFinished && discImportPercent >= -1) {
            ShowDiscImport("Copiando imagem…", percent, false, false);
        }
    }

    static string PassThrough(string x) { return x; }

    static string GetRecommendedProfileHint() {
        return Translate("Ajusta tudo de uma vez. Indicado para este PC:") + " " + Translate(TvProfileNames[RecommendedProfile()]) + ".";
    }

    string GetProfileName() {
        int profile = MatchingProfile();
        // MatchingProfile gives a negative value when the settings match no profile, shown as
        // "Personalizado".
        return profile < 0 ? "Personalizado" : TvProfileNames[profile];
    }

    /// <summary>
    /// The choice list is the profile names with "Personalizado" appended last.
    /// </summary>
    static IEnumerable<string> GetProfileChoices() { return TvProfileNames.Concat(new string[] { "Personalizado" }); }

    void StepProfile(int step) {
        int profile = MatchingProfile();
        // From custom settings, a forward step starts just before the first profile and a backward
        // step just after the last. With four profiles, +1 gives 0 and -1 gives 3.
        if (profile < 0) { profile = step > 0 ? -1 : TvProfileNames.Length; }
        int next = profile + step;
        // A step past either end is ignored; it doesn't wrap.
        if (next >= 0 && next < TvProfileNames.Length) { ApplyProfile(next); }
    }

    /// <summary>
    /// Unlike StepProfile, this wraps. With four profiles, 3 goes to 0, and custom (-1) also goes
    /// to 0.
    /// </summary>
    void CycleProfile() { ApplyProfile((MatchingProfile() + 1) % TvProfileNames.Length); }

    string GetSharpnessHelp() {
        return drawMode == 2 ? "Quanto maior, mais nítido e mais pesado para o processador." : "Quanto maior, mais nítido. Com a placa de vídeo, 8× roda leve.";
    }

    static string GetAspectHelp() { return "Escolha 4:3, 16:9, 21:9 ou preencher."; }
    string GetColorDepthLabel() { return trueColor.Checked ? "24 bits" : "15 bits"; }
    string GetGraphicsToggleLabel() { return graphicsAdvanced ? "Recolher" : "Expandir"; }

    void ToggleGraphicsAdvanced() {
        graphicsAdvanced = !graphicsAdvanced;
        // Rebuilding the rows shows or hides the advanced graphics rows.
        tv.Rebuild(false);
    }

    string GetAdapterStatus() { return adapterStatus.Text; }
    static string GetRendererHelp() { return "Direct3D 11 é o recomendado. Vulkan (DXVK) é a alternativa."; }
    int GetDrawMode() { return drawMode; }

    void SetDrawMode(int i) {
        drawMode = i;
        // ProfileForProcessor is on only for mode 2.
        ProfileForProcessor = i == 2;
        try {
            // Any draw-mode choice deletes the GPU failure marker, so mode 0 tries the GPU again
            // and the failure help text goes away. A marker that can't be deleted is left in
            // place.
            if (File.Exists(GpuFailedFile)) { File.Delete(GpuFailedFile); }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        ForgetGpuSpeedCheck();
        SaveTvPreferences();
    }

    string GetDrawModeHelp() {
        // The failure text shows only in mode 0 while the marker exists, ahead of the normal
        // mode-0 text.
        if (drawMode == 0 && File.Exists(GpuFailedFile)) { return "O jogo fechou com erro usando a placa de vídeo. Nessa placa e resolução o processador desenha; escolha de novo para testar a placa."; }
        if (drawMode == 0) { return "Usa a placa de vídeo quando houver uma de verdade (até as integradas); senão, o processador."; }
        return drawMode == 1 ? "A placa de vídeo desenha o jogo e o processador fica livre para o resto." : "O processador desenha, como antes. Use se algum efeito sair errado na placa.";
    }

    bool UsesModernRuntime() { return UseModernRuntime; }

    int GetOutputFilterIndex() {
        int selected = outputFilter.SelectedIndex;
        // Builds a combined index. Entries 0 and 1 map directly, entry 2 expands to 2–4 by
        // casStrength, and later entries shift up by 2. A negative SelectedIndex counts as 0.
        if (selected < 2) { return Math.Max(0, selected); }
        // outputFilter 2 with casStrength 1 gives 3, and outputFilter 3 gives 5.
        return selected == 2 ? 2 + Math.Max(0, casStrength.SelectedIndex) : selected + 2;
    }

    void SetOutputFilterIndex(int i) {
        // The inverse mapping: 3 sets casStrength 1 and outputFilter 2, while 5 sets outputFilter
        // 3. casStrength is left alone outside 2–4.
        if (i >= 2 && i <= 4) { casStrength.SelectedIndex = i - 2; }
        outputFilter.SelectedIndex = i < 2 ? i : i <= 4 ? 2 : i - 2;
    }

    /// <summary>
    /// A scale index of -1 counts as the first internal scale.
    /// </summary>
    string DescribeCurrentFilter() { return DescribeFilter(outputFilter.SelectedIndex, InternalScales[Math.Max(0, scale.SelectedIndex)]); }
    bool IsOutputFilterEnabled() { return outputFilter.Enabled; }
    static string GetFilterHelp() { return "Bilinear suaviza; JINC2 suaviza mantendo os detalhes."; }
    /// <summary>
    /// Combined index: 0–2 come from colorGrade, and 3 and up are the LUT number plus 2, so
    /// colorLut 1 gives 3.
    /// </summary>
    int GetColorGradeIndex() { return colorLut > 0 ? 2 + colorLut : Math.Max(0, colorGrade.SelectedIndex); }

    void SetColorGradeIndex(int i) {
        // i=4 sets colorLut 2 and colorGrade 0. Any i of 2 or less clears the LUT.
        colorLut = i >= 3 ? i - 2 : 0;
        colorGrade.SelectedIndex = i <= 2 ? i : 0;
        SaveTvPreferences();
    }

    /// <summary>
    /// Uses the same combined index into ColorHelp, so ColorHelp needs an entry for every grade and
    /// every LUT.
    /// </summary>
    string GetColorHelp() { return ColorHelp[colorLut > 0 ? 2 + colorLut : Math.Max(0, colorGrade.SelectedIndex)]; }
    bool IsColorGradeEnabled() { return colorGrade.Enabled; }
    /// <summary>
    /// hdTextures is checked first, so the result is 2 whenever it is on, even with smoothHud off.
    /// </summary>
    int GetTextureQuality() { return hdTextures.Checked ? 2 : smoothHud.Checked ? 1 : 0; }

    void SetTextureQuality(int i) {
        // 0 clears both, 1 sets only the smooth HUD, and 2 sets both.
        smoothHud.Checked = i >= 1;
        hdTextures.Checked = i == 2;
    }

    string GetTextureHelp() {
        if (hdTextures.Checked) { return "Letras redesenhadas em alta resolução (a partir de 4×), contornos suaves no HUD e menus em resolução cheia."; }
        return smoothHud.Checked ? "Contornos arredondados nas letras, números, velocímetro e menus." : "Pixels originais do PlayStation.";
    }

    bool IsSmoothHudEnabled() { return smoothHud.Enabled; }
    static string GetReplayDistanceHelp() { return "Usa em corrida a distância dos replays no GT2 USA e PAL. Usa o interpretador e desativa as conquistas nesta sessão."; }
    string GetDrawDistanceLabel() { return gt2DrawDistance ? "Ligado" : "Desligado"; }

    void SetDrawDistance(int step) {
        // The step works as a direction: positive turns the option on, and zero or negative turns
        // it off.
        gt2DrawDistance = step > 0;
        SaveTvPreferences();
    }

    void ToggleDrawDistance() {
        gt2DrawDistance = !gt2DrawDistance;
        SaveTvPreferences();
    }

    string GetRaces60Help() {
        return HasOnlyEuropeanDiscs() ? "Disponível apenas nos discos americanos (USA/NTSC). Nos discos europeus (PAL) as corridas rodam no ritmo original de 50 Hz." : "Somente discos americanos. Dobra os quadros das corridas e volta a 30 FPS se o computador não acompanhar.";
    }

    string GetRaces60Label() { return HasOnlyEuropeanDiscs() ? "Somente EUA" : races60.Checked ? "Ligado" : "Desligado"; }
    /// <summary>
    /// The option is also disabled when only European discs are present, matching its label and
    /// help.
    /// </summary>
    bool IsRaces60Enabled() { return races60.Enabled && !HasOnlyEuropeanDiscs(); }
    void SetRaces60(int step) { races60.Checked = step > 0; }
    void ToggleRaces60() { races60.Checked = !races60.Checked; }
    /// <summary>
    /// 0 is off, 1 is PGXP, and 2 is PGXP with perspective textures. The perspective flag is
    /// ignored while PGXP is off.
    /// </summary>
    int GetPgxpLevel() { return !pgxp.Checked ? 0 : perspectiveTextures.Checked ? 2 : 1; }

    void SetPgxpLevel(int i) {
        pgxp.Checked = i >= 1;
        perspectiveTextures.Checked = i == 2;
    }

    string GetPgxpHelp() {
        if (!pgxp.Checked) { return "Polígonos como no PlayStation, com o tremor original."; }
        return perspectiveTextures.Checked ? "Polígonos firmes, e placas, faixas e asfalto sem distorção nas curvas." : "Os polígonos param de tremer.";
    }

    bool IsPgxpEnabled() { return pgxp.Enabled; }

    string GetAntiAliasingHelp() {
        if (!gpuAntiAliasing.Checked) { return "Bordas dos carros e da pista sem suavização."; }
        return aaMode == 1 ? "SMAA: suaviza só as bordas e mantém letras e texturas nítidas." : "FXAA: suaviza tudo de uma vez; mais leve, mas borra um pouco a imagem.";
    }

    /// <summary>
    /// AaNames index 0 is off, 2 is used when aaMode is 1, and 1 for any other mode.
    /// </summary>
    string GetAntiAliasingName() { return AaNames[!gpuAntiAliasing.Checked ? 0 : aaMode == 1 ? 2 : 1]; }
}
