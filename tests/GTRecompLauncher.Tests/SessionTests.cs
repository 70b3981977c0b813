/*
 * Runs launcher game sessions end to end. Each test resets the data folders, lays out a disc and
 * the pad state as files in the LauncherRun.Win32 folder, then drives the launcher on its UI
 * thread and through its members and calls. StartGt1 is the shared entry: it installs a GT1 disc
 * and holds A until the launcher reports an active window. End closes the game and waits until
 * busy clears. Assertions read back what the runtime leaves behind: the first line of gt.log with
 * its arguments, the .child and .rect files named after window handles, and the title file that
 * Title reads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Game sessions against the runtime stand-in (runtime/GTRecomp.exe) and pads of the win32 stand-in.
public class SessionTests
{
    /// <summary>
    /// Session folder for GT1 under the data root, where gt.log, the states folder and the
    /// handed-over memory card appear.
    /// </summary>
    static readonly string Gt1 = Path.Combine(LauncherRun.Data, "gt1");
    /// <summary>
    /// The disc StartGt1 writes; the first test expects exactly this path after --disc in the
    /// runtime's arguments.
    /// </summary>
    static readonly string Disc = Path.Combine(LauncherRun.Game, "Gran Turismo (USA).bin");

    // Installs a GT1 disc (game/ is scanned by name) and presses A on the pad with "Jogar" chosen on the home.
    static LauncherRun StartGt1(Action<LauncherRun> settings = null)
    {
        // Reset comes first so cards, logs and settings from an earlier test do not carry over.
        LauncherRun.Reset();
        Directory.CreateDirectory(LauncherRun.Game);
        File.WriteAllBytes(Disc, new byte[2352]);
        // The pad starts released so nothing is pressed while the launcher is built and the
        // settings callback runs.
        Pad("xinput0", "0");
        var run = new LauncherRun();
        if (settings != null) run.Ui(() => settings(run));
        // The xinput file holds a hex button mask: "1000" sets bit 12 (A) and "1001" adds bit 0
        // (d-pad up). Pressing only now means the session starts with any settings already
        // applied.
        Pad("xinput0", "1000");
        // The session counts as started once the launcher holds a non-zero runtime window handle.
        run.WaitUi(() => (IntPtr)run["activeWindow"] != IntPtr.Zero);
        // Releasing A keeps the held button from driving the launcher for the rest of the test.
        Pad("xinput0", "0");
        return run;
    }

    /// <summary>
    /// Reads the title the runtime last set on the active window from its &lt;handle&gt;.title
    /// file. An IOException, such as the file not existing yet, gives "" so Wait loops keep
    /// polling.
    /// </summary>
    static string Title(LauncherRun run)
    {
        string path = Path.Combine(LauncherRun.Win32, ((IntPtr)run["activeWindow"]).ToInt64() + ".title");
        try { return File.ReadAllText(path); } catch (IOException) { return ""; }
    }

    /// <summary>
    /// Closing is only done once busy drops, so the next assertion sees the launcher after the
    /// session has been torn down.
    /// </summary>
    static void End(LauncherRun run)
    {
        run.Call("CloseGame");
        run.WaitUi(() => !(bool)run["busy"]);
    }

    /// <summary>
    /// xinputN files hold a hex mask; joyN files hold name|buttons|POV, as the pad test writes
    /// them.
    /// </summary>
    static void Pad(string file, string text) { File.WriteAllText(Path.Combine(LauncherRun.Win32, file), text); }

    /// <summary>
    /// ORs the launcher's static pad bits for the given names; for example, Bits("PadConfirm",
    /// "PadUp") is the mask expected for A plus d-pad up.
    /// </summary>
    static int Bits(params string[] names) { return names.Aggregate(0, (bits, name) => bits | (int)R.GetStatic(LauncherRun.Launcher, name)); }

    [Fact]
    public void JogarRunsTheRuntimeWithTheSettingsAndClosingReturnsHomeWithTheCards()
    {
        // Scale index 3 and volume 40 are set before A is pressed, so they must reach the
        // runtime's command line.
        using (var run = StartGt1(r => { ((ComboBox)r["scale"]).SelectedIndex = 3; ((TrackBar)r["defaultVolume"]).Value = 40; }))
        {
            long view = run.Ui(() => ((Control)run["gameView"]).Handle.ToInt64());
            string options = (string)run.Call("GameOptions", false, false);
            // Scale index 3 comes out as --scale 4 in the options string.
            Assert.Contains(" --scale 4 ", options);
            // The runtime logs its command line first. The order checked is the disc, the options,
            // the volume, and last the gameView handle it is parented to.
            Assert.Equal("arguments: --disc \"" + Disc + "\"" + options + " --volume 40 --parent " + view, File.ReadLines(Path.Combine(Gt1, "gt.log")).First());
            // The window is the child the runtime registered under gameView, and LayoutGame moved it.
            long window = ((IntPtr)run["activeWindow"]).ToInt64();
            Assert.Equal(window.ToString(), File.ReadAllText(Path.Combine(LauncherRun.Win32, view + ".child")).Trim());
            Assert.True(File.Exists(Path.Combine(LauncherRun.Win32, window + ".rect")));
            // busy stays set while the session runs.
            Assert.True((bool)run["busy"]);
            Assert.True(run.Ui(() => ((Control)run["sessionMenu"]).Enabled && ((Control)run["gameView"]).Visible));
            End(run);
            // Closing returns to page 0, the home, with the game view hidden and the status text
            // cleared.
            Assert.Equal(0, run["currentPage"]);
            Assert.True(run.Ui(() => ((Control)run["pictureHome"]).Visible && !((Control)run["gameView"]).Visible));
            Assert.Equal("", run.Ui(() => ((Control)run["status"]).Text));
            // The cards handed to the session folder are taken back into data/card.
            Assert.True(File.Exists(Path.Combine(LauncherRun.Data, "card", "memcard1.mcd")));
            Assert.False(File.Exists(Path.Combine(Gt1, "memcard1.mcd")));
        }
    }

    [Fact]
    public void PanelCommandsReachTheRuntimeAndItsTitleComesBack()
    {
        using (var run = StartGt1())
        {
            run.Ui(() => ((Button)run["overlayButton"]).PerformClick());
            // Finds a live-panel button by caption and clicks it on the UI thread; the overlay
            // button is clicked first to show the panel.
            Action<string> click = text => run.Ui(() => ((Control)run["livePanel"]).Controls.OfType<Button>().First(b => b.Text == text).PerformClick());
            click("Salvar estado");
            // The runtime reports each command in its title, so the test waits for that before
            // checking the panel's status and the slot file.
            LauncherRun.Wait(() => Title(run).EndsWith(" - saved slot 1\n"));
            run.WaitUi(() => ((Control)run["liveStatus"]).Text == "Estado 1 salvo.");
            Assert.True(File.Exists(Path.Combine(Gt1, "states", "slot01.gtss")));
            // Next slot moves to slot 2 and PGXP turns it off; together with the volume set below,
            // all three must show in one title.
            click("Próximo slot");
            click("PGXP");
            object volume = run["volume"];
            // The volume control is set through its Value property by reflection.
            run.Ui(() => volume.GetType().GetProperty("Value").SetValue(volume, 30));
            LauncherRun.Wait(() => Title(run).Contains(" - slot 2 - pgxp off,") && Title(run).Contains("volume 30%"));
            // A built-in frame keeps the game at 4:3 between the frames; "Sem moldura" gives it the whole view.
            string[] size = Title(run).Split(new[] { " - " }, StringSplitOptions.None)[3].Split('x');
            // 3·W − 4·H must be within ±4. For example, 960x720 gives 0, which allows a few pixels
            // of rounding off exact 4:3.
            Assert.InRange(int.Parse(size[0]) * 3 - int.Parse(size[1]) * 4, -4, 4);
            // Index 0 is "Sem moldura", after which the game area must match the view's client
            // size.
            run.Ui(() => ((ComboBox)run["bezelChoice"]).SelectedIndex = 0);
            Size whole = run.Ui(() => ((Control)run["gameView"]).ClientSize);
            LauncherRun.Wait(() => Title(run).Contains(" - " + whole.Width + "x" + whole.Height + " - "));
            End(run);
        }
    }

    [Fact]
    public void LeavingSettingsRelaunchesFromTheResumeStateOnlyWhenASettingNeedsIt()
    {
        using (var run = StartGt1())
        {
            IntPtr first = (IntPtr)run["activeWindow"];
            // Opens the in-game settings from the session menu item tagged "Configurações" and
            // waits for both the launcher flag and the runtime's title to show it.
            Action openSettings = () =>
            {
                run.Ui(() => ((ContextMenuStrip)run["sessionActions"]).Items.Cast<ToolStripItem>().First(i => (string)i.Tag == "Configurações").PerformClick());
                run.WaitUi(() => (bool)run["gameSettingsOpen"]);
                LauncherRun.Wait(() => Title(run).Contains(", menu, settings - "));
            };
            openSettings();
            // With nothing changed, closing keeps the same runtime window and writes no resume
            // state (slot 99).
            run.Call("CloseGameSettings");
            LauncherRun.Wait(() => !Title(run).Contains("settings"));
            Assert.Equal(first, run["activeWindow"]);
            Assert.False(File.Exists(Path.Combine(Gt1, "states", "slot99.gtss")));
            openSettings();
            // A scale change needs a relaunch: the old window goes and a new one must appear, with
            // up to 30 allowed for it.
            run.Ui(() => ((ComboBox)run["scale"]).SelectedIndex = 3);
            run.Call("CloseGameSettings");
            run.WaitUi(() => (IntPtr)run["activeWindow"] != IntPtr.Zero && (IntPtr)run["activeWindow"] != first, 30);
            string[] log = File.ReadAllLines(Path.Combine(Gt1, "gt.log"));
            // The new first log line holds the changed scale and ends with --resume before
            // --parent, and the runtime logs that it loaded slot 99.
            Assert.Contains(" --scale 4 ", log[0]);
            Assert.EndsWith(" --resume --parent " + run.Ui(() => ((Control)run["gameView"]).Handle.ToInt64()), log[0]);
            Assert.Contains("loaded slot 99", log);
            End(run);
        }
    }

    [Fact]
    public void PadsMapOntoThePadBitsXInputFirst()
    {
        LauncherRun.Reset();
        Pad("xinput0", "0");
        Pad("joy0", "Xbox Wireless Controller|0|65535");
        Pad("joy1", "DualShock 4 Wireless Controller|0|65535");
        using (var run = new LauncherRun())
        {
            // Held buttons must not drive the home meanwhile.
            run.Ui(() => ((Timer)run["navigationTimer"]).Stop());
            // ReadControllers returns the combined pad-bit mask and sets padDevice and padModel as
            // a side effect.
            Func<int> read = () => (int)run.Call("ReadControllers");
            // XInput: d-pad up is bit 0, A bit 12; the Xbox pad's winmm twin is left to XInput.
            Pad("xinput0", "1001");
            // The Xbox pad's winmm entry has buttons pressed, but only the XInput mask counts, so
            // the result is just A plus up.
            Pad("joy0", "Xbox Wireless Controller|3|65535");
            Assert.Equal(Bits("PadConfirm", "PadUp"), read());
            Assert.Equal("Controle Xbox", run["padDevice"]);
            Assert.Equal("XInput 0", run["padModel"]);
            // PlayStation pad in winmm: circle is button 3 (bit 2); a POV of 270° is left.
            Pad("xinput0", "0");
            // Buttons value 4 is bit 2, which is button 3 (circle) and maps to PadBack. A POV of
            // 27000 (270° in hundredths) is left.
            Pad("joy1", "DualShock 4 Wireless Controller|4|27000");
            Assert.Equal(Bits("PadBack", "PadLeft"), read());
            Assert.Equal("Controle PlayStation", run["padDevice"]);
            Assert.Equal("DualShock 4 Wireless Controller", run["padModel"]);
            // Unplugged from XInput, the Xbox pad is read as a generic winmm pad: buttons 1 and 2.
            File.Delete(Path.Combine(LauncherRun.Win32, "xinput0"));
            // joy0 still reports buttons 3, which is bits 0 and 1 (buttons 1 and 2), read as
            // Confirm plus Back. joy1 is released so only joy0 contributes.
            Pad("joy1", "DualShock 4 Wireless Controller|0|65535");
            Assert.Equal(Bits("PadConfirm", "PadBack"), read());
            Assert.Equal("Controle genérico", run["padDevice"]);
            Assert.Equal("Xbox Wireless Controller", run["padModel"]);
        }
    }

    [Fact]
    public void ProcurarControlesListsThePadsTheRuntimeSees()
    {
        LauncherRun.Reset();
        Pad("xinput1", "0");
        Pad("joy0", "DualShock 4 Wireless Controller|0|65535");
        using (var run = new LauncherRun())
        {
            // With player two enabled, the devices text gets one line per player: the XInput pad
            // as player 1 and the winmm DualShock as player 2.
            run.Ui(() => ((CheckBox)run["enablePlayerTwo"]).Checked = true);
            run.Call("RefreshControllers");
            run.WaitUi(() => ((Control)run["devices"]).Text == "Jogador 1 · XInput 1\nJogador 2 · DualShock 4 Wireless Controller");
        }
    }
}
