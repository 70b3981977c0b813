/*
 * Hosts a running game inside the launcher window and lets a controller drive the launcher's own
 * pages. LayoutGame splits the client area into the game view, an optional side panel and a
 * toolbar, fits the game viewport to the chosen aspect and moves the game window onto it.
 * PaintClassicBezels then fills the strips beside that viewport, so the layout has to run before
 * the paint. A timer reads the controllers each tick, works out new presses and auto-repeat, and
 * routes them to the home picture, the TV handler or settings navigation. On settings pages, four
 * thin panels draw a focus ring around the current control. Commands go to the game window as
 * posted messages, and most of this code does nothing while activeWindow is zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    /// <summary>
    /// Splits on " - " into at most seven fields, so a notice in the seventh field keeps any " - "
    /// of its own. Input with fewer than seven fields, or a notice that isn't recognised, gives "",
    /// so callers can treat an empty result as nothing to show. Example: "a - b - c - d - e - f -
    /// saved slot 3" gives field six "saved slot 3". The regex then sets group 1 to "saved slot"
    /// and group 2 to "3", and the result is the translated "Estado {0} salvo." with 3 filled in.
    /// </summary>
    private static string TranslateSessionNotice(string data)
    {
        string[] sessionFields = data.Split(new[] { " - " }, 7, StringSplitOptions.None);
        if (sessionFields.Length < 7)
        {
            return "";
        }
        string notice = sessionFields[6];
        if (notice == "save states are not available (see the log)")
        {
            return Translate("Estados rápidos indisponíveis. Consulte o log.");
        }
        if (notice.StartsWith("save failed:", StringComparison.Ordinal))
        {
            return Translate("Não foi possível salvar o estado. Consulte o log.");
        }
        // Anchored only at the start, so text after the slot number is ignored. Either groups 1
        // and 2 match, or group 3 matches alone.
        Match sessionNotice = Regex.Match(notice, "^(?:(saved slot|loaded slot|cannot load slot) (\\d+)|slot (\\d+) is empty)");
        if (sessionNotice.Success)
        {
            string kind = sessionNotice.Groups[1].Value;
            // Group 1 is empty when the "slot N is empty" alternative matched, so that case takes
            // the last format.
            string format = kind == "saved slot" ? "Estado {0} salvo." :
                kind == "loaded slot" ? "Estado {0} carregado." :
                kind == "cannot load slot" ? "Não foi possível carregar o estado {0}. Consulte o log." :
                "O estado {0} está vazio.";
            string slot = sessionNotice.Groups[2].Success ? sessionNotice.Groups[2].Value : sessionNotice.Groups[3].Value;
            return string.Format(Translate(format), slot);
        }
        if (notice == "RetroAchievements: falha no login")
        {
            return "RetroAchievements: " + Translate("Falha no login.");
        }
        if (notice == "RetroAchievements: falha ao carregar conquistas")
        {
            return "RetroAchievements: " + Translate("Falha ao carregar conquistas.");
        }
        if (notice == "RetroAchievements: falha na sincronização")
        {
            return "RetroAchievements: " + Translate("Falha na sincronização.");
        }
        return "";
    }
    /// <summary>
    /// Needs at least four " - " fields: field 1 is the render mode, field 2 the resolution and
    /// field 3 the save state. Example: "x - fill - 1920x1080 (2x) - slot 1" becomes the translated
    /// "Tela preenchida · 1920×1080 · Slot 1". The resolution keeps only the text before its first
    /// space.
    /// </summary>
    private static string DescribeSession(string data)
    {
        string[] parts = data.Split(new[] { " - " }, StringSplitOptions.None);
        if (parts.Length < 4)
        {
            return Translate("Aguardando o jogo");
        }
        string rendering = parts[1] == "fill" ? Translate("Tela preenchida") : parts[1];
        string resolution = parts[2].Split(new[] { ' ' })[0].Replace("x", "×");
        string state = parts[3].Replace("slot", "Slot");
        return rendering + " · " + resolution + " · " + state;
    }

    /// <summary>
    /// An empty accent color means a plain white label. Any other accent colors the text, pushes it
    /// down 5 pixels and draws a one-pixel rule across the top on every paint, disposing the pen
    /// each time.
    /// </summary>
    private Control PanelPlate(string text, int y, int width, int height, int fontSize, Color accent)
    {
        Label plate = LabelAt(text, 15, y, width, height, fontSize, Color.White, true);
        plate.BackColor = Color.Transparent;
        if (!accent.IsEmpty)
        {
            plate.ForeColor = accent;
            plate.Padding = new Padding(0, 5, 0, 0);
            plate.Paint += (sender, e) =>
            {
                using (Pen rule = new Pen(Color.FromArgb(89, 100, 118)))
                {
                    e.Graphics.DrawLine(rule, 0, 0, plate.Width - 1, 0);
                }
            };
        }
        return plate;
    }

    /// <summary>
    /// Builds an octagon whose corners are cut back by cut pixels on each axis, and the caller owns
    /// and disposes the path. Example: area (0,0,100,40) with cut 8 gives the points (8,0), (92,0),
    /// (100,8), (100,32), (92,40), (8,40), (0,32), (0,8).
    /// </summary>
    private static GraphicsPath RaceOutline(Rectangle area, int cut)
    {
        GraphicsPath path = new GraphicsPath();
        path.AddPolygon(new[]
        {
            new Point(area.Left + cut, area.Top),
            new Point(area.Right - cut, area.Top),
            new Point(area.Right, area.Top + cut),
            new Point(area.Right, area.Bottom - cut),
            new Point(area.Right - cut, area.Bottom),
            new Point(area.Left + cut, area.Bottom),
            new Point(area.Left, area.Bottom - cut),
            new Point(area.Left, area.Top + cut)
        });
        return path;
    }

    /// <summary>
    /// In a GT2 session a non-empty gt2Bezel counts as a bezel. Otherwise any bezelChoice index
    /// above 0 does, so index 0 reads as no bezel.
    /// </summary>
    private void UpdateLiveBezelLabel()
    {
        bool bezel = sessionGt2 ? gt2Bezel != "" : bezelChoice.SelectedIndex > 0;
        liveBezelButton.Text = Translate("Moldura lateral");
        liveBezelButton.CheckedIndicator = bezel;
        liveBezelButton.Invalidate();
        tip.SetToolTip(liveBezelButton, (sessionGt2 ? TvBezelName(gt2Bezel) : bezelChoice.Text) + " · " + Translate("4:3, 16:9 ou 21:9"));
    }

    private void RefreshLiveAspect()
    {
        // sessionAspect is used directly as an index into LiveAspects.
        liveAspect.Text = Translate(LiveAspects[sessionAspect]);
        liveAspect.AccessibleName = Translate("Proporção") + " · " + liveAspect.Text;
    }

    /// <summary>
    /// Rebuilt each time the bezel submenu opens, so the check marks follow the current choice.
    /// </summary>
    private void FillBezelMenu(ToolStripItemCollection items)
    {
        // Disposing a ToolStripItem removes it from its owning collection, so items[0] is always
        // the next remaining item and the loop ends once the collection is empty.
        while (items.Count != 0)
        {
            items[0].Dispose();
        }
        if (sessionGt2)
        {
            foreach (string choice in TvBezelChoices(2))
            {
                ToolStripMenuItem item = new ToolStripMenuItem(Translate(TvBezelName(choice))) { Checked = choice == gt2Bezel, ForeColor = Color.White };
                // Saves first, then updates the label and lays out again, because the viewport
                // size depends on UseClassicBezels. The invalidate repaints the side strips.
                item.Click += (s, e) =>
                {
                    gt2Bezel = choice;
                    SaveTvPreferences();
                    UpdateLiveBezelLabel();
                    LayoutGame();
                    gameView.Invalidate();
                    FocusGame();
                };
                items.Add(item);
            }
            return;
        }
        for (int i = 0; i < bezelChoice.Items.Count; i++)
        {
            // Copy the loop index so each click handler keeps its own choice.
            int index = i;
            ToolStripMenuItem choice = new ToolStripMenuItem(Translate(bezelChoice.Items[i].ToString())) { Checked = i == bezelChoice.SelectedIndex, ForeColor = Color.White };
            // Only sets the combo box's index; whatever reacts to that change applies the bezel.
            choice.Click += (s, e) => { bezelChoice.SelectedIndex = index; FocusGame(); };
            items.Add(choice);
        }
    }

    /// <summary>
    /// Keeps the untranslated title in localizedPanelLabels, keyed by the button, and replaces the
    /// font that StyleButton set. A click posts the command with value 0.
    /// </summary>
    private void LiveCommand(string title, int command, int x, int y, int width)
    {
        LauncherButton button = new LauncherButton { RacePanel = true };
        StyleButton(button, title, x, y, width, 34, Card);
        localizedPanelLabels.Add(button, title);
        button.Font = new Font("Segoe UI", 10F);
        button.Click += (s, e) => { SendGameCommand(command, 0); FocusGame(); };
        livePanel.Controls.Add(button);
    }

    /// <summary>
    /// Posts without waiting for the game to handle the message. Command goes in wParam and value
    /// in lParam, and nothing is sent while no game window is active.
    /// </summary>
    private void SendGameCommand(int command, int value)
    {
        if (activeWindow != IntPtr.Zero)
        {
            PostMessage(activeWindow, 32810u, new IntPtr(command), new IntPtr(value));
        }
    }

    /// <summary>
    /// Acts only when the internal scale is 8, gt.log exists and the log contains the slow-8x
    /// marker. The scale then drops to 4, output filter index 2 falls back to 1, and preferences
    /// are saved. I/O and access errors end the check quietly.
    /// </summary>
    private void CheckEightTimesFallback(string workingFolder)
    {
        try
        {
            string log = Path.Combine(workingFolder, "gt.log");
            // Math.Max maps an unselected combo box (index -1) to the first scale.
            if (InternalScales[Math.Max(0, scale.SelectedIndex)] != 8 || !File.Exists(log))
            {
                return;
            }
            if (!File.ReadAllText(log).Contains("8x internal resolution is too slow"))
            {
                return;
            }
            scale.SelectedIndex = Array.IndexOf(InternalScales, 4);
            if (outputFilter.SelectedIndex == 2)
            {
                outputFilter.SelectedIndex = 1;
            }
            SavePreferences();
            status.Text = Translate("O 8× ficou lento neste computador. A resolução interna passou para 4× com FSR 1.");
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
    }

    private void ToggleLivePanel()
    {
        if (activeWindow != IntPtr.Zero)
        {
            // Flips the panel flag and lays out again; the flag is read by LayoutGame.
            overlayOpen = !overlayOpen;
            LayoutGame();
            FocusGame();
        }
    }

    /// <summary>
    /// Hides the mouse pointer when a controller is used on a menu screen (no game running, or game
    /// settings open) while the form has focus, and remembers where the pointer was.
    /// padCursorHidden keeps Hide and Show paired.
    /// </summary>
    private void PadCursor(bool controllerUsed)
    {
        bool menus = activeWindow == IntPtr.Zero || gameSettingsOpen;
        if (controllerUsed && !padCursorHidden && ContainsFocus && menus)
        {
            Cursor.Hide();
            padCursorHidden = true;
            padCursorAt = Cursor.Position;
            return;
        }
        if (padCursorHidden)
        {
            Point now = Cursor.Position;
            // Shows the pointer again when the mouse has moved more than 20 pixels in summed X
            // plus Y distance, or the form lost focus. Example: 15 right and 10 down totals 25, so
            // the pointer returns.
            if (Math.Abs(now.X - padCursorAt.X) + Math.Abs(now.Y - padCursorAt.Y) > 20 || !ContainsFocus)
            {
                Cursor.Show();
                padCursorHidden = false;
            }
        }
    }

    private void StartControllerNavigation()
    {
        navigationTimer.Tick += (sender, e) =>
        {
            int now = ReadControllers();
            // Keeps only the buttons that are down now and were up on the last tick, so a held
            // button counts once.
            int pressed = now & ~padHeld;
            int ticks = Environment.TickCount;
            // Auto-repeat: while a direction stays held with no new direction press, the held
            // directions count as pressed again once the repeat time is reached. The next repeat
            // follows 110 ms later. Comparing by subtraction stays correct across TickCount
            // wrap-around.
            if ((now & PadDirections) != 0 && (pressed & PadDirections) == 0 && ticks - padRepeatAt >= 0)
            {
                pressed |= now & PadDirections;
                padRepeatAt = ticks + 110;
            }
            // A fresh direction press delays the first repeat to 400 ms. Example: right pressed at
            // tick 1000 sets padRepeatAt to 1400. At 1400 it repeats and sets 1510, then 1620, and
            // so on.
            if ((pressed & PadDirections) != 0 && (padHeld & PadDirections) == 0)
            {
                padRepeatAt = ticks + 400;
            }
            padHeld = now;
            // While set, the disc-region callback gets every tick's presses, including zero, and
            // no other handling runs.
            if (discRegionController != null)
            {
                discRegionController(pressed);
                return;
            }
            PadCursor(pressed != 0);
            // Hides the focus ring once the mouse has moved more than 20 pixels on either axis
            // since the last pad input, but only after 400 ms without pad input.
            if (focusRing != null && focusRing[0].Visible && padLastInput != 0 && ticks - padLastInput > 400)
            {
                Point mouse = Cursor.Position;
                if (Math.Abs(mouse.X - padMouse.X) > 20 || Math.Abs(mouse.Y - padMouse.Y) > 20)
                {
                    HideFocusRing();
                }
            }
            // Ignores the pad when nothing is new, the form lacks focus, or a game is running or
            // the launcher is busy, unless game settings are open. The focus ring is still
            // refreshed in those cases.
            if (pressed == 0 || !ContainsFocus || (activeWindow != IntPtr.Zero || busy) && !gameSettingsOpen)
            {
                UpdateFocusRing();
                return;
            }
            padLastInput = ticks;
            padMouse = Cursor.Position;
            if (currentPage == 0)
            {
                pictureHome.Device(padDevice, padModel);
                pictureHome.Pad(pressed);
            }
            else
            {
                // The TV handler gets the first chance, and settings navigation runs only when it
                // returns false.
                if (!TvHandlePad(pressed))
                {
                    NavigateSettings(pressed);
                }
            }
        };
        navigationTimer.Start();
    }

    /// <summary>
    /// Walks the current page depth-first with an explicit stack. It collects visible, enabled
    /// interactive controls and descends only into non-interactive containers, so hidden or
    /// disabled containers drop their whole subtree. Sorting uses 12-pixel screen rows, then X.
    /// Example: controls at Y 100 and 107 share row 8 and are ordered left to right, while Y 108
    /// falls in row 9.
    /// </summary>
    private List<Control> SettingControls()
    {
        List<Control> controls = new List<Control>();
        Stack<Control> pending = new Stack<Control>();
        pending.Push(pages[currentPage]);
        while (pending.Count > 0)
        {
            Control parent = pending.Pop();
            foreach (Control child in parent.Controls)
            {
                if (!child.Visible || !child.Enabled)
                {
                    continue;
                }
                if (child is Button || child is CheckBox || child is ComboBox || child is TrackBar || child is RadioButton || child is ListBox)
                {
                    controls.Add(child);
                }
                else if (child.HasChildren)
                {
                    pending.Push(child);
                }
            }
        }
        return controls.OrderBy(c => c.PointToScreen(Point.Empty).Y / 12).ThenBy(c => c.PointToScreen(Point.Empty).X).ToList();
    }

    /// <summary>
    /// Follows nested ActiveControl links down to the innermost focused control. It returns null
    /// when that control isn't in the navigable list.
    /// </summary>
    private Control CurrentSetting(List<Control> controls)
    {
        Control active = ActiveControl;
        while (active is ContainerControl && ((ContainerControl)active).ActiveControl != null)
        {
            active = ((ContainerControl)active).ActiveControl;
        }
        return active != null && controls.Contains(active) ? active : null;
    }

    /// <summary>
    /// Focuses the control, scrolls an auto-scrolling page so the control is in view, then moves
    /// the ring onto it.
    /// </summary>
    private void FocusSetting(Control control)
    {
        if (control == null)
        {
            return;
        }
        control.Focus();
        ScrollableControl page = pages[currentPage];
        if (page != null && page.AutoScroll)
        {
            page.ScrollControlIntoView(control);
        }
        ringTarget = control;
        UpdateFocusRing();
    }

    private void FocusFirstSetting()
    {
        List<Control> controls = SettingControls();
        if (controls.Count > 0)
        {
            FocusSetting(controls[0]);
        }
    }

    private void NavigateSettings(int pressed)
    {
        List<Control> controls = SettingControls();
        Control current = CurrentSetting(controls);
        // Back first closes an open dropdown. Only when none is open does it clear the ring and
        // return to page 0.
        if ((pressed & PadBack) != 0)
        {
            ComboBox openChoice = current as ComboBox;
            if (openChoice != null && openChoice.DroppedDown)
            {
                openChoice.DroppedDown = false;
            }
            else
            {
                HideFocusRing();
                ShowPage(0);
            }
            return;
        }
        // PadPrevious and PadNext cycle the settings sections; the modulo wraps both ways, and adding
        // Length - 1 steps back by one without going negative.
        if ((pressed & (PadPrevious | PadNext)) != 0)
        {
            // A page that isn't in SettingsSections gives -1, which Math.Max treats as index 0, so
            // Next goes to the second section.
            int section = Array.IndexOf(SettingsSections, currentPage);
            int next = (Math.Max(0, section) + ((pressed & PadNext) != 0 ? 1 : SettingsSections.Length - 1)) % SettingsSections.Length;
            ShowPage(SettingsSections[next]);
            FocusFirstSetting();
            return;
        }
        if (controls.Count == 0)
        {
            return;
        }
        // With nothing focused yet, any direction or confirm press only focuses the first control.
        if (current == null)
        {
            FocusSetting(controls[0]);
            return;
        }
        int index = controls.IndexOf(current);
        ComboBox choice = current as ComboBox;
        TrackBar slider = current as TrackBar;
        // Left and right change the value of a choice, slider or list,
        // otherwise move only to a neighbor in the same 12-pixel row.
        if ((pressed & (PadLeft | PadRight)) != 0)
        {
            int direction = (pressed & PadRight) != 0 ? 1 : -1;
            if (choice != null && choice.Items.Count > 0)
            {
                // Clamps rather than wraps. Example: with 3 items at index 2, Right stays at 2.
                choice.SelectedIndex = Math.Max(0, Math.Min(choice.Items.Count - 1, choice.SelectedIndex + direction));
                UpdateFocusRing();
            }
            else if (slider != null)
            {
                // Steps by SmallChange, at least 1, clamped to the slider's range.
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, slider.Value + direction * Math.Max(1, slider.SmallChange)));
            }
            else if (current is ListBox list && list.Items.Count > 0)
            {
                list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + direction));
            }
            else
            {
                Point origin = current.PointToScreen(Point.Empty);
                int row = origin.Y / 12;
                int neighbor = index + direction;
                // The neighbor is the next control in the sorted list, so nothing happens at a
                // row's end or when the next control sits in another row.
                if (neighbor >= 0 && neighbor < controls.Count && controls[neighbor].PointToScreen(Point.Empty).Y / 12 == row)
                {
                    FocusSetting(controls[neighbor]);
                }
            }
        }
        else if ((pressed & (PadUp | PadDown)) != 0)
        {
            // With the dropdown open, up and down move its selection. Otherwise focus moves to the
            // previous or next control in reading order, stopping at the ends instead of wrapping.
            if (choice != null && choice.DroppedDown)
            {
                int direction = (pressed & PadDown) != 0 ? 1 : -1;
                choice.SelectedIndex = Math.Max(0, Math.Min(choice.Items.Count - 1, choice.SelectedIndex + direction));
            }
            else
            {
                int neighbor = (pressed & PadDown) != 0 ? Math.Min(controls.Count - 1, index + 1) : Math.Max(0, index - 1);
                FocusSetting(controls[neighbor]);
            }
        }
        else if ((pressed & PadConfirm) != 0)
        {
            // Confirm clicks buttons, toggles check boxes, selects radio buttons and opens or
            // closes dropdowns. It does nothing for sliders and list boxes.
            Button button = current as Button;
            CheckBox checkbox = current as CheckBox;
            RadioButton radio = current as RadioButton;
            if (button != null)
            {
                button.PerformClick();
            }
            else if (checkbox != null)
            {
                checkbox.Checked = !checkbox.Checked;
            }
            else if (radio != null)
            {
                radio.Checked = true;
            }
            else if (choice != null)
            {
                choice.DroppedDown = !choice.DroppedDown;
            }
            UpdateFocusRing();
        }
    }

    private void UpdateFocusRing()
    {
        if (focusRing == null)
        {
            return;
        }
        Control target = ringTarget;
        // The ring shows only on a settings page with no game running, and for a target that is
        // visible, on this form and still parented.
        bool visible = target != null && currentPage != 0 && activeWindow == IntPtr.Zero &&
            target.Visible && target.FindForm() == this && target.Parent != null;
        if (visible)
        {
            // Works in form client coordinates and grows the area by 4 pixels so the ring sits
            // just outside the control. The ring is hidden when the area no longer meets the page,
            // for example when the control is scrolled out of view.
            Rectangle area = RectangleToClient(target.RectangleToScreen(target.ClientRectangle));
            Rectangle page = RectangleToClient(pages[currentPage].RectangleToScreen(pages[currentPage].ClientRectangle));
            area.Inflate(4, 4);
            visible = area.IntersectsWith(page);
            if (visible)
            {
                // Four 3-pixel bars form the edges. Example: a control at (100,200) sized 80×24
                // becomes area (96,196,88,32). That gives top (96,196,88,3), bottom (96,225,88,3),
                // left (96,196,3,32) and right (181,196,3,32).
                focusRing[0].Bounds = new Rectangle(area.Left, area.Top, area.Width, 3);
                focusRing[1].Bounds = new Rectangle(area.Left, area.Bottom - 3, area.Width, 3);
                focusRing[2].Bounds = new Rectangle(area.Left, area.Top, 3, area.Height);
                focusRing[3].Bounds = new Rectangle(area.Right - 3, area.Top, 3, area.Height);
            }
        }
        foreach (Panel ring in focusRing)
        {
            if (ring.Visible != visible) ring.Visible = visible;
            // Brings a bar forward only when it isn't among the first four children, so the bars
            // stay above the page without being reordered on every call.
            if (visible && ring.Parent != null && ring.Parent.Controls.GetChildIndex(ring) > 3)
            {
                ring.BringToFront();
            }
        }
    }

    private void HideFocusRing()
    {
        ringTarget = null;
        UpdateFocusRing();
    }

    private void BuildFocusRing()
    {
        // Disabled panels take no input. UpdateFocusRing does nothing until these exist.
        focusRing = new Panel[4];
        for (int i = 0; i < 4; i++)
        {
            focusRing[i] = new Panel { BackColor = Color.FromArgb(64, 170, 255), Visible = false, Enabled = false };
            Controls.Add(focusRing[i]);
        }
    }

    private void BuildGameView()
    {
        gameView.Paint += PaintClassicBezels;
        Controls.Add(gameView);
        gameView.Visible = false;
        gameToolbar.BackColor = OverlayBottom;
        Controls.Add(gameToolbar);
        gameToolbar.Hide();
        StyleButton(fullButton, "Tela cheia  F11", 354, 7, 136, 35, Card);
        StyleButton(stopButton, "Fechar jogo", 497, 7, 100, 35, Card);
        fullButton.Font = stopButton.Font = new Font("Segoe UI", 10F);
        fullButton.Click += (s, e) => ToggleFullscreen();
        stopButton.Click += (s, e) => CloseGame();
        gameToolbar.Controls.Add(fullButton);
        gameToolbar.Controls.Add(stopButton);
        StyleLabel(gameNotice, "", 14, 11, 294, 36, 10, Muted, true);
        Controls.Add(gameNotice);
        StyleButton(sessionMenu, "Menu  Esc", 251, 7, 96, 35, Card);
        sessionMenu.Font = fullButton.Font;
        sessionMenu.Click += (s, e) => OpenSessionMenu();
        gameToolbar.Controls.Add(sessionMenu);
        sessionMenu.Hide();
        sessionActions.Renderer = new ToolStripProfessionalRenderer(new LauncherMenuColors());
        sessionActions.ForeColor = Color.White;
        // Posts command 18 with 1 when the session menu opens and with 0 when it closes.
        sessionActions.Opened += (s, e) => SendGameCommand(18, 1);
        sessionActions.Closed += (s, e) =>
        {
            SendGameCommand(18, 0);
            // Refocusing is deferred until close handling finishes. It happens only if the game
            // still runs, the menu wasn't reopened and settings weren't opened.
            BeginInvoke(new Action(() =>
            {
                if (activeWindow != IntPtr.Zero && !sessionActions.Visible && !gameSettingsOpen)
                {
                    FocusGame();
                }
            }));
        };
        sessionActions.Items.Add("Retomar jogo", null, (s, e) => sessionActions.Close());
        sessionActions.Items.Add("Configurações", null, (s, e) =>
        {
            sessionActions.Close();
            // Settings open only after the menu has finished closing.
            BeginInvoke(new Action(OpenGameSettings));
        });
        sessionActions.Items.Add("Alternar painel lateral", null, (s, e) => ToggleLivePanel());
        sessionActions.Items.Add("Alternar tela cheia  (F11)", null, (s, e) => ToggleFullscreen());
        ToolStripMenuItem bezelMenu = new ToolStripMenuItem("Moldura lateral") { ForeColor = Color.White };
        // Gives the submenu one item so it can open; FillBezelMenu replaces it on each opening.
        ToolStripMenuItem bezelLoading = new ToolStripMenuItem("Sem moldura");
        bezelMenu.DropDownItems.Add(bezelLoading);
        bezelMenu.DropDownOpening += (s, e) => FillBezelMenu(bezelMenu.DropDownItems);
        sessionActions.Items.Add(bezelMenu);
        sessionActions.Items.Add("Fechar jogo e voltar ao launcher", null, (s, e) => CloseGame());
        // Each item's Tag keeps its untranslated text, and Opening translates from the Tag every
        // time so text is never translated twice. Only the items added above get a Tag.
        foreach (ToolStripItem item in sessionActions.Items)
        {
            item.Tag = item.Text;
        }
        sessionActions.Opening += (s, e) =>
        {
            foreach (ToolStripItem item in sessionActions.Items)
            {
                item.Text = Translate(item.Tag as string);
            }
        };
        BuildLivePanel();
        gameNotice.Hide();
        fullButton.Visible = stopButton.Visible = false;
        Resize += (s, e) => LayoutGame();
        // Lets the form see keys before the focused child does.
        KeyPreview = true;
        KeyDown += (sender, e) =>
        {
            if (gameSettingsOpen)
            {
                return;
            }
            // Escape during a game leaves fullscreen first, and otherwise opens the session menu.
            // It then reaches the F11 check, which returns.
            if (e.KeyCode == Keys.Escape && activeWindow != IntPtr.Zero)
            {
                e.SuppressKeyPress = true;
                if (fullscreen)
                {
                    ToggleFullscreen();
                }
                else
                {
                    OpenSessionMenu();
                }
            }
            if (e.KeyCode != Keys.F11)
            {
                return;
            }
            e.SuppressKeyPress = true;
            // With no game running, F11 toggles dashboard fullscreen unless the launcher is busy.
            if (activeWindow != IntPtr.Zero) ToggleFullscreen();
            else if (!busy) ToggleDashboardFullscreen();
        };
    }

    protected override void WndProc(ref Message message)
    {
        // Title-bar messages are handled first and end processing.
        if (TitleBarMessage(ref message))
        {
            return;
        }
        // The message at this number reaches the achievement notice only while busy with a running
        // game. Otherwise it falls through to the base handler.
        if (message.Msg == 32797 && busy && activeWindow != IntPtr.Zero)
        {
            ShowAchievementNotice(message.WParam.ToInt32());
        }
        else if (message.Msg == 32791)
        {
            if (fullscreen)
            {
                ToggleFullscreen();
            }
            else
            {
                OpenSessionMenu();
            }
        }
        else if (message.Msg == 32793)
        {
            // While game settings are open this message is swallowed and never reaches the base
            // handler.
            if (gameSettingsOpen)
            {
                return;
            }
            bool opened = !sessionActions.Visible;
            OpenSessionMenu();
            // Calls MenuNavigate(0) only when this call actually opened the menu.
            if (opened && sessionActions.Visible)
            {
                MenuNavigate(0);
            }
        }
        else if (message.Msg == 32794)
        {
            MenuNavigate(message.WParam.ToInt32());
        }
        else if (message.Msg == 32790)
        {
            ToggleFullscreen();
        }
        else
        {
            base.WndProc(ref message);
        }
    }

    private void LayoutGame()
    {
        // Does nothing while the game view is hidden.
        if (!gameView.Visible)
        {
            return;
        }
        int top = CaptionHeight;
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        // The panel is shown when it is open, except in fullscreen with the chrome hidden. Panel
        // position 1 puts it on the left and anything else on the right.
        bool showPanel = overlayOpen && (!fullscreen || !chromeHidden);
        int position = Math.Max(0, panelPosition.SelectedIndex);
        livePanel.Visible = showPanel;
        overlayButton.Latched = showPanel;
        overlayButton.Invalidate();
        overlayButton.Visible = !fullscreen;
        gameToolbar.Visible = !fullscreen;
        // Windowed mode insets the content 12 pixels at the sides, 58 at the top and 12 at the
        // bottom, all scaled for DPI. Fullscreen uses the whole area below the caption.
        Rectangle content = fullscreen
            ? new Rectangle(0, top, width, height - top)
            : new Rectangle(ScaleForDpi(12), top + ScaleForDpi(58), Math.Max(1, width - ScaleForDpi(24)), Math.Max(1, height - top - ScaleForDpi(70)));
        if (showPanel)
        {
            int requestedTop = fullscreen ? top + ScaleForDpi(58) : content.Top;
            // The panel is at most 610 scaled pixels tall. The content keeps a 10-pixel gap from
            // the panel.
            int panelHeight = Math.Max(1, Math.Min(ScaleForDpi(610), content.Bottom - requestedTop - (fullscreen ? ScaleForDpi(12) : 0)));
            if (position == 1)
            {
                livePanel.Bounds = new Rectangle(content.Left + (fullscreen ? ScaleForDpi(10) : 0), requestedTop, LivePanelWidth, panelHeight);
                content = Rectangle.FromLTRB(livePanel.Right + ScaleForDpi(10), content.Top, content.Right, content.Bottom);
            }
            else
            {
                livePanel.Bounds = new Rectangle(content.Right - LivePanelWidth - (fullscreen ? ScaleForDpi(10) : 0), requestedTop, LivePanelWidth, panelHeight);
                content = Rectangle.FromLTRB(content.Left, content.Top, livePanel.Left - ScaleForDpi(10), content.Bottom);
            }
            livePanel.BringToFront();
        }
        if (fullscreen)
        {
            gameView.Bounds = new Rectangle(content.Left, content.Top, Math.Max(1, content.Width), Math.Max(1, content.Height));
            if (sessionMenu.Parent != this)
            {
                Controls.Add(sessionMenu);
            }
            sessionMenu.Location = new Point(width - sessionMenu.Width - 12, top + ScaleForDpi(12));
            sessionMenu.Visible = !chromeHidden;
            sessionMenu.BringToFront();
        }
        else
        {
            gameView.Bounds = new Rectangle(content.Left, content.Top, Math.Max(1, content.Width), Math.Max(1, content.Height));
            if (sessionMenu.Parent != gameToolbar)
            {
                gameToolbar.Controls.Add(sessionMenu);
            }
            // The toolbar is right-aligned and at most 728 wide, split into four columns with
            // 2-pixel gaps. Example: 728 gives columns of 179 at x 2, 183, 364 and 545, and the
            // last one is 181 wide so it ends at 726.
            int toolbarWidth = Math.Max(1, Math.Min(728, width - 24));
            gameToolbar.Bounds = new Rectangle(Math.Max(0, width - toolbarWidth - 12), top + ScaleForDpi(5), toolbarWidth, 49);
            gameToolbar.BringToFront();
            sessionMenu.Visible = true;
            int controlWidth = (toolbarWidth - 12) / 4;
            overlayButton.Bounds = new Rectangle(2, 3, controlWidth, 43);
            sessionMenu.Bounds = new Rectangle(4 + controlWidth, 3, controlWidth, 43);
            fullButton.Bounds = new Rectangle(6 + 2 * controlWidth, 3, controlWidth, 43);
            stopButton.Bounds = new Rectangle(8 + 3 * controlWidth, 3, toolbarWidth - 10 - 3 * controlWidth, 43);
            gameNotice.Width = Math.Max(1, Math.Min(294, gameToolbar.Left - gameNotice.Left - 8));
            gameNotice.Top = top + ScaleForDpi(11);
        }
        // Cleared first so that, with no game, painting skips the bezels.
        gameViewport = Rectangle.Empty;
        if (activeWindow != IntPtr.Zero)
        {
            Size target = gameView.ClientSize;
            if (UseClassicBezels)
            {
                // sessionAspect 0 is 4:3, 1 is 16:9 and 3 is 21:9; 2 never reaches this code
                // because UseClassicBezels excludes it.
                int aspectWidth = sessionAspect == 3 ? 21 : sessionAspect == 1 ? 16 : 4;
                int aspectHeight = sessionAspect == 0 ? 3 : 9;
                // The game keeps the width minus two twelfths, and its height comes from the
                // aspect ratio, capped by the view's height. Example: a 1200×700 view at 16:9
                // gives an inset of 1000, height min(700,562)=562 and width 999. Centered, that
                // places the game at (100,69).
                int inset = Math.Max(1, target.Width - 2 * (target.Width / 12));
                int scaledHeight = Math.Max(1, Math.Min(target.Height, inset * aspectHeight / aspectWidth));
                target = new Size(Math.Min(inset, Math.Max(1, scaledHeight * aspectWidth / aspectHeight)), scaledHeight);
            }
            gameViewport = new Rectangle((gameView.ClientSize.Width - target.Width) / 2, (gameView.ClientSize.Height - target.Height) / 2,
                target.Width, target.Height);
            MoveWindow(activeWindow, gameViewport.X, gameViewport.Y, gameViewport.Width, gameViewport.Height, true);
            PositionFpsBadge(gameViewport);
        }
        gameView.Invalidate();
    }

    private bool UseClassicBezels
    {
        // Never for aspect 2. In GT2 sessions a non-empty gt2Bezel is required. Otherwise a
        // built-in index from 1 up to FirstImportedBezel, or loaded artwork, is required.
        get { return sessionAspect != 2 && (sessionGt2 ? gt2Bezel != "" : bezelChoice.SelectedIndex >= 1 && bezelChoice.SelectedIndex < FirstImportedBezel || bezelArtwork != null); }
    }

    private void PaintClassicBezels(object sender, PaintEventArgs e)
    {
        if (!UseClassicBezels || gameViewport.IsEmpty)
        {
            return;
        }
        // The strips run from each edge to the viewport at full height.
        Rectangle left = new Rectangle(0, 0, gameViewport.Left, gameView.Height);
        Rectangle right = new Rectangle(gameViewport.Right, 0, gameView.Width - gameViewport.Right, gameView.Height);
        if (sessionGt2)
        {
            // Drops a trailing "-gt2" from the name, so "abc-gt2" paints as "abc".
            string tv = gt2Bezel.EndsWith("-gt2") ? gt2Bezel.Substring(0, gt2Bezel.Length - 4) : gt2Bezel;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            PaintBezel(e.Graphics, left, true, tv, 2);
            PaintBezel(e.Graphics, right, false, tv, 2);
            return;
        }
        if (bezelArtwork == null)
        {
            Action<Graphics, Rectangle, bool> paint = BuiltInBezelPainter(bezelChoice.SelectedIndex);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            paint(e.Graphics, left, true);
            paint(e.Graphics, right, false);
            return;
        }
        // Stretches the artwork over the whole view but clips it to the two strips, so nothing is
        // drawn where the game sits. The saved state is restored so the clip doesn't carry over.
        using (Region areas = new Region(left))
        {
            areas.Union(right);
            GraphicsState state = e.Graphics.Save();
            e.Graphics.SetClip(areas, CombineMode.Intersect);
            e.Graphics.DrawImage(bezelArtwork, gameView.ClientRectangle);
            e.Graphics.Restore(state);
        }
    }
}
