using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    private partial struct GameSettingsApplier
    {
        public int State;
        public AsyncVoidMethodBuilder Builder;
        public Launcher Owner;
        private TaskAwaiter Awaiter;
        private DateTime BaselineTime;
        private bool FreshStateSeen;
        private int Attempts;
    }

    /// <summary>
    /// Pad actions by button bit: XInput's wButtons (its d-pad bits are already PadUp to PadRight),
    /// and winmm's buttons for generic pads and for PlayStation pads (square, cross, circle first).
    /// </summary>
    private static readonly int[] XInputButtons = { PadUp, PadDown, PadLeft, PadRight, PadStart, PadOptions, 0, 0, PadPrevious, PadNext, 0, 0, PadConfirm, PadBack, 0, PadSettings };
    private static readonly int[] JoystickButtons = { PadConfirm, PadBack, 0, PadSettings, PadPrevious, PadNext, PadGamePrevious, PadGameNext, PadOptions, PadStart };
    private static readonly int[] PlayStationButtons = { 0, PadConfirm, PadBack, PadSettings, PadPrevious, PadNext, PadGamePrevious, PadGameNext, PadOptions, PadStart };

    private async Task Play(int gt2Mode, string disc = null, bool discListFresh = false)
    {
        if (busy) return;
        // A relaunch starts fullscreen and from the resume state as the session it replaces did;
        // the one-shot flags are spent here.
        bool relaunch = relaunchAfterGame, full = relaunch ? relaunchFullscreen : fullscreenAtStartup.Checked, resume = resumeNext || relaunch && relaunchFromState;
        relaunchAfterGame = relaunchFromState = relaunchFullscreen = resumeNext = false;
        if (!discListFresh) await RefreshInstalledDiscs(false);
        int slot = gt2Mode + 1;
        if (disc == null)
        {
            // With both regions of the game installed the player picks one; cancelling starts nothing.
            if (File.Exists(americanDiscs[slot]) && File.Exists(europeanDiscs[slot]))
            {
                disc = ChooseDiscRegion(gt2Mode < 0 ? "Gran Turismo" : "Gran Turismo 2", americanDiscs[slot], europeanDiscs[slot]);
                if (disc == null) return;
            }
            else
            {
                string provided = gt2Mode < 0 ? Gt1ProvidedDataFolder : Gt2ProvidedDataFolder;
                disc = installedDiscs[slot] ?? (Directory.Exists(provided) ? Directory.EnumerateFiles(provided, "*.cue").FirstOrDefault() : null);
            }
            if (disc == null)
            {
                status.Text = Translate("Nenhum disco encontrado para este jogo.");
                return;
            }
        }
        sessionGt2 = gt2Mode >= 0;
        sessionPal = string.Equals(disc, europeanDiscs[slot], StringComparison.OrdinalIgnoreCase);
        sessionFolder = GameSessionFolder(gt2Mode, sessionPal);
        busy = true;
        UpdateInstallControls();
        bool conflict;
        if (!SyncMemoryCards(true) || !ShareSessionCards(sessionFolder, true, out conflict))
        {
            busy = false;
            UpdateInstallControls();
            return;
        }
        status.Text = Translate("Iniciando o jogo…");
        BeginGameView();
        string runtime = sessionPal || sessionGt2 && gt2DrawDistance ? UnifiedRuntime : SelectedRuntime();
        string arguments = "--disc " + Quote(disc) + GameOptions(sessionGt2, sessionPal) + " --volume " + defaultVolume.Value + (full ? " --fullscreen" : "") + (resume ? " --resume" : "") + " --parent " + gameView.Handle.ToInt64();
        try
        {
            using (Process game = Process.Start(new ProcessStartInfo(runtime, arguments) { WorkingDirectory = sessionFolder, UseShellExecute = false }))
            {
                // The runtime registers its window under gameView; waiting stops if it exits first.
                IntPtr window;
                while ((window = GetWindow(gameView.Handle, 5)) == IntPtr.Zero && !game.HasExited) await Task.Delay(50);
                // The start notice ends when the window shows; a runtime gone without one failed.
                status.Text = gameNotice.Text = window == IntPtr.Zero ? Translate("Não foi possível iniciar o jogo.") : "";
                if (window != IntPtr.Zero)
                {
                    activeWindow = window;
                    fullButton.Enabled = stopButton.Enabled = sessionMenu.Enabled = true;
                    overlayTimer.Start();
                    if (full) ToggleFullscreen();
                    LayoutGame();
                    FocusGame();
                }
                await Task.Run(() => game.WaitForExit());
            }
        }
        catch (Exception error) when (error is Win32Exception || error is IOException || error is InvalidOperationException)
        {
            status.Text = Translate("Não foi possível iniciar o jogo.") + " " + error.Message;
        }
        gameSettingsOpen = false;
        EndGameView();
        ShareSessionCards(sessionFolder, false, out conflict);
        SyncMemoryCards(false);
        CheckEightTimesFallback(sessionFolder);
        RefreshSavedStates();
        busy = false;
        UpdateInstallControls();
        RefreshMemory();
        // Settings that need a restart closed the game with relaunchAfterGame set: the same disc
        // starts again.
        if (relaunchAfterGame) await Play(gt2Mode, disc, true);
    }

    private int ReadControllers()
    {
        int held = 0, ticks = Environment.TickCount;
        try
        {
            for (uint i = 0; i < xinputPresent.Length; i++)
            {
                // An empty slot is slow to ask, so it is asked again only every 3 s.
                if (!xinputPresent[i] && ticks - xinputRetryAt[i] < 0) continue;
                xinputRetryAt[i] = ticks + 3000;
                NavigationPadState state;
                if (!(xinputPresent[i] = XInputGetState(i, out state) == 0)) continue;
                int bits = MapButtons(state.Buttons, XInputButtons) | (state.LeftTrigger > 64 ? PadGamePrevious : 0) | (state.RightTrigger > 64 ? PadGameNext : 0)
                    | Axis(state.LeftX, PadLeft, PadRight) | Axis(state.LeftY, PadDown, PadUp);
                if (bits == 0) continue;
                held |= bits;
                padDevice = "Controle Xbox";
                padModel = "XInput " + i;
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        try
        {
            // Joystick names come from the registry, so they are read again only every 3 s.
            if (ticks - joystickNamesAt >= 0)
            {
                joystickNamesAt = ticks + 3000;
                for (uint i = 0; i < joystickNames.Length; i++)
                {
                    JoystickCaps caps = new JoystickCaps();
                    joystickNames[i] = joyGetDevCapsW(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(caps)) == 0 ? caps.Name ?? "" : null;
                }
                joystickActive = joystickNames.Any(name => name != null);
            }
            for (uint i = 0; joystickActive && i < joystickNames.Length; i++)
            {
                string name = joystickNames[i];
                // An Xbox pad also shows up in winmm with other button numbers: XInput reads it.
                if (name == null || Named(name, "Xbox", "XInput") && xinputPresent.Contains(true)) continue;
                JoystickState state = new JoystickState { Size = (uint)Marshal.SizeOf(typeof(JoystickState)), Flags = 0xFF };
                if (joyGetPosEx(i, ref state) != 0) continue;
                // A DualShock 4 names itself plainly "Wireless Controller", which Xbox pads also contain.
                bool playStation = Named(name, "PlayStation", "DualShock", "DualSense") || name == "Wireless Controller";
                // Axes run 0 to 65535 around 32768; the POV is in hundredths of a degree, clockwise
                // from up, and 36000 or more when centred.
                int bits = MapButtons(state.Buttons, playStation ? PlayStationButtons : JoystickButtons)
                    | Axis((int)state.X - 32768, PadLeft, PadRight) | Axis((int)state.Y - 32768, PadUp, PadDown);
                if (state.Pov < 36000) bits |= (state.Pov > 27000 || state.Pov < 9000 ? PadUp : 0) | (state.Pov > 0 && state.Pov < 18000 ? PadRight : 0)
                    | (state.Pov > 9000 && state.Pov < 27000 ? PadDown : 0) | (state.Pov > 18000 ? PadLeft : 0);
                if (bits == 0) continue;
                held |= bits;
                padDevice = playStation ? "Controle PlayStation" : "Controle genérico";
                padModel = name;
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return held;
    }

    private static int MapButtons(uint buttons, int[] map)
    {
        int held = 0;
        for (int bit = 0; bit < map.Length; bit++)
            if ((buttons >> bit & 1) != 0) held |= map[bit];
        return held;
    }

    // A stick counts as pressed past half its travel.
    private static int Axis(int value, int low, int high) { return value < -16384 ? low : value > 16384 ? high : 0; }

    private static bool Named(string name, params string[] words) { return words.Any(word => name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0); }

    /// <summary>
    /// Fills r with a top-to-bottom gradient through the given pairs of position (0 top, 1 bottom)
    /// and colour.
    /// </summary>
    private static void FillVertical(Graphics g, Rectangle r, params object[] stops)
    {
        ColorBlend blend = new ColorBlend(stops.Length / 2);
        for (int i = 0; i < blend.Colors.Length; i++)
        {
            blend.Positions[i] = (float)stops[2 * i];
            blend.Colors[i] = (Color)stops[2 * i + 1];
        }
        // The brush runs one pixel past each end, so GDI+ never wraps the last colour onto the
        // first row.
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2), Color.Black, Color.Black, 90f) { InterpolationColors = blend })
            g.FillRectangle(brush, r);
    }

    // A white gloss that fades from the inner edge (the one beside the game) to the outer one.
    private static void Sheen(Graphics g, Rectangle r, bool left, int alpha)
    {
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(r.X - 1, r.Y, r.Width + 2, r.Height), Color.FromArgb(left ? 0 : alpha, Color.White), Color.FromArgb(left ? alpha : 0, Color.White), 0f))
            g.FillRectangle(brush, r);
    }

    // A full-height band `width` wide, `offset` away from the inner edge, both scaled by s.
    private static void Stripe(Graphics g, Rectangle r, bool left, float s, float offset, float width, Color color)
    {
        float w = width * s;
        using (SolidBrush brush = new SolidBrush(color))
            g.FillRectangle(brush, left ? r.Right - offset * s - w : r.Left + offset * s, r.Top, w, r.Height);
    }

    // A line of the colour on the inner edge, with a glow fading over a quarter of the width.
    private static void GlowEdge(Graphics g, Rectangle r, bool left, Color color)
    {
        int glow = Math.Max(1, r.Width / 4);
        Rectangle band = new Rectangle(left ? r.Right - glow : r.Left, r.Top, glow, r.Height);
        using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(band.X - 1, band.Y, band.Width + 2, band.Height), Color.FromArgb(left ? 0 : 110, color), Color.FromArgb(left ? 110 : 0, color), 0f))
            g.FillRectangle(brush, band);
        using (SolidBrush line = new SolidBrush(color))
            g.FillRectangle(line, left ? r.Right - 2 : r.Left, r.Top, 2, r.Height);
    }

    /// <summary>
    /// The game's logo, 80% of the frame wide, centred a third of the way down and moved sideways
    /// by offset × s. A tint draws it as a flat silhouette of that colour.
    /// </summary>
    private static void DrawBezelLogo(Graphics g, Rectangle r, float offset, float s, int game, Color? tint)
    {
        Bitmap logo = game == 2 ? Hero.Logo2 : Hero.Logo;
        if (logo == null) return;
        float w = r.Width * 0.8f, h = w * logo.Height / logo.Width;
        Rectangle area = Rectangle.Round(new RectangleF(r.Left + (r.Width - w) / 2 + offset * s, r.Top + r.Height / 3f - h / 2, w, h));
        if (tint == null)
        {
            g.DrawImage(logo, area);
            return;
        }
        Color c = tint.Value;
        using (ImageAttributes look = new ImageAttributes())
        {
            look.SetColorMatrix(new ColorMatrix(new[] { new float[5], new float[5], new float[5], new[] { 0, 0, 0, c.A / 255f, 0 }, new[] { c.R / 255f, c.G / 255f, c.B / 255f, 0, 1 } }));
            g.DrawImage(logo, area, 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, look);
        }
    }

    /// <summary>
    /// The title written up the middle of the frame, moved sideways by offset × s: an optional
    /// glow, drop shadow (cast up instead of down when engraved) and outline under the text, an
    /// optional rule, then the tagline in the sub colour.
    /// </summary>
    private static void DrawWordmark(Graphics g, Rectangle r, float offset, float s, Color? outline, bool engraved, Color? shadow, Color? glow, Color? rule, Color text, Color sub)
    {
        GraphicsState state = g.Save();
        g.TranslateTransform(r.Left + r.Width / 2f + offset * s, r.Top + r.Height / 2f);
        g.RotateTransform(-90);
        using (GraphicsPath title = new GraphicsPath(), tagline = new GraphicsPath())
        using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            title.AddString("GRAN TURISMO", FontFamily.GenericSansSerif, (int)FontStyle.Bold, 64 * s, new PointF(0, -14 * s), centre);
            tagline.AddString("THE REAL DRIVING SIMULATOR", FontFamily.GenericSansSerif, (int)FontStyle.Regular, 20 * s, new PointF(0, 40 * s), centre);
            if (glow != null)
                for (int i = 3; i > 0; i--)
                    using (Pen halo = new Pen(Color.FromArgb(40, glow.Value), i * 8 * s) { LineJoin = LineJoin.Round }) g.DrawPath(halo, title);
            if (shadow != null)
            {
                float d = (engraved ? -2 : 3) * s;
                g.TranslateTransform(d, d);
                using (SolidBrush brush = new SolidBrush(shadow.Value)) g.FillPath(brush, title);
                g.TranslateTransform(-d, -d);
            }
            if (outline != null)
                using (Pen pen = new Pen(outline.Value, 4 * s) { LineJoin = LineJoin.Round }) g.DrawPath(pen, title);
            using (SolidBrush brush = new SolidBrush(text)) g.FillPath(brush, title);
            if (rule != null)
                using (SolidBrush brush = new SolidBrush(rule.Value)) g.FillRectangle(brush, -150 * s, 24 * s, 300 * s, 3 * s);
            using (SolidBrush brush = new SolidBrush(sub)) g.FillPath(brush, tagline);
        }
        g.Restore(state);
    }

    /// <summary>
    /// The painter of a built-in entry of the bezel combo (1 to FirstImportedBezel - 1): the seven
    /// styles, then "Nenhuma", which paints nothing, and the three built-ins in PaintBezel's looks.
    /// </summary>
    private static Action<Graphics, Rectangle, bool> BuiltInBezelPainter(int comboIndex)
    {
        string style = comboIndex <= BezelStyles.Length ? BezelStyles[comboIndex - 1] : new[] { null, "neon", "pista", "carbono" }[comboIndex - 1 - BezelStyles.Length];
        return (g, r, left) =>
        {
            if (style != null) PaintBezel(g, r, left, style, 1);
        };
    }

    // GT1's combo and GT2's gt2Bezel both start on the first style.
    private static string DefaultBezelFor(int game) { return BezelStyles[0] + (game == 2 ? "-gt2" : ""); }

    // The old on/off setting ("classic") becomes the default frame; an empty key is no frame.
    private static string CurrentBezelKey(string key) { return key == "classic" ? DefaultBezelFor(1) : key == "" ? null : key; }
}
