/*
 * Covers launcher startup: the home page and saved preferences across two runs, the launch
 * arguments that start a game or ask for a disc, the Windows version check, and full screen with
 * the title bar. Tests that may show a modal disc dialog start CancelDiscDialog on a worker thread
 * first, since the dialog can open before the LauncherRun constructor returns. RefusedWith runs a
 * separate launcher process on an edited copy of the Mono registry and clicks its refusal box with
 * xdotool.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainOpensTheHomeAndThePreferencesRoundTrip()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Assert.Equal(0, run["currentPage"]);
            Assert.True(run.Ui(() => ((Control)run["pictureHome"]).Visible && !((Control)run["tv"]).Visible));
            // Scale index 5 is saved as scale=8 and shown as "8×" on the next start.
            run.Ui(() => ((ComboBox)run["scale"]).SelectedIndex = 5);
            run.Call("SetDrawMode", 2);
        }
        // The files are read after the run is disposed, so the settings must be on disk by the
        // time the launcher closes.
        Assert.Contains("scale=8", File.ReadAllLines(Path.Combine(LauncherRun.Data, "launcher", "settings.cfg")));
        string[] tv = File.ReadAllLines(Path.Combine(LauncherRun.Data, "launcher", "launcher-tv.txt"));
        Assert.Contains("draw_mode=2", tv);
        // DPI awareness stays on unless the player turns it off.
        Assert.Contains("dpi_aware=1", tv);
        using (var run = new LauncherRun())
        {
            Assert.Equal("8×", run.Ui(() => ((ComboBox)run["scale"]).Text));
            Assert.Equal(2, run["drawMode"]);
        }
    }

    [Fact]
    public void TheGt1ArgumentStartsTheGameOrAsksForTheDisc()
    {
        LauncherRun.Reset();
        // The condition is never true, so the task waits, up to 60, for the disc dialog itself.
        Task<string> asked = CancelDiscDialog(() => false);
        using (var run = new LauncherRun("gt1"))
        {
            // Result blocks until the dialog is found and cancelled; cancelling leaves the
            // launcher not busy.
            Assert.StartsWith("Selecionar imagem de disco", asked.Result);
            Assert.False((bool)run["busy"]);
        }
        Directory.CreateDirectory(LauncherRun.Game);
        File.WriteAllBytes(Path.Combine(LauncherRun.Game, "Gran Turismo (USA).bin"), new byte[2352]);
        using (var run = new LauncherRun("gt1"))
        {
            // The runtime's window is attached under the game view.
            IntPtr window = LauncherRun.Wait(() => (IntPtr)run["activeWindow"], 30);
            IntPtr view = run.Ui(() => ((Control)run["gameView"]).Handle);
            Assert.Equal(window.ToString(), File.ReadAllText(Path.Combine(LauncherRun.Win32, view + ".child")).Trim());
            run.Call("CloseGame");
            run.WaitUi(() => !(bool)R.Get(run.Form, "busy"));
        }
    }

    // The disc dialog may open before LauncherRun is back, so it is cancelled from here. The task gives
    // its title, or null when the other condition comes first.
    static Task<string> CancelDiscDialog(Func<bool> otherwise)
    {
        return Task.Run(() =>
        {
            FormCollection forms = Application.OpenForms;
            Form dialog = null;
            // Forms are read by index from Application.OpenForms, and the dialog is the first
            // visible one that is not the launcher's type. The assignment inside the condition
            // keeps it for the next step.
            LauncherRun.Wait(() => otherwise() || (dialog = Enumerable.Range(0, forms.Count).Select(i => forms[i]).FirstOrDefault(f => f.Visible && !LauncherRun.Launcher.IsInstanceOfType(f))) != null, 60);
            // DialogResult is set on the dialog's own thread through Invoke, which closes the
            // modal, and its title is returned.
            return dialog == null ? null : (string)dialog.Invoke(new Func<string>(() => { dialog.DialogResult = DialogResult.Cancel; return dialog.Text; }));
        });
    }

    [Fact]
    public void TheLaunchArgumentPicksTheGame()
    {
        // -1 is GT1, 0 GT2 Arcade and 1 GT2 Simulation, matched case-insensitively. Only the first
        // argument counts, so "gt2" alone, a leading option or no argument gives null.
        Func<string[], object> parse = args => R.CallStatic(LauncherRun.Launcher, "ParseLaunchDisc", new object[] { args });
        Assert.Equal(-1, parse(new[] { "gt1" }));
        Assert.Equal(0, parse(new[] { "GT2-Arcade" }));
        Assert.Equal(1, parse(new[] { "gt2-simulation", "gt1" }));
        Assert.Null(parse(new[] { "gt2" }));
        Assert.Null(parse(new[] { "--fullscreen", "gt1" }));
        Assert.Null(parse(new string[0]));
        // A GT2 mode given at start wins over the one saved from the picker.
        LauncherRun.Reset();
        Directory.CreateDirectory(Path.Combine(LauncherRun.Data, "launcher"));
        // The saved gt2_disc=1 would pick Simulation, but the "gt2-arcade" argument must start
        // Arcade, whose log lands in gt2/arcade.
        File.WriteAllText(Path.Combine(LauncherRun.Data, "launcher", "launcher-tv.txt"), "gt2_disc=1\n");
        Directory.CreateDirectory(LauncherRun.Game);
        File.WriteAllBytes(Path.Combine(LauncherRun.Game, "Gran Turismo 2 (USA) (Arcade).bin"), new byte[2352]);
        string log = Path.Combine(LauncherRun.Data, "gt2", "arcade", "gt.log");
        // The log appearing ends the wait, so a null title proves no disc dialog was shown.
        Task<string> asked = CancelDiscDialog(() => File.Exists(log));
        using (var run = new LauncherRun("gt2-arcade"))
        {
            Assert.Null(asked.Result);
            LauncherRun.Wait(() => (IntPtr)run["activeWindow"], 30);
            run.Call("CloseGame");
            run.WaitUi(() => !(bool)run["busy"]);
        }
    }

    [Fact]
    public void TheWindowsCheckRefusesServersAndOlderBuilds()
    {
        // Build 19045 comes from the registry laid out for the test run.
        Assert.Equal(19045, R.CallStatic(LauncherRun.Launcher, "WindowsBuild"));
        // Changing the build to 9600, or the product type to a server, must make the launcher
        // refuse and exit.
        Assert.True(RefusedWith("19045", "9600"));
        Assert.True(RefusedWith("WinNT", "ServerNT"));
    }

    // Starts the launcher's exe on a copy of the laid registry with one value changed, answers the
    // refusal box with its OK button and tells whether the launcher then ended.
    private static bool RefusedWith(string from, string to)
    {
        string laid = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), copy = Path.Combine(Path.GetTempPath(), "registry-" + to);
        foreach (string file in Directory.GetFiles(laid, "values.xml", SearchOption.AllDirectories))
        {
            // The copy keeps each values.xml at the same relative path under the new root.
            string target = copy + file.Substring(laid.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Only an element whose whole text is the old value is changed.
            File.WriteAllText(target, File.ReadAllText(file).Replace(">" + from + "<", ">" + to + "<"));
        }
        var info = new ProcessStartInfo("mono", "GTRecompLauncher.exe") { WorkingDirectory = LauncherRun.Base, UseShellExecute = false };
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = copy;
        using (Process launcher = Process.Start(info))
            try
            {
                // timeout caps the wait at 20 seconds; xdotool waits for a visible window named
                // exactly "OK" and clicks 5,5 inside it.
                using (Process click = Process.Start(new ProcessStartInfo("timeout", "20 xdotool search --sync --onlyvisible --name ^OK$ mousemove --window %1 5 5 click 1") { UseShellExecute = false }))
                    click.WaitForExit();
                // True only if the launcher ends within 15 seconds after the click.
                return launcher.WaitForExit(15000);
            }
            finally
            {
                // A launcher that did not exit is killed, and the registry copy is always deleted.
                if (!launcher.HasExited) launcher.Kill();
                Directory.Delete(copy, true);
            }
    }

    [Fact]
    public void F11AndTheTitleBarButtons()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Control bar = (Control)run["titleBar"];
            // Kept so leaving full screen can be checked against the original bounds.
            Rectangle normal = run.Ui(() => run.Form.Bounds);
            run.Keys("F11");
            run.WaitUi(() => run.Form.FormBorderStyle == FormBorderStyle.None);
            // In full screen the borderless form covers its screen and the title bar is hidden.
            Assert.Equal(run.Ui(() => Screen.FromControl(run.Form).Bounds), run.Ui(() => run.Form.Bounds));
            Assert.False(run.Ui(() => bar.Visible));
            run.Keys("F11");
            run.WaitUi(() => run.Form.FormBorderStyle == FormBorderStyle.Sizable);
            Assert.Equal(normal, run.Ui(() => run.Form.Bounds));
            Assert.True(run.Ui(() => bar.Visible));
            // The whole bar lies inside the window, and its rightmost button closes it.
            Point close = run.Ui(() => bar.PointToScreen(new Point(bar.Width - 10, bar.Height / 2)));
            // The bar's top may not lie above the form's top.
            Assert.True(run.Ui(() => bar.PointToScreen(Point.Empty).Y >= run.Form.Top));
            LauncherRun.X("mousemove", close.X.ToString(), close.Y.ToString());
            LauncherRun.X("click", "1");
            // Clicking close disposes the form.
            LauncherRun.Wait(() => run.Form.IsDisposed);
        }
    }
}
