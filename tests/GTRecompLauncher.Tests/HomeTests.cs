using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class HomeTests
{
    // The home control's private state, read on the UI thread.
    private static object At(LauncherRun run, string member) { return run.Ui(() => R.Get(run["pictureHome"], member)); }

    private static bool TvShown(LauncherRun run) { return run.Ui(() => ((Control)run["tv"]).Visible); }

    private static void Started(LauncherRun run) { run.WaitUi(() => (bool)R.Get(run["pictureHome"], "started")); }

    // Moves the pointer there (twice, so the home sees a real move) and clicks when asked.
    private static void Pointer(LauncherRun run, Point screen, bool click)
    {
        LauncherRun.X("mousemove", (screen.X - 3).ToString(), screen.Y.ToString());
        LauncherRun.X("mousemove", screen.X.ToString(), screen.Y.ToString());
        if (click) LauncherRun.X("click", "1");
        run.Ui(() => Application.DoEvents());
    }

    // Centre of one of the home's accessible entries (0–4 menu, 5–6 cards, 7–8 GT2 modes), on screen.
    private static Point Entry(LauncherRun run, int index)
    {
        return run.Ui(() =>
        {
            Rectangle r = ((Control)run["pictureHome"]).AccessibilityObject.GetChild(index).Bounds;
            return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        });
    }

    [Fact]
    public void KeysMoveBetweenTheGamesAndOpenEveryPage()
    {
        LauncherRun.Reset();
        var run = new LauncherRun();
        using (run)
        {
            Started(run);
            Assert.Equal(0, At(run, "selected"));
            run.Keys("Right");
            Assert.Equal(1, At(run, "selected"));
            // "Jogar" on GT2 opens the mode picker; Esc closes it.
            run.Keys("Return");
            Assert.True((bool)At(run, "gt2Picker"));
            run.Keys("Right");
            Assert.Equal(1, At(run, "gt2Mode"));
            run.Keys("Escape");
            Assert.False((bool)At(run, "gt2Picker"));
            run.Keys("Down", "Down", "Return");
            Assert.Equal(1, run["currentPage"]);
            Assert.True(TvShown(run));
            run.Keys("Escape");
            Assert.Equal(0, run["currentPage"]);
            Assert.False(TvShown(run));
            run.Keys("Up", "Return");
            Assert.Equal(2, run["currentPage"]);
            Assert.Equal(2, run.Ui(() => R.Get(run["tv"], "game")));
            run.Keys("Escape", "Down", "Down", "Return");
            Assert.Equal(6, run["currentPage"]);
            run.Keys("Escape", "Down");
            Assert.Equal(4, At(run, "menu"));
            LauncherRun.X("key", "Return");
            LauncherRun.Wait(() => run.Form.IsDisposed);
        }
    }

    [Fact]
    public void AStandInPadDrivesTheHome()
    {
        LauncherRun.Reset();
        string pad = Path.Combine(LauncherRun.Win32, "xinput0");
        File.WriteAllText(pad, "0");
        using (var run = new LauncherRun())
        {
            Started(run);
            // wButtons in hex: 8 right, 2 down, 1000 A, 2000 B.
            Action<string> press = buttons =>
            {
                File.WriteAllText(pad, buttons);
                Thread.Sleep(250);
                File.WriteAllText(pad, "0");
                Thread.Sleep(250);
            };
            press("8");
            run.WaitUi(() => (int)R.Get(run["pictureHome"], "selected") == 1);
            Assert.Equal("Controle Xbox", At(run, "device"));
            press("1000");
            run.WaitUi(() => (bool)R.Get(run["pictureHome"], "gt2Picker"));
            press("2000");
            run.WaitUi(() => !(bool)R.Get(run["pictureHome"], "gt2Picker"));
            press("2");
            press("2");
            press("1000");
            run.WaitUi(() => (int)R.Get(run.Form, "currentPage") == 1);
            // A key on the home hands the glyphs back to the keyboard.
            run.Keys("Escape", "Up");
            Assert.Equal("Teclado e mouse", At(run, "device"));
        }
    }

    [Fact]
    public void TheMouseSelectsAGameOpensThePickerAndPicksAMode()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Started(run);
            Pointer(run, Entry(run, 6), true);
            Assert.Equal(1, At(run, "selected"));
            Pointer(run, Entry(run, 0), true);
            Assert.True((bool)At(run, "gt2Picker"));
            // Hovering a mode card picks it; a click beside the cards closes the picker.
            Pointer(run, Entry(run, 8), false);
            Assert.Equal(1, At(run, "gt2Mode"));
            Pointer(run, run.Ui(() => ((Control)run["pictureHome"]).PointToScreen(new Point(20, ((Control)run["pictureHome"]).Height - 20))), true);
            Assert.False((bool)At(run, "gt2Picker"));
            Pointer(run, Entry(run, 2), true);
            Assert.Equal(1, run["currentPage"]);
        }
    }

    [Fact]
    public void TheHomeRemembersGameAndModeAndAMissingDiscAsksForAnImage()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Started(run);
            run.Keys("Right", "Return", "Right", "Escape");
        }
        string[] saved = File.ReadAllLines(Path.Combine(LauncherRun.Data, "launcher", "launcher-tv.txt"));
        Assert.Contains("favorite_game=2", saved);
        Assert.Contains("gt2_disc=1", saved);
        using (var run = new LauncherRun())
        {
            Started(run);
            Assert.Equal(1, At(run, "selected"));
            run.Keys("Return");
            Assert.Equal(1, At(run, "gt2Mode"));
            // Simulação has no disc here: confirming closes the picker and asks for a disc image.
            run.Keys("Return");
            Form dialog = LauncherRun.Wait(() => run.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != run.Form && f.Visible)));
            Assert.Contains("Gran Turismo 2", dialog.Text);
            Assert.False((bool)At(run, "gt2Picker"));
            // Cancel until the dialog's own loop takes it (it resets its result as it starts).
            run.WaitUi(() => (dialog.DialogResult = DialogResult.Cancel) == DialogResult.Cancel && !dialog.Visible);
            Assert.Equal(0, run["currentPage"]);
            Assert.Equal(IntPtr.Zero, run["activeWindow"]);
        }
    }

    [Fact]
    public void AFinishedImportHoldsTheFocusUntilAnotherKeyAndEscDismissesIt()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Started(run);
            run.Call("ShowDiscImport", "", 100, true, true);
            Assert.True((bool)At(run, "discImportFocused"));
            // Another key leaves the import's "Jogar" for the menu without moving it.
            run.Keys("Down");
            Assert.False((bool)At(run, "discImportFocused"));
            Assert.Equal(0, At(run, "menu"));
            Assert.Equal("", run["discImportMessage"]);
            run.Keys("Escape");
            Assert.Null(run["discImportMessage"]);
            // A failed import never takes the focus; Esc dismisses it too.
            run.Call("ShowDiscImport", "Falhou. Disco errado", 100, true, false);
            Assert.False((bool)At(run, "discImportFocused"));
            run.Keys("Escape");
            Assert.Null(run["discImportMessage"]);
            Assert.False((bool)run["discImportFinished"]);
        }
    }
}
