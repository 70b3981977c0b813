/*
 * Draws the decorative side bezels, places an FPS badge over the game output, switches the
 * dashboard between a borderless full-screen window and its saved window, moves keyboard focus
 * into the game window, steps through the session menu from numeric navigation codes, and builds
 * the live panel. The live panel's timer reads the game window's title on each tick. It splits off
 * an optional driver tag and passes the rest to UpdateFpsBadge, to the aspect check that updates
 * sessionAspect and relays the game, and to the status label and its tooltip. Most members do
 * nothing while activeWindow is zero. The badge is created only in PositionFpsBadge, so
 * UpdateFpsBadge has no effect until that method has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed partial class Launcher : Form {
    private static void PaintBezel(Graphics g, Rectangle r, bool left, string style, int game) {
        // An empty rectangle returns before the graphics state is saved, so there is no state to
        // restore on that path.
        if (r.Width < 1 || r.Height < 1) return;
        // Every size in the styles scales against a 1080-pixel-tall bezel: for a height of 540, s
        // is 0.5, so the dash spacing of 60 * s becomes 30 pixels.
        float s = r.Height / 1080f;
        // Saving the state first lets the clip and antialiasing set here be undone by the Restore
        // at the end, leaving the caller's Graphics as it was.
        GraphicsState state = g.Save();
        g.SetClip(r);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        switch (style) {
            case "pista":
                FillVertical(g, r, 0f, Color.FromArgb(29, 71, 173), 0.55f, Color.FromArgb(13, 37, 99), 1f, Color.FromArgb(4, 11, 34));
                Sheen(g, r, left, 36);
                // The centre dashes start 66% of the way down and repeat every 60 * s; each is 8 *
                // s wide and 34 * s tall and centred on the bezel's midline.
                using (SolidBrush dash = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
                    for (float y = r.Top + r.Height * 0.66f; y < r.Bottom; y += 60 * s)
                        g.FillRectangle(dash, r.Left + r.Width / 2f - 4 * s, y, 8 * s, 34 * s);
                Stripe(g, r, left, s, 22, 8, Color.FromArgb(238, 241, 247));
                Stripe(g, r, left, s, 4, 16, BezelRed);
                Stripe(g, r, left, s, 0, 3, Color.FromArgb(5, 9, 20));
                // The left bezel gets the logo and the right one gets the wordmark, with the
                // offset of opposite sign on each side; the same split appears in every style.
                if (left) DrawBezelLogo(g, r, -12, s, game, null);
                else DrawWordmark(g, r, 12, s, Color.White, false, Color.FromArgb(230, BezelRed), null, null, Color.White, Color.FromArgb(115, 255, 255, 255));
                break;
            case "carbono":
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(24, 25, 29)), weave = new SolidBrush(Color.FromArgb(34, 36, 41))) {
                    g.FillRectangle(dark, r);
                    // The weave cell is at least 4 pixels. With s = 0.5, Round(6) gives 6-pixel
                    // squares.
                    int cell = Math.Max(4, (int)Math.Round(12 * s));
                    // Only cells where row + col is odd are filled, which forms a checkerboard
                    // over the dark base fill.
                    for (int y = r.Top, row = 0; y < r.Bottom; y += cell, row++)
                        for (int x = r.Left, col = 0; x < r.Right; x += cell, col++)
                            if (((row + col) & 1) == 1) g.FillRectangle(weave, x, y, cell, cell);
                }
                // The overlay runs from transparent at the top to black at alpha 140 at the
                // bottom, so the weave darkens downwards.
                FillVertical(g, r, 0f, Color.FromArgb(0, 0, 0, 0), 1f, Color.FromArgb(140, 0, 0, 0));
                // The brush rectangle reaches one pixel beyond the top and bottom so that the
                // gradient's end colours are not sampled right at the bezel edges.
                using (LinearGradientBrush rimBrush = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), Color.White, Color.White, 90f)) {
                    rimBrush.InterpolationColors = new ColorBlend(3) {
                        Colors = new[] { Color.FromArgb(217, 221, 229), Color.FromArgb(142, 149, 163), Color.FromArgb(199, 204, 214) },
                        Positions = new[] { 0f, 0.5f, 1f }
                    };
                    // The metal rim is at least 1 pixel wide. It sits on the right edge of the
                    // left bezel and on the left edge of the right bezel.
                    int rim = Math.Max(1, (int)Math.Round(10 * s));
                    g.FillRectangle(rimBrush, left ? r.Right - rim : r.Left, r.Top, rim, r.Height);
                }
                Stripe(g, r, left, s, 10, 8, left ? BezelBlue : BezelRed);
                if (left) DrawBezelLogo(g, r, -8, s, game, null);
                else DrawWordmark(g, r, 8, s, null, true, Color.FromArgb(150, 0, 0, 0), null, null, Color.FromArgb(213, 218, 228), Color.FromArgb(90, 213, 218, 228));
                break;
            case "neon":
                FillVertical(g, r, 0f, Color.FromArgb(12, 13, 28), 1f, Color.FromArgb(3, 3, 8));
                using (Pen grid = new Pen(Color.FromArgb(26, 90, 140, 255))) {
                    // s is always above zero here because heights under 1 returned early, so the
                    // grid step is positive and both loops end.
                    float step = 24 * s;
                    for (float x = r.Left; x < r.Right; x += step) g.DrawLine(grid, x, r.Top, x, r.Bottom);
                    for (float y = r.Top; y < r.Bottom; y += step) g.DrawLine(grid, r.Left, y, r.Right, y);
                }
                Color glow = left ? Color.FromArgb(70, 140, 255) : Color.FromArgb(255, 70, 110);
                GlowEdge(g, r, left, glow);
                // Three glow lines are drawn at alpha 153, 107 and 61. Each one sits 14 * s
                // further towards the middle from the 16% and 84% heights.
                for (int i = 0; i < 3; i++)
                    using (Pen line = new Pen(Color.FromArgb(153 - i * 46, glow), 2 * s)) {
                        float upper = r.Top + r.Height * 0.16f + i * 14 * s, lower = r.Top + r.Height * 0.84f - i * 14 * s;
                        g.DrawLine(line, r.Left + 20 * s, upper, r.Right - 20 * s, upper);
                        g.DrawLine(line, r.Left + 20 * s, lower, r.Right - 20 * s, lower);
                    }
                if (left) DrawBezelLogo(g, r, 0, s, game, null);
                else DrawWordmark(g, r, 0, s, Color.FromArgb(230, 20, 8, 16), false, null, Color.FromArgb(255, 122, 149), Color.FromArgb(255, 70, 110), Color.FromArgb(255, 179, 194), Color.FromArgb(153, 255, 70, 110));
                break;
            case "prata":
                FillVertical(g, r, 0f, Color.FromArgb(226, 228, 234), 0.6f, Color.FromArgb(185, 189, 199), 1f, Color.FromArgb(143, 148, 160));
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(13, 0, 0, 0)))
                    for (float y = r.Top; y < r.Bottom; y += 3f * Math.Max(1f, s))
                        g.FillRectangle(brush, r.Left, y, r.Width, Math.Max(1f, s));
                Stripe(g, r, left, s, 0, 6, Color.FromArgb(92, 97, 109));
                Stripe(g, r, left, s, 12, 6, BezelRed);
                if (left) DrawBezelLogo(g, r, -6, s, game, Color.FromArgb(42, 45, 54));
                else DrawWordmark(g, r, 6, s, null, false, Color.FromArgb(46, 0, 0, 0), null, null, Color.FromArgb(42, 45, 54), Color.FromArgb(90, 42, 45, 54));
                break;
            case "vermelho":
                FillVertical(g, r, 0f, Color.FromArgb(200, 22, 42), 0.6f, Color.FromArgb(125, 11, 23), 1f, Color.FromArgb(51, 4, 10));
                Sheen(g, r, left, 41);
                Stripe(g, r, left, s, 12, 14, Color.White);
                Stripe(g, r, left, s, 0, 6, Color.White);
                using (SolidBrush darkSquare = new SolidBrush(Color.FromArgb(17, 17, 17)), lightSquare = new SolidBrush(Color.FromArgb(242, 242, 242))) {
                    // The checkered band is four cells tall and sits on the bottom edge. Each
                    // square is drawn half a pixel larger so neighbouring antialiased squares
                    // overlap without showing seams.
                    float cell = 20 * s, y = r.Bottom - 4 * cell;
                    for (int row = 0; row < 4; row++)
                        for (int x = 0; r.Left + x * cell < r.Right; x++)
                            g.FillRectangle(((row + x) & 1) == 1 ? darkSquare : lightSquare, r.Left + x * cell, y + row * cell, cell + .5f, cell + .5f);
                }
                if (left) DrawBezelLogo(g, r, -12, s, game, Color.FromArgb(217, 10, 10, 14));
                else DrawWordmark(g, r, 12, s, Color.White, false, Color.FromArgb(115, 0, 0, 0), null, null, Color.White, Color.FromArgb(128, 255, 255, 255));
                break;
            case "arena":
                FillVertical(g, r, 0f, Color.FromArgb(17, 10, 20), 1f, Color.FromArgb(4, 2, 5));
                Color accent = left ? Color.FromArgb(47, 107, 255) : Color.FromArgb(232, 33, 58);
                // The slanted lines are spaced 46 * s apart. Each rises by 0.6 of the bezel width
                // from left to right, so lines that start below the bottom edge still cross the
                // panel. Every third line is brighter and three times as thick.
                for (int i = -10; i < 40; i++) {
                    float y = r.Top + i * 46 * s;
                    using (Pen p = new Pen(Color.FromArgb(i % 3 == 0 ? 56 : 20, accent), (i % 3 == 0 ? 3 : 1) * s))
                        g.DrawLine(p, r.Left, y, r.Right, y - r.Width * 0.6f);
                }
                GlowEdge(g, r, left, left ? Color.FromArgb(70, 140, 255) : Color.FromArgb(255, 60, 80));
                if (left) DrawBezelLogo(g, r, 0, s, game, null);
                else DrawWordmark(g, r, 0, s, null, false, null, null, Color.FromArgb(255, 255, 255), Color.FromArgb(232, 234, 242), Color.FromArgb(90, 232, 234, 242));
                break;
            default:
                FillVertical(g, r, 0f, OverlayTop, 1f, OverlayBottom);
                // The default stripe ignores s and is 4 pixels wide, or narrower if the bezel
                // itself is narrower.
                Stripe(g, r, left, 1f, 0, Math.Min(4, r.Width), left ? PoleBlue : PoleRed);
                if (left) DrawBezelLogo(g, r, 0, s, game, null);
                else DrawWordmark(g, r, 0, s, null, false, null, null, null, Color.FromArgb(195, 202, 216), Color.FromArgb(90, 195, 202, 216));
                break;
        }
        // Restoring here undoes the clip and smoothing mode set above for every style, including
        // the default.
        g.Restore(state);
    }

    private void UpdateFpsBadge(string info) {
        if (fpsBadge == null) return;
        // The figure must come before " fps" and be non-empty, so a title that starts with " fps"
        // is ignored.
        int end = info.IndexOf(" fps", StringComparison.Ordinal);
        double output;
        // A missing, unparsable or zero figure leaves the previous text in place. For example,
        // "59.94 fps" becomes "59.9 FPS", using the current culture's decimal separator.
        if (end > 0 && double.TryParse(info.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out output) && output > 0) fpsBadge.Text = output.ToString("0.0") + " FPS";
    }
    private void PositionFpsBadge(Rectangle output) {
        if (!showFps.Checked || activeWindow == IntPtr.Zero) return;
        // Created on demand, only once the badge is first needed.
        if (fpsBadge == null) {
            fpsBadge = new FpsBadge { Text = "— FPS", BackColor = Surface, ForeColor = Color.White, Size = new Size(ScaleForDpi(91), ScaleForDpi(27)), Font = new Font("Consolas", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, TabStop = false, AccessibleName = "FPS de saída" };
            gameView.Controls.Add(fpsBadge);
        }
        // Index 0 of fpsPosition, like any index that is neither 1 nor 2, keeps the badge at the
        // top-left corner of the output, inset by the margin.
        int margin = ScaleForDpi(12); int left = output.Left + margin, top = output.Top + margin;
        if (fpsPosition.SelectedIndex == 1) {
            left = output.Right - fpsBadge.Width - margin;
            // The menu button's screen rectangle is converted into gameView client coordinates so
            // it can be compared with the badge position.
            Rectangle menu = gameView.RectangleToClient(sessionMenu.RectangleToScreen(sessionMenu.ClientRectangle));
            // In full screen, a top-right badge that would overlap the session menu button is
            // moved to 8 pixels below it.
            if (fullscreen && menu.IntersectsWith(new Rectangle(left, top, fpsBadge.Width, fpsBadge.Height))) top = menu.Bottom + 8;
        } else if (fpsPosition.SelectedIndex == 2) {
            // Bottom-centre placement: for an output 800 wide and a badge 91 wide, the badge
            // starts 354 pixels in from the output's left edge.
            left = output.Left + (output.Width - fpsBadge.Width) / 2;
            top = output.Bottom - fpsBadge.Height - margin;
        }
        // Negative coordinates are clamped to zero so the badge stays inside gameView's client
        // area.
        fpsBadge.Location = new Point(Math.Max(0, left), Math.Max(0, top));
        // Raise the badge to the top of the z-order without moving, sizing or activating it.
        SetWindowPos(fpsBadge.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }
    private void ToggleDashboardFullscreen() {
        if (dashboardFullscreen) {
            dashboardFullscreen = false;
            // The window goes back to Normal before the saved bounds are assigned, so those bounds
            // apply to the visible window. The saved state is applied only afterwards, so a
            // maximized window restores to its earlier normal size.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = dashboardBounds;
            WindowState = dashboardWindowState;
            dashboardFullscreenButton.Text = Translate("Tela cheia  F11");
        } else {
            Screen screen = Screen.FromControl(this);
            dashboardWindowState = WindowState;
            // When the window is maximized or minimized, RestoreBounds holds its normal-size
            // rectangle, and that rectangle is what leaving full screen puts back.
            dashboardBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dashboardFullscreen = true;
            // The window is forced to Normal before it is made borderless and given the screen
            // bounds, so a maximized window still covers the whole screen, taskbar included.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen.Bounds;
            dashboardFullscreenButton.Text = Translate("Sair da tela cheia");
        }
    }
    private void FocusGame() {
        if (activeWindow == IntPtr.Zero) return;
        // SetFocus acts only on windows tied to the calling thread's input queue. When the game
        // window belongs to another thread, that thread's input is attached for the duration of
        // the call.
        uint current = GetCurrentThreadId(), target = GetWindowThreadProcessId(activeWindow, IntPtr.Zero);
        if (target == current) { SetFocus(activeWindow); return; }
        // A thread id of zero means the window lookup failed, and a failed attach is also left
        // without focusing.
        if (target == 0 || !AttachThreadInput(current, target, true)) return;
        // The finally block detaches the input queues even if SetFocus throws, so the two threads
        // do not stay linked.
        try { SetFocus(activeWindow); } finally { AttachThreadInput(current, target, false); }
    }
    /// <summary>
    /// Codes: 0 selects the first item, 1 the previous one, 2 the next one, 3 opens or runs the
    /// selected item, and 4 goes back one level or closes the menu. Other codes do nothing.
    /// </summary>
    private void MenuNavigate(int code) {
        if (!sessionActions.Visible) return;
        ToolStripDropDown menu = sessionActions;
        // Descends into whichever submenu is open at each level, so navigation acts on the deepest
        // visible dropdown.
        for (ToolStripMenuItem open; (open = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.HasDropDownItems && i.DropDown.Visible)) != null; ) menu = open.DropDown;
        // Disabled and hidden items are left out, so selection skips them and wraps only over
        // items that can be chosen.
        List<ToolStripMenuItem> items = menu.Items.OfType<ToolStripMenuItem>().Where(i => i.Enabled && i.Available).ToList();
        if (items.Count == 0) return;
        int current = items.FindIndex(i => i.Selected);
        if (code == 0) items[0].Select();
        else if (code == 1 || code == 2) items[(current < 0 ? 0 : current + (code == 2 ? 1 : items.Count - 1)) % items.Count].Select();
        else if (code == 3) {
            // With nothing selected, activation acts on the first item.
            ToolStripMenuItem item = items[Math.Max(0, current)];
            // A leaf item closes the whole menu before its click runs, and focus then goes back to
            // the game.
            if (item.HasDropDownItems) { item.ShowDropDown(); ToolStripMenuItem first = item.DropDown.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Enabled && i.Available); if (first != null) first.Select(); }
            else { sessionActions.Close(); item.PerformClick(); if (activeWindow != IntPtr.Zero) FocusGame(); }
        } else if (code == 4) {
            ToolStripMenuItem owner = menu.OwnerItem as ToolStripMenuItem;
            // In a submenu, going back closes it and re-selects its parent item. At the root level
            // the menu closes.
            if (!ReferenceEquals(menu, sessionActions) && owner != null) { owner.HideDropDown(); owner.Select(); }
            else sessionActions.Close();
        }
    }
    /// <summary>
    /// Opening the menu resets the idle clock. If the chrome is hidden, it is shown and laid out
    /// again before the menu is anchored to the session button. The menu opens below and to the
    /// left of the button's bottom-right corner.
    /// </summary>
    private void OpenSessionMenu() { if (activeWindow == IntPtr.Zero) return; if (sessionActions.Visible) { sessionActions.Close(); return; } idleSince = DateTime.Now; if (chromeHidden) { chromeHidden = false; LayoutGame(); } sessionActions.Show(sessionMenu, new Point(sessionMenu.Width, sessionMenu.Height), ToolStripDropDownDirection.BelowLeft); }
    private static int LivePanelWidth { get { return ScaleForDpi(300); } }
    private void BuildLivePanel() {
        AddLocalizedPanelPlate("Painel de jogo", 14, 188, 29, 15, Color.Empty);
        StyleButton(liveMove, "✥", 211, 14, 32, 29, Card); liveMove.AccessibleName = "Mudar a posição do painel";
        // Each click advances the panel position by one and wraps back to zero after the last
        // entry in PanelPositions.
        liveMove.Click += delegate { panelPosition.SelectedIndex = (panelPosition.SelectedIndex + 1) % PanelPositions.Length; FocusGame(); }; tip.SetToolTip(liveMove, Translate("Mudar a posição do painel")); livePanel.Controls.Add(liveMove);
        StyleButton(liveClose, "×", 249, 14, 32, 29, Card); liveClose.AccessibleName = "Fechar o painel";
        liveClose.Click += delegate { if (overlayOpen) ToggleLivePanel(); }; tip.SetToolTip(liveClose, Translate("Fechar o painel")); livePanel.Controls.Add(liveClose);
        StyleLabel(liveStatus, Translate("Aguardando o jogo"), 15, 46, 266, 23, 10, Color.FromArgb(173, 185, 204), false); liveStatus.BackColor = Color.Transparent; livePanel.Controls.Add(liveStatus);
        AddLocalizedPanelPlate("VÍDEO", 74, 266, 34, 11, Color.FromArgb(173, 185, 204));
        StyleButton(liveAspect, LiveAspects[0], 15, 111, 266, 34, Card); liveAspect.Font = new Font("Segoe UI", 10f);
        liveAspectMenu.Renderer = new ToolStripProfessionalRenderer(new LauncherMenuColors());
        // The aspect menu is rebuilt on every click. Disposing an item removes it from the
        // collection, so the loop ends once the list is empty.
        liveAspect.Click += delegate {
            while (liveAspectMenu.Items.Count > 0) liveAspectMenu.Items[0].Dispose();
            // The last aspect entry is listed only when sessionGt2 is set.
            for (int i = 0; i < (sessionGt2 ? LiveAspects.Length : LiveAspects.Length - 1); i++) {
                int selected = i;
                ToolStripMenuItem item = new ToolStripMenuItem(Translate(LiveAspects[i])) { Checked = i == sessionAspect, ForeColor = Color.White };
                item.Click += delegate {
                    // Choosing an entry sends command 14 once and then command 7 as many times as
                    // the entry's index. For example, index 2 sends 14, 7, 7.
                    SendGameCommand(14, 0);
                    for (int step = 0; step < selected; step++) SendGameCommand(7, 0);
                    FocusGame();
                };
                liveAspectMenu.Items.Add(item);
            }
            liveAspectMenu.Show(liveAspect, new Point(0, liveAspect.Height));
        };
        livePanel.Controls.Add(liveAspect);
        LiveCommand("PGXP", 8, 15, 152, 128);
        LiveCommand("Dithering", 9, 151, 152, 130);
        LiveCommand("Escala inteira", 12, 15, 192, 266);
        LiveCommand("Recortar bordas", 15, 15, 232, 266);
        AddLocalizedPanelPlate("SESSÃO", 275, 266, 34, 11, Color.FromArgb(173, 185, 204));
        LiveCommand("Pausa", 1, 15, 312, 128);
        LiveCommand("Avanço rápido", 2, 151, 312, 130);
        LiveCommand("Salvar estado", 3, 15, 352, 128);
        LiveCommand("Carregar", 4, 151, 352, 130);
        LiveCommand("Próximo slot", 5, 15, 392, 266);
        StyleLabel(volumeLabel, "Volume · 100%", 15, 438, 266, 24, 10, Color.White, false); volumeLabel.BackColor = Color.Transparent;
        livePanel.Controls.Add(new RaceDivider { Bounds = new Rectangle(15, 431, 266, 1) }); livePanel.Controls.Add(volumeLabel);
        volume.Bounds = new Rectangle(15, 464, 266, 28); volume.AccessibleName = "Volume do jogo";
        // Every slider change updates the label and sends command 13 with the new value.
        volume.ValueChanged += delegate { volumeLabel.Text = string.Format(Translate("Volume · {0}%"), volume.Value); SendGameCommand(13, volume.Value); };
        livePanel.Controls.Add(volume);
        livePanel.Controls.Add(new RaceDivider { Bounds = new Rectangle(15, 501, 266, 1) });
        StyleButton(liveBezelButton, "Moldura lateral", 15, 508, 266, 34, Card); liveBezelButton.AccessibleName = "Selecionar moldura lateral"; liveBezelButton.Font = new Font("Segoe UI", 10f);
        liveBezelMenu.Renderer = new ToolStripProfessionalRenderer(new LauncherMenuColors()); liveBezelMenu.ForeColor = Color.White;
        // The bezel menu is refilled on every opening and opens upwards from the button's top-left
        // corner.
        liveBezelButton.Click += delegate { FillBezelMenu(liveBezelMenu.Items); liveBezelMenu.Show(liveBezelButton, new Point(0, 0), ToolStripDropDownDirection.AboveRight); }; livePanel.Controls.Add(liveBezelButton);
        UpdateLiveBezelLabel();
        // The minimum scroll height keeps the lower controls reachable when the panel is shorter
        // than its content.
        livePanel.AutoScrollMinSize = new Size(0, ScaleForDpi(554));
        // FitText runs only after every child has been added, so it covers all of them.
        foreach (Control c in livePanel.Controls) FitText(c, MenuFont);
        liveStatus.AutoEllipsis = true;
        Controls.Add(livePanel); livePanel.Hide();
        StyleButton(overlayButton, "Painel", 0, 0, 75, 35, Card); overlayButton.Font = new Font("Segoe UI", 10f);
        overlayButton.Click += delegate { ToggleLivePanel(); }; gameToolbar.Controls.Add(overlayButton); overlayButton.Hide();
        overlayTimer.Tick += delegate {
            // The idle check runs on every tick, even when no game window is active.
            CheckIdleChrome();
            if (activeWindow == IntPtr.Zero) return;
            StringBuilder info = new StringBuilder(512);
            // The title is read into a 512-character buffer. Only titles that begin with the fixed
            // prefix are parsed.
            if (GetWindowText(activeWindow, info, info.Capacity) != 0 && info.ToString().StartsWith("Gran Turismo (static recomp) - ", StringComparison.Ordinal)) {
                string status = info.ToString().Substring("Gran Turismo (static recomp) - ".Length);
                string driverTitle = "";
                int driverTag = status.IndexOf(" | GT-DRAW:", StringComparison.Ordinal);
                if (driverTag >= 0) {
                    // The text after the driver tag is split into at most two parts, and the
                    // second part chooses the message. An empty second part gives no message, and
                    // any value the code does not recognise gives the generic one.
                    string[] driver = status.Substring(driverTag + " | GT-DRAW:".Length).Split(new char[] { '|' }, 2);
                    if (driver.Length > 1) driverTitle = driver[1] == "scale" ? "Escala reduzida por falta de memória gráfica." : driver[1] == "reset" ? "O driver reiniciou. Desenho transferido para a CPU." : driver[1] == "blocked" ? "GPU desativada após uma falha anterior." : driver[1].Length == 0 ? "" : "GPU indisponível. Consulte gt.log.";
                    // The status is cut off at the driver tag, so the FPS and aspect parsing below
                    // never sees driver text.
                    status = status.Substring(0, driverTag);
                }
                UpdateFpsBadge(status);
                Match detail = System.Text.RegularExpressions.Regex.Match(status, " fps - (4:3|16:9|fill|21:9) - ");
                // The aspect text maps to an index: 4:3 is 0, 16:9 is 1, 21:9 is 3 and fill is 2.
                // The menu and layout are refreshed only when that index changes.
                if (detail.Success) { string aspect = detail.Groups[1].Value; int index = aspect == "4:3" ? 0 : aspect == "16:9" ? 1 : aspect == "21:9" ? 3 : 2; if (sessionAspect != index) { sessionAspect = index; RefreshLiveAspect(); LayoutGame(); } }
                string localizedSession = DescribeSession(status), notice = TranslateSessionNotice(status);
                // A session notice, when there is one, takes the label's place instead of the
                // session description. The tooltip keeps both.
                liveStatus.Text = notice.Length == 0 ? localizedSession : notice;
                string tooltip = notice.Length == 0 ? localizedSession : localizedSession + "\n" + notice;
                if (driverTitle.Length != 0) tooltip += "\n" + Translate(driverTitle);
                // The tooltip is reassigned only when its text changes, so it is not reset on
                // every tick.
                if (tip.GetToolTip(liveStatus) != tooltip) tip.SetToolTip(liveStatus, tooltip);
            }
        };
    }
}
