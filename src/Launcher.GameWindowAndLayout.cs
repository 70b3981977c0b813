/*
 * Runs the part of the launcher that switches the form between the dashboard and a hosted game
 * session. It handles the game session's fullscreen and idle-hidden chrome, and lays out settings
 * tiles and text at sizes that follow the window. It lists quick-save states and shows their
 * thumbnails, and it reads files out of raw disc images. Game sessions start with BeginGameView
 * and end with EndGameView, and most state changes end in a call to LayoutGame. Fonts come from
 * one shared cache through MenuFont, and Dispose releases that cache along with the preview
 * images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Launcher : Form {
    /// <summary>
    /// Renders a 1920x1080 mock-up: the two 240-pixel side bars receive the bezel, and the
    /// 1440-pixel centre (4:3 of 1080) receives the sample game. Index 0 leaves the bars black,
    /// indices below FirstImportedBezel use a built-in painter, and later indices draw the imported
    /// artwork across the whole canvas before the game covers its centre.
    /// </summary>
    private void UpdateBezelPreview() {
        Bitmap preview = new Bitmap(1920, 1080);
        using (Graphics g = Graphics.FromImage(preview)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Black);
            Rectangle leftBezel = new Rectangle(0, 0, 240, 1080);
            Rectangle rightBezel = new Rectangle(1680, 0, 240, 1080);
            int selected = bezelChoice.SelectedIndex;
            if (selected >= FirstImportedBezel && bezelArtwork != null) { g.DrawImage(bezelArtwork, 0, 0, 1920, 1080); } else if (selected >= 1 && selected < FirstImportedBezel) { Action<Graphics, Rectangle, bool> paint = BuiltInBezelPainter(selected); paint(g, leftBezel, true); paint(g, rightBezel, false); }
            PaintSampleGame(g, new Rectangle(240, 0, 1440, 1080));
        }
        // The new image is assigned before the old one is disposed, so the picture box never
        // points at a disposed bitmap.
        Image old = bezelPreview.Image; bezelPreview.Image = preview; if (old != null) old.Dispose();
    }
    private static void PaintSampleGame(Graphics g, Rectangle r) {
        // Puts the horizon at 11/20 of the height; for the preview rectangle (top 0, height 1080)
        // that is row 594.
        int horizon = r.Top + r.Height * 11 / 20;
        // The brush rectangle is one pixel taller than the filled area, so the fill stays within
        // the gradient's span.
        using (LinearGradientBrush sky = new LinearGradientBrush(new Rectangle(r.Left, r.Top, r.Width, horizon - r.Top + 1), Color.FromArgb(40, 120, 230), Color.FromArgb(170, 215, 245), 90f))
            g.FillRectangle(sky, r.Left, r.Top, r.Width, horizon - r.Top);
        using (SolidBrush hill = new SolidBrush(Color.FromArgb(70, 120, 80)))
            g.FillPolygon(hill, new[] { new Point(r.Left, horizon), new Point(r.Left + r.Width / 5, horizon - 130), new Point(r.Left + r.Width * 2 / 5, horizon - 60), new Point(r.Left + r.Width * 3 / 5, horizon - 170), new Point(r.Left + r.Width * 4 / 5, horizon - 70), new Point(r.Right, horizon - 120), new Point(r.Right, horizon) });
        using (SolidBrush grass = new SolidBrush(Color.FromArgb(52, 92, 52)))
            g.FillRectangle(grass, r.Left, horizon, r.Width, r.Bottom - horizon);
        int x = r.Left + r.Width / 2;
        using (SolidBrush road = new SolidBrush(Color.FromArgb(78, 80, 86)))
            g.FillPolygon(road, new[] { new Point(x - 30, horizon), new Point(x + 30, horizon), new Point(r.Right - 80, r.Bottom), new Point(r.Left + 80, r.Bottom) });
        using (SolidBrush line = new SolidBrush(Color.FromArgb(235, 235, 225)))
            for (int i = 0; i < 6; i++) {
                // An exponent of 1.8 crowds the lane marks toward the horizon. For i = 5, a ≈
                // 0.720 and b ≈ 0.841, so with horizon 594 and bottom 1080 the mark runs from row
                // 944 (half-width 10) to row 1002 (half-width 12).
                double a = Math.Pow(i / 6.0, 1.8), b = Math.Pow((i + .45) / 6.0, 1.8);
                int y1 = horizon + (int)((r.Bottom - horizon) * a), y2 = horizon + (int)((r.Bottom - horizon) * b);
                int w1 = 2 + (int)(12 * a), w2 = 2 + (int)(12 * b);
                g.FillPolygon(line, new[] { new Point(x - w1, y1), new Point(x + w1, y1), new Point(x + w2, y2), new Point(x - w2, y2) });
            }
        using (Font f = new Font("Segoe UI", 40f, FontStyle.Bold))
            TextRenderer.DrawText(g, "Imagem do jogo · 4:3", f, new Rectangle(r.Left, r.Top + 60, r.Width, 80), Color.FromArgb(230, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Updates chrome visibility from the cursor. The idle clock restarts whenever the cursor
    /// moves, the window isn't fullscreen, no game window exists, or the session menu is open.
    /// After 10 still seconds in fullscreen the chrome hides, and LayoutGame runs only when the
    /// hidden state actually flips.
    /// </summary>
    private void CheckIdleChrome() {
        Point position = Cursor.Position;
        bool moved = position != idleCursor;
        idleCursor = position;
        if (moved || !fullscreen || activeWindow == IntPtr.Zero || sessionActions.Visible) idleSince = DateTime.Now;
        bool hide = fullscreen && activeWindow != IntPtr.Zero && (DateTime.Now - idleSince).TotalSeconds >= 10;
        if (hide == chromeHidden) return;
        chromeHidden = hide; LayoutGame();
    }
    /// <summary>
    /// Does nothing without a game window. Entering fullscreen saves the state and bounds to
    /// restore later; when maximized or minimized it saves RestoreBounds, because Bounds then holds
    /// the maximized rectangle. The form is set to Normal before it becomes borderless and takes
    /// the screen bounds, since bounds set on a maximized form don't hold.
    /// </summary>
    private void ToggleFullscreen() {
        if (activeWindow == IntPtr.Zero) return;
        chromeHidden = false; idleSince = DateTime.Now;
        if (fullscreen) {
            // On exit the bounds are restored while the form is Normal and sizable, and only then
            // is the saved window state reapplied.
            fullscreen = false; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.Sizable; Bounds = previousBounds; WindowState = previousState;
        } else {
            Screen current = Screen.FromControl(this); previousState = WindowState; previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            fullscreen = true; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = current.Bounds;
        }
        gameNotice.Visible = fullButton.Visible = stopButton.Visible = !fullscreen; LayoutGame();
    }
    /// <summary>
    /// Builds one string from the game options, render driver, chosen adapter name (empty for index
    /// 0) and runtime. PAL sessions, and GT2 sessions with draw distance on, always report
    /// UnifiedRuntime.
    /// </summary>
    private string SessionSignature() { return GameOptions(sessionGt2, sessionPal) + "|" + EffectiveRenderDriver() + "|" + (videoAdapter.SelectedIndex > 0 ? videoAdapter.Text : "") + "|" + (sessionPal || (sessionGt2 && gt2DrawDistance) ? UnifiedRuntime : SelectedRuntime()); }
    private void OpenGameSettings() {
        if (activeWindow == IntPtr.Zero || gameSettingsOpen) return;
        // Stores the signature in gameSettingsBefore as a snapshot of the settings when they open;
        // the gameSettingsOpen flag stops a second open while one is pending.
        gameSettingsOpen = true; gameSettingsBefore = SessionSignature(); currentPage = 1; SendGameCommand(20, 1); SendGameCommand(18, 1);
        dashboard.Show(); dashboard.BringToFront(); ShowTvSettings(1);
    }
    /// <summary>
    /// Collects every slot99.gtss below the folder. When the folder is DataFolder itself, files
    /// under its gt2 subfolder are excluded. Missing folders and IO or access errors give an empty
    /// result.
    /// </summary>
    private static IEnumerable<string> ResumeStates(string folder) {
        try {
            if (!Directory.Exists(folder)) return new string[0];
            // The trailing separator keeps a sibling such as a folder named gt2x from matching the
            // exclusion prefix.
            string gt2 = Path.Combine(DataFolder, "gt2") + Path.DirectorySeparatorChar; IEnumerable<string> states = Directory.EnumerateFiles(folder, "slot99.gtss", SearchOption.AllDirectories);
            // ToArray runs inside the try, so errors raised during the lazy directory walk are
            // caught here.
            return (folder == DataFolder ? states.Where(path => !path.StartsWith(gt2, StringComparison.OrdinalIgnoreCase)) : states).ToArray();
        }
        catch (IOException) { return new string[0]; }
        catch (UnauthorizedAccessException) { return new string[0]; }
    }
    /// <summary>
    /// Returns the latest UTC write time among the resume states of the session folder, or the GT1
    /// folder when no session folder is set. It returns DateTime.MinValue when there are none.
    /// </summary>
    private DateTime NewestResumeState() {
        DateTime newest = DateTime.MinValue; foreach (string path in ResumeStates(sessionFolder ?? Gt1DataFolder)) { DateTime written = File.GetLastWriteTimeUtc(path); if (written > newest) newest = written; }
        return newest;
    }
    internal void CloseGameSettings() {
        // Starts the applier state machine and returns once it first yields; the caller gets no
        // task to wait on.
        GameSettingsApplier applier = new GameSettingsApplier(); applier.Owner = this; applier.Builder = AsyncVoidMethodBuilder.Create(); applier.State = -1; applier.Builder.Start(ref applier);
    }
    /// <summary>
    /// Restyles each native window handle as it is created, so the dark title bar holds on every
    /// handle this form gets.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); StyleTitleBar(Handle); }
    private static void StyleTitleBar(IntPtr window) {
        try {
            int darkMode = 1;
            // A nonzero HRESULT from attribute 20 makes it retry the same dark-mode flag under
            // attribute 19. Afterwards the surface, text and border colours are passed as Win32
            // COLORREF values.
            if (DwmSetWindowAttribute(window, 20, ref darkMode, 4) != 0)
                DwmSetWindowAttribute(window, 19, ref darkMode, 4);
            int surface = ColorTranslator.ToWin32(Surface), text = ColorTranslator.ToWin32(Color.White), border = ColorTranslator.ToWin32(Color.FromArgb(48, 54, 66));
            DwmSetWindowAttribute(window, 35, ref surface, 4);
            DwmSetWindowAttribute(window, 36, ref text, 4);
            DwmSetWindowAttribute(window, 34, ref border, 4);
        } catch (DllNotFoundException) { // Older Windows; keep the standard title bar.
        } catch (EntryPointNotFoundException) { }
    }
    /// <summary>
    /// Posts the close message and returns at once; the game window shuts down on its own schedule.
    /// </summary>
    private void CloseGame() { if (activeWindow != IntPtr.Zero) PostMessage(activeWindow, CloseMessage, IntPtr.Zero, IntPtr.Zero); }
    private void BeginGameView() {
        // Leaves dashboard fullscreen first and remembers that it was on, so EndGameView can
        // switch it back.
        restoreDashboardFullscreen = dashboardFullscreen; if (dashboardFullscreen) ToggleDashboardFullscreen();
        foreach (Control control in Controls) control.Hide();
        // Copies the dashboard defaults (overlay, aspect, volume) into the live session controls.
        // The session menu and the full and stop buttons are shown disabled.
        overlayOpen = showOverlayAtStartup.Checked; sessionAspect = aspect.SelectedIndex; RefreshLiveAspect(); volume.Value = defaultVolume.Value; liveStatus.Text = Translate("Aguardando o jogo"); gameNotice.Text = status.Text; gameNotice.Show(); gameView.Show(); fullButton.Show(); sessionMenu.Show(); sessionMenu.Enabled = false; stopButton.Show(); fullButton.Enabled = stopButton.Enabled = false; MaximizeBox = true; FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(620, 430);
        UpdateCaption(); LayoutGame();
    }
    private void EndGameView() {
        // ToggleFullscreen returns early when activeWindow is zero, so it has to run before
        // activeWindow is cleared, or the form would stay borderless.
        if (fullscreen) ToggleFullscreen(); activeWindow = IntPtr.Zero; overlayTimer.Stop();
        if (fpsBadge != null) { fpsBadge.Dispose(); fpsBadge = null; } FormBorderStyle = FormBorderStyle.Sizable; gameNotice.Hide(); gameView.Hide(); fullButton.Hide(); stopButton.Hide(); sessionMenu.Hide(); overlayButton.Hide(); livePanel.Hide(); gameToolbar.Hide(); MinimumSize = DashboardMinimum; dashboard.Show(); PerformLayout();
        if (restoreDashboardFullscreen) ToggleDashboardFullscreen(); ShowPage(0);
    }
    /// <summary>
    /// Player 1 falls back to the keyboard label. Player 2 shows a disabled label when unchecked,
    /// and a waiting label when fewer than two devices are known.
    /// </summary>
    private void DescribeDevices() { string first = deviceNames.Length > 0 ? deviceNames[0] : Translate("Teclado"), second = !enablePlayerTwo.Checked ? Translate("Desativado") : deviceNames.Length > 1 ? deviceNames[1] : Translate("Aguardando controle"); devices.Text = Translate("Jogador 1") + " · " + first + "\n" + Translate("Jogador 2") + " · " + second; tip.SetToolTip(devices, devices.Text); }
    /// <summary>
    /// Starts the device loader and returns its task, which finishes when the loader's state
    /// machine completes.
    /// </summary>
    private Task ListDevices() {
        DeviceListLoader loader = new DeviceListLoader(); loader.Owner = this; loader.Builder = AsyncTaskMethodBuilder.Create(); loader.State = -1; loader.Builder.Start(ref loader); return loader.Builder.Task;
    }
    /// <summary>
    /// Treats the image as raw 2352-byte CD sectors and returns the 2048 user bytes, which start 24
    /// bytes in (12 sync, 4 header, 8 subheader). Sectors beyond the image length throw
    /// IOException.
    /// </summary>
    private static byte[] ReadUserSector(BinaryReader reader, long sector) {
        if (sector < 0 || sector >= reader.BaseStream.Length / 2352) throw new IOException("Setor fora da imagem.");
        reader.BaseStream.Position = sector * 2352 + 24; return reader.ReadBytes(2048);
    }
    private static Tuple<uint,uint> FindDiscFile(BinaryReader reader, byte[] volume, string filename) {
        // Reads the ISO 9660 root directory record at offset 156 of the volume descriptor. Offset
        // +2 is the little-endian extent sector and +10 the directory's byte length.
        uint directory = BitConverter.ToUInt32(volume, 156 + 2), size = BitConverter.ToUInt32(volume, 156 + 10);
        // An empty directory or one larger than 1 MiB is rejected before any sector is read.
        if (size == 0 || size > 1048576) throw new IOException("Diretório de disco inválido.");
        for (long offset = 0; offset < size; offset += 2048) {
            byte[] sector = ReadUserSector(reader, directory + offset / 2048);
            // Steps through directory records by their length byte; a zero length ends the
            // sector's records. Records shorter than 34 bytes, records running past the sector, or
            // names longer than the record stop the scan of that sector.
            for (int p = 0; p + 34 <= sector.Length && sector[p] != 0; p += sector[p]) {
                int n = sector[p + 32]; if (sector[p] < 34 || p + sector[p] > sector.Length || n > sector[p] - 33) break;
                // Drops the ISO version suffix, so a name like X.BIN;1 compares as X.BIN. Only the
                // root directory is searched; a match returns the file's start sector and byte
                // size.
                string name = Encoding.ASCII.GetString(sector, p + 33, n).Split(';')[0];
                if (name.Equals(filename, StringComparison.OrdinalIgnoreCase)) return Tuple.Create(BitConverter.ToUInt32(sector, p + 2), BitConverter.ToUInt32(sector, p + 10));
            }
        }
        throw new IOException("Arquivo ausente na imagem: " + filename);
    }
    /// <summary>
    /// Returns the SHA-256 of the file as 64 uppercase hex characters with the dashes removed.
    /// </summary>
    private static string HashFile(string path) { using (FileStream file = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""); }
    /// <summary>
    /// Fills page 5 with two tiles: export buttons for memory cards 1 and 2, and the quick-state
    /// list, whose selection drives the thumbnail.
    /// </summary>
    private void BuildCards() {
        GlassCard card = Tile(pages[5], "Memory Card", 0, 0, 936, 250);
        card.Controls.Add(LabelAt("Os dois cartões são criados ao iniciar. Salve pelo menu do jogo para gravar o progresso.", 21, 52, 890, 33, 10, Muted, false));
        card.Controls.Add(LabelAt("Cartão 1 · memcard1.mcd", 21, 111, 470, 42, 11, Color.White, true)); card.Controls.Add(LabelAt("Cartão 2 · memcard2.mcd", 21, 174, 470, 42, 11, Color.White, true));
        StyleButton(backup, "Exportar cartão 1", 644, 112, 240, 43, Card); backup.Click += delegate { BackupMemory(1); }; card.Controls.Add(backup);
        StyleButton(backupSecond, "Exportar cartão 2", 644, 175, 240, 43, Card); backupSecond.Click += delegate { BackupMemory(2); }; card.Controls.Add(backupSecond);
        GlassCard state = Tile(pages[5], "Estados rápidos", 0, 264, 936, 441);
        state.Controls.Add(LabelAt("Estados rápidos ficam presos à versão do jogo: depois de uma atualização, use o save do Memory Card.", 21, 50, 880, 34, 10, Muted, false));
        savedStates.Bounds = new Rectangle(21, 89, 894, 148); savedStates.AccessibleName = "Estados rápidos e data"; savedStates.BackColor = Card; savedStates.ForeColor = Color.White; savedStates.IntegralHeight = false; state.Controls.Add(savedStates);
        statePreview.Bounds = new Rectangle(21, 286, 216, 134); statePreview.AccessibleName = "Miniatura do estado rápido"; state.Controls.Add(statePreview);
        savedStates.SelectedIndexChanged += delegate { ShowStatePreview(); };
        LauncherButton refreshStates = new LauncherButton(); StyleButton(refreshStates, "Atualizar lista", 21, 249, 171, 34, Card); refreshStates.Click += delegate { RefreshSavedStates(); }; state.Controls.Add(refreshStates);
    }
    /// <summary>
    /// Disc -1 maps to the GT1 folder, 0 to gt2\arcade and 1 to gt2\simulation; PAL adds a pal
    /// subfolder, so (1, true) gives DataFolder\gt2\simulation\pal.
    /// </summary>
    private static string GameSessionFolder(int gt2Disc, bool pal) { string folder = gt2Disc < 0 ? Gt1DataFolder : Path.Combine(DataFolder, "gt2", gt2Disc == 0 ? "arcade" : "simulation"); return pal ? Path.Combine(folder, "pal") : folder; }
    /// <summary>
    /// Counts only real directories; junctions and symbolic links, which carry the reparse-point
    /// attribute, are rejected.
    /// </summary>
    private static bool IsStateDirectory(string folder) { return Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0; }
    private void RefreshSavedStates() {
        savedStates.BeginUpdate();
        try {
            // Clearing the path list before ShowStatePreview runs makes it dispose the old
            // thumbnail and show none.
            savedStatePaths.Clear(); savedStates.Items.Clear(); ShowStatePreview();
            for (int disc = -1; disc < 2; disc++) {
                string label = disc < 0 ? "GT1" : "GT2 " + Translate(disc == 0 ? "Arcade" : "Simulação");
                bool[] modes = { false, true };
                foreach (bool pal in modes) {
                    string session = GameSessionFolder(disc, pal);
                    // A PAL folder is read only when its parent USA folder is also a real
                    // directory.
                    if (!IsStateDirectory(GameSessionFolder(disc, false)) || !IsStateDirectory(session)) continue;
                    string mode = label + (pal ? " · PAL" : " · USA");
                    // Each states* folder is one profile. Its slot files are gathered from the
                    // folder itself and from its standard and practice subfolders, in ordinal name
                    // order.
                    foreach (string folder in Directory.GetDirectories(session, "states*").OrderBy(x => x)) {
                        if (!IsStateDirectory(folder)) continue;
                        string profile = mode + " · " + Path.GetFileName(folder);
                        AddSavedStates(folder, profile); AddSavedStates(Path.Combine(folder, "standard"), profile); AddSavedStates(Path.Combine(folder, "practice"), profile + " · " + Translate("Treino"));
                    }
                }
            }
            // Placeholder and error lines are added without matching paths, so ShowStatePreview's
            // range check ignores a click on them.
            if (savedStates.Items.Count == 0) savedStates.Items.Add("Nenhum estado rápido encontrado.");
        } catch (IOException) { savedStates.Items.Add("Não foi possível ler a lista de estados."); }
        catch (UnauthorizedAccessException) { savedStates.Items.Add("Acesso à pasta de estados indisponível."); }
        finally { savedStates.EndUpdate(); }
    }
    /// <summary>
    /// Adds each slot file except slot99.gtss, the resume state that ResumeStates reads. A label
    /// looks like "GT1 · USA · states · slot1 · &lt;local time&gt;". Paths and list items are
    /// appended together so their indexes stay aligned.
    /// </summary>
    private void AddSavedStates(string folder, string profile) {
        if (!IsStateDirectory(folder)) return;
        foreach (string file in Directory.GetFiles(folder, "slot*.gtss").OrderBy(x => x))
            if (Path.GetFileName(file) != "slot99.gtss") { savedStatePaths.Add(file); savedStates.Items.Add(profile + " · " + Path.GetFileNameWithoutExtension(file) + " · " + File.GetLastWriteTime(file).ToString("g")); }
    }
    private void ShowStatePreview() {
        Image old = statePreview.Image; statePreview.Image = null; if (old != null) old.Dispose();
        int selected = savedStates.SelectedIndex;
        if (selected < 0 || selected >= savedStatePaths.Count) return;
        try {
            string path = savedStatePaths[selected] + ".bmp";
            // Copying into a new Bitmap lets the source image be disposed at once, so the .bmp
            // file isn't kept open by the picture box. Unreadable files leave no preview.
            if (File.Exists(path)) using (Image source = Image.FromFile(path)) statePreview.Image = new Bitmap(source);
        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
    }
    /// <summary>
    /// Checks in order: 1920x1080 gives 1.06. 1024x768 gives 0.92 because it is narrower than 1100.
    /// 1600x600 fails the first test on height and then gets 0.92 from the second.
    /// </summary>
    private static float MenuTextScale(int width, int height) {
        if (width >= 1600 && height >= 880) return 1.06f;
        if (width < 1100 || height < 620) return 0.92f;
        return 1f;
    }
    /// <summary>
    /// Caches one Font per family, size and style. The cache owns these fonts and Dispose releases
    /// them, so callers must not dispose what they receive.
    /// </summary>
    private Font MenuFont(string family, float points, FontStyle style) { Tuple<string, float, FontStyle> key = Tuple.Create(family, points, style); Font font; if (!menuFonts.TryGetValue(key, out font)) menuFonts.Add(key, font = new Font(family, points, style)); return font; }
    /// <summary>
    /// Pending preferences are flushed before the base disposal, and only on the first disposing
    /// call.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && !IsDisposed) { FlushPendingPreferences(); preferenceWriteTimer.Dispose(); } base.Dispose(disposing); if (disposing) { if (bezelArtwork != null) bezelArtwork.Dispose(); liveBezelMenu.Dispose(); navigationTimer.Dispose(); if (statePreview.Image != null) statePreview.Image.Dispose(); if (bezelPreview.Image != null) bezelPreview.Image.Dispose(); foreach (Font font in menuFonts.Values) font.Dispose(); menuFonts.Clear(); } }
    private void SizeCircuitLayout() {
        int width = dashboard.ClientSize.Width, height = dashboard.ClientSize.Height;
        if (width < 1 || height < 1) return;
        float textScale = MenuTextScale(width, height);
        play.Font = MenuFont("Segoe UI", (float)Math.Round(12 * textScale), FontStyle.Bold);
        // The start page fills the whole dashboard with the status line centred, and skips the
        // settings layout below.
        if (currentPage == 0) { pages[0].Bounds = new Rectangle(0, 0, width, height); status.Bounds = new Rectangle(width / 4, height / 2, width / 2, 32); status.BringToFront(); return; }
        for (int i = 0; i < tabs.Length; i++) tabs[i].Font = MenuFont("Segoe UI", 11 * textScale, i == 0 ? FontStyle.Bold : FontStyle.Regular);
        settingsHeading.Font = MenuFont("Segoe UI", (float)Math.Round(23 * textScale), FontStyle.Regular);
        // Keeps a 64-pixel footer strip at the bottom; the play button sits at its right end and
        // the status text takes the rest, less 195 pixels.
        int contentWidth = Math.Max(1, width - SettingsX - 20), bottom = height - 64;
        headingLine.Width = footerLine.Width = contentWidth; settingsHeading.Width = contentWidth; footerLine.Top = bottom;
        play.Bounds = new Rectangle(SettingsX + contentWidth - 183, bottom + 10, 183, 43); status.Bounds = new Rectangle(SettingsX, bottom + 10, Math.Max(1, contentWidth - 195), 43);
        dashboardFullscreenButton.Top = bottom + 10;
        for (int i = 1; i < pages.Length; i++) pages[i].Bounds = new Rectangle(SettingsX, 74, contentWidth, Math.Max(1, bottom - 83));
        foreach (KeyValuePair<Panel, GlassCard[]> entry in settingsTiles) LayoutSettingsBody(entry.Key, entry.Value, textScale);
    }
    /// <summary>
    /// Stacks tiles down the scrollable body. Pages 3 and 4 with exactly two tiles go side by side
    /// from 840 pixels. Page 1 with four tiles uses a grid from 1120 pixels: tile 0 spans the top,
    /// tiles 1 and 3 fill the left column, and tile 2 the right.
    /// </summary>
    private void LayoutSettingsBody(Panel body, GlassCard[] tiles, float textScale) {
        if (tiles.Length == 0) return;
        int width = Math.Max(1, body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth), gap = 14;
        bool twoColumns = (body == pages[3] || body == pages[4]) && width >= 840 && tiles.Length == 2;
        bool wide = body == pages[1] && width >= 1120 && tiles.Length == 4;
        // AutoScrollPosition is negative while scrolled, so adding it places tiles in the body's
        // current scrolled coordinates.
        Point scroll = body.AutoScrollPosition; int y = 0, leftColumnY = 0;
        body.SuspendLayout();
        for (int i = 0; i < tiles.Length; i++) {
            GlassCard tile = tiles[i];
            bool wideTile = twoColumns || (wide && i > 0);
            // At width 1200, half is (1200 - 14) / 2 = 593, and the right column gets 1200 - 14 -
            // 593 = 593, so odd leftovers go to the right.
            int half = (width - gap) / 2, column = twoColumns ? i : (wide && i == 2 ? 1 : 0);
            int tileWidth = !wideTile ? width : column == 0 ? half : width - gap - half, height = tile.DesignHeight;
            // A profile tile narrower than 480 gets 84 extra design pixels, because its buttons
            // stack in one column.
            if (tile == profileTile && tileWidth < 480) height += 84;
            int scaledHeight = (int)Math.Ceiling(height * textScale), top = wide && i == 3 ? leftColumnY : y;
            tile.Bounds = new Rectangle(scroll.X + column * (half + gap), scroll.Y + top, tileWidth, scaledHeight);
            tile.LayoutContents(textScale, MenuFont);
            if (tile == profileTile) {
                Button[] actions = tile.Controls.OfType<Button>().ToArray();
                int actionColumns = tileWidth >= 480 ? actions.Length : 1;
                // One row when the tile is at least 480 wide, with 21-pixel margins and 9-pixel
                // gaps; with three buttons on a 600-wide tile each is (600 - 42 - 18) / 3 = 180
                // wide.
                int actionWidth = (tileWidth - 42 - (actionColumns - 1) * 9) / actionColumns;
                profileSummary.Top = (int)Math.Round((actionColumns > 1 ? 89 : 173) * textScale);
                for (int action = 0; action < actions.Length; action++) actions[action].Bounds = new Rectangle(21 + action % actionColumns * (actionWidth + 9), (int)Math.Round((49 + action / actionColumns * 42) * textScale), actionWidth, (int)Math.Round(34 * textScale));
                foreach (Button action in actions) FitText(action, MenuFont);
            }
            // After tile 1, the left column's next top is recorded for tile 3; y advances only for
            // tile 0 in the grid, so tiles 1 and 2 share a top.
            if (wide && i == 1) leftColumnY = top + scaledHeight + gap;
            if (!twoColumns && (!wide || i == 0)) y += scaledHeight + gap;
        }
        body.ResumeLayout();
    }
    /// <summary>
    /// Returns the widest item's text width, plus room for a scroll bar and 16 pixels of padding.
    /// </summary>
    private static int ComboTextWidth(ComboBox combo) {
        int width = 0;
        foreach(object item in combo.Items) width = Math.Max(width, TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width);
        return width + SystemInformation.VerticalScrollBarWidth + 16;
    }
    /// <summary>
    /// Shrinks the font in 0.5-point steps until the text fits, but not below the larger of 7.5
    /// points and 80% of the current size. For 11 points the floor is 8.8, so it tries 10.5, 10,
    /// 9.5 and 9, then stops. The Tag stores the text, size and font last fitted so an unchanged
    /// control returns early, which means Tag is taken over by this method.
    /// </summary>
    private static void FitText(Control control, Func<string, float, FontStyle, Font> fontFor) {
        if (string.IsNullOrEmpty(control.Text) || control.Width < 8 || control.Height < 8) return;
        Tuple<string, Size, Font> current = Tuple.Create(control.Text, control.Size, control.Font);
        Tuple<string, Size, Font> cached = control.Tag as Tuple<string, Size, Font>;
        if (cached != null && cached.Item1 == current.Item1 && cached.Item2 == current.Item2 && ReferenceEquals(cached.Item3, current.Item3)) return;
        Font font = control.Font;
        float minimum = Math.Max(7.5f, font.SizeInPoints * 0.8f);
        while (!TextFits(control, font) && font.SizeInPoints - 0.5f >= minimum) font = fontFor(font.Name, font.SizeInPoints - 0.5f, font.Style);
        if (!ReferenceEquals(font, control.Font)) control.Font = font;
        // A label that still overflows at the smallest size shows an ellipsis instead.
        Label label = control as Label; if (label != null) label.AutoEllipsis = !TextFits(control, font);
        control.Tag = Tuple.Create(control.Text, control.Size, control.Font);
    }
    private static bool TextFits(Control control, Font font) {
        // Check boxes reserve 22 pixels for the box and buttons 14 for padding. Other controls are
        // measured with word wrap at their own width and allowed a pixel or two of slack.
        if (control is CheckBox)
            return TextRenderer.MeasureText(control.Text, font).Width + 22 <= control.Width;
        if (control is Button) return TextRenderer.MeasureText(control.Text, font).Width + 14 <= control.Width;
        Size measured = TextRenderer.MeasureText(control.Text, font, new Size(control.Width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
        return measured.Height <= control.Height + 2 && measured.Width <= control.Width + 1;
    }
    private static string TvPreferences { get { return Path.Combine(LauncherDataFolder, "launcher-tv.txt"); } }
    private static string GpuFailedFile { get { return Path.Combine(Gt1DataFolder, "gpu-failed.txt"); } }
    /// <summary>
    /// Deletes the stored GPU speed result, if any. Errors are ignored, and the result is simply
    /// left in place.
    /// </summary>
    private static void ForgetGpuSpeedCheck() {
        try { string probe = Path.Combine(Gt1DataFolder, "perf-gpu.txt"); if (File.Exists(probe)) File.Delete(probe); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
