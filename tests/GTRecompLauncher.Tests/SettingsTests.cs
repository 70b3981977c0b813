/*
 * Drives the settings screen (the tv control) and the launcher's static helpers. Pad presses go
 * through tv's Pad method on the UI thread, mouse clicks land on painted areas through
 * LauncherRun.X, and file dialogs are answered by typing a path. Written polls settings.cfg and
 * launcher-tv.txt under data/launcher for the saved result, since the launcher saves them
 * debounced. Card builds memory card images that the import, parsing and sync tests feed to
 * ParseCard, ReadCardImage, Fingerprint, SyncMemoryCards and ShareSessionCards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// The launcher form's type, used for its static members.
    /// </summary>
    private static readonly Type L = LauncherRun.Launcher;
    /// <summary>
    /// Masks handed to tv's Pad method. As the presses below use them, Next steps to the next
    /// section, GameNext to the next game and Default restores the focused setting.
    /// </summary>
    private const int Down = 0x2, Right = 0x8, Confirm = 0x10, Back = 0x20, Next = 0x80, Default = 0x200, GameNext = 0x800;

    /// <summary>
    /// Each press is its own UI call, so one is handled before the next is sent.
    /// </summary>
    private static void Pad(LauncherRun run, params int[] presses) { object tv = run["tv"]; foreach (int bits in presses) run.Ui(() => R.Call(tv, "Pad", bits)); }

    // A press whose action opens a modal dialog: the test thread goes on to answer it.
    private static void PadLater(LauncherRun run, int bits) { object tv = run["tv"]; run.Form.BeginInvoke(new Action(() => R.Call(tv, "Pad", bits))); }

    /// <summary>
    /// Titles of tv's current rows, used to find a row's index by its caption.
    /// </summary>
    private static List<string> Rows(LauncherRun run) { return run.Ui(() => ((IEnumerable)R.Get(run["tv"], "rows")).Cast<object>().Select(r => (string)R.Get(r, "Title")).ToList()); }

    // Waits for the debounced write of data/launcher/<file> to hold the line.
    private static void Written(string file, string line)
    {
        string path = Path.Combine(LauncherRun.Data, "launcher", file);
        // Polls for up to 15; an IOException while the file is being replaced counts as not
        // written yet.
        LauncherRun.Wait(() => { try { return File.ReadAllLines(path).Contains(line); } catch (IOException) { return false; } }, 15);
    }

    /// <summary>
    /// The first visible form other than the launcher, polled until one appears: the open file
    /// dialog or message box.
    /// </summary>
    private static Form Dialog(LauncherRun run) { return LauncherRun.Wait(() => run.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != run.Form && f.Visible))); }

    /// <summary>
    /// Every descendant, each after its own descendants, so controls nested inside a dialog are
    /// found.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => All(c).Concat(new[] { c })); }

    // Types the path in a file dialog's name box and takes it.
    private static void Choose(LauncherRun run, string path)
    {
        Form dialog = Dialog(run);
        // The editable combo is the file-name box; AcceptButton confirms the typed path.
        run.Ui(() => { All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path; dialog.AcceptButton.PerformClick(); });
        // Waiting for the dialog to close keeps the next Dialog call from finding it again.
        run.WaitUi(() => !dialog.Visible);
    }

    // A 128 KiB PS1 card; a save's directory name is region + product code + name.
    private static byte[] Card(params (string name, string title, int blocks)[] saves)
    {
        // 16 blocks of 0x2000 bytes. Block 0 starts with "MC", and its frames 1–15 start at 0xa0,
        // the state each unused frame keeps here.
        var d = new byte[0x20000];
        d[0] = (byte)'M'; d[1] = (byte)'C';
        for (int b = 1; b < 16; b++) d[b * 128] = 0xa0;
        // Saves are laid out from block 1 in order. In Both, GT1 takes block 1, GT2 blocks 2–4 and
        // XX block 5, which makes 5 of 15 blocks used.
        int first = 1;
        foreach (var save in saves)
        {
            // The first frame holds the name; each links to the next block less one, the last to 0xffff.
            for (int i = 0, o = first * 128; i < save.blocks; i++, o += 128)
            {
                // A save's first, middle and last frames get three different state bytes; a
                // one-block save only gets the first.
                d[o] = (byte)(i == 0 ? 0x51 : i == save.blocks - 1 ? 0x53 : 0x52);
                // For GT2 at blocks 2–4 this writes 2, then 3, then 0xffff, which ParseCard reads
                // back as Blocks {2, 3, 4}.
                BitConverter.GetBytes((ushort)(i < save.blocks - 1 ? first + i : 0xffff)).CopyTo(d, o + 8);
                if (i == 0) Encoding.ASCII.GetBytes(save.name).CopyTo(d, o + 10);
            }
            // The save's first block begins with "SC", two bytes and then the title.
            Encoding.ASCII.GetBytes("SC\x11\x01" + save.title).CopyTo(d, first * 0x2000);
            first += save.blocks;
        }
        return d;
    }

    /// <summary>
    /// Three saves: GT1 and GT2 with product codes in their names, plus one from another game whose
    /// name has no code.
    /// </summary>
    private static readonly byte[] Both = Card(("BASCUS-94194GT", "GRAN TURISMO", 1), ("BESCES-02380GT2", "GRAN TURISMO 2", 3), ("XX", "OUTRO JOGO", 1));

    [Fact]
    public void FromHomeThePadChangesTheInternalScaleAndBackReturnsHome()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            // Home: Jogar, Conquistas, Configurações.
            object home = run["pictureHome"];
            foreach (int bits in new[] { Down, Down, Confirm }) run.Ui(() => R.Call(home, "Pad", bits));
            // Down, Down, Confirm on the home reaches Configurações and opens tv on section 0.
            Assert.True(run.Ui(() => ((Control)run["tv"]).Visible && (int)R.Get(run["tv"], "section") == 0));
            ComboBox scale = (ComboBox)run["scale"];
            int before = run.Ui(() => scale.SelectedIndex);
            // Perfil, then Resolução interna one step up.
            Pad(run, Down, Right);
            Assert.Equal(before + 1, run.Ui(() => scale.SelectedIndex));
            // InternalScales maps the box index to the value saved as scale=.
            Written("settings.cfg", "scale=" + ((int[])R.GetStatic(L, "InternalScales"))[before + 1]);
            Pad(run, Back);
            Assert.Equal(0, run["currentPage"]);
            Assert.True(run.Ui(() => ((Control)run["pictureHome"]).Visible && !((Control)run["tv"]).Visible));
        }
    }

    [Fact]
    public void DefaultButtonRestoresTheProfileAndEachGamesBezel()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            // scales holds the saved scale of profiles 0–2, so other is always 0 or 2 and differs
            // from the recommended profile.
            int recommended = (int)R.CallStatic(L, "RecommendedProfile");
            int other = recommended == 2 ? 0 : 2;
            string[] scales = { "scale=0", "scale=2", "scale=6" };
            run.Call("ShowPage", 1);
            run.Call("ApplyProfile", other);
            Written("settings.cfg", scales[other]);
            // Default on the profile row brings back the recommended profile.
            Pad(run, Default);
            Assert.Equal(recommended, run.Call("MatchingProfile"));
            Written("settings.cfg", scales[recommended]);
            // Moldura, for GT1 then GT2.
            run.Call("TvSetBezel", 1, "BezelGray");
            run.Call("TvSetBezel", 2, "BezelGray-gt2");
            Written("settings.cfg", "bezel=BezelGray");
            Written("launcher-tv.txt", "bezel_gt2=BezelGray-gt2");
            // Three Next presses reach Moldura. Default restores GT1's bezel, GameNext switches to
            // GT2, and the second Default restores GT2's own.
            Pad(run, Next, Next, Next, Default, GameNext, Default);
            Written("settings.cfg", "bezel=BezelRed");
            Written("launcher-tv.txt", "bezel_gt2=BezelRed-gt2");
        }
    }

    [Fact]
    public void BezelThumbnailsPickEachGamesStyleAndAPngIsImported()
    {
        LauncherRun.Reset();
        string png = Path.Combine(Path.GetTempPath(), "moldura-teste.png");
        // A small PNG in the temp folder to import as a bezel.
        using (var image = new Bitmap(192, 108)) image.Save(png, ImageFormat.Png);
        using (var run = new LauncherRun())
        {
            object tv = run["tv"];
            run.Call("ShowPage", 1);
            Pad(run, Next, Next, Next);
            // Real clicks on the painted thumbnails and game pills.
            Action<Func<RectangleF>> click = area =>
            {
                // Refresh repaints tv so its recorded areas match the current layout; the area's
                // centre is then turned into screen coordinates.
                Point at = run.Ui(() => { ((Control)tv).Refresh(); RectangleF r = area(); return ((Control)tv).PointToScreen(Point.Round(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2))); });
                LauncherRun.X("mousemove", at.X.ToString(), at.Y.ToString(), "click", "1");
                // DoEvents lets the launcher handle the click before the next check.
                run.Ui(() => Application.DoEvents());
            };
            // The area is looked up only when the click runs, after the repaint, by the bezel's
            // key.
            Func<string, Func<RectangleF>> thumb = key => () => ((List<KeyValuePair<RectangleF, string>>)R.Get(tv, "thumbAreas")).First(t => t.Value == key).Key;
            click(thumb("BezelBlueCarbon"));
            Written("settings.cfg", "bezel=BezelBlueCarbon");
            // gameAreas[1] is the GT2 pill; clicking it makes game 2 current, so the next
            // thumbnail sets bezel_gt2.
            click(() => ((RectangleF[])R.Get(tv, "gameAreas"))[1]);
            Assert.Equal(2, run.Ui(() => R.Get(tv, "game")));
            click(thumb("BezelGray-gt2"));
            Written("launcher-tv.txt", "bezel_gt2=BezelGray-gt2");
            click(() => ((RectangleF[])R.Get(tv, "gameAreas"))[0]);
            // Back on GT1, Down moves to the import row and Confirm opens the file dialog for the
            // PNG. The imported file is copied into bezels/ and becomes GT1's bezel.
            Pad(run, Down);
            PadLater(run, Confirm);
            Choose(run, png);
            Assert.True(File.Exists(Path.Combine(LauncherRun.Base, "bezels", "moldura-teste.png")));
            Written("settings.cfg", "bezel=moldura-teste.png");
        }
    }

    [Fact]
    public void MemoryCardImportReplacesTheCardAndItsSavesAreShown()
    {
        LauncherRun.Reset();
        string file = Path.Combine(Path.GetTempPath(), "cartao.mcr");
        File.WriteAllBytes(file, Both);
        using (var run = new LauncherRun())
        {
            run.Call("ShowPage", 1);
            // Memória; card 2 has no file, so its action starts on Importar.
            Pad(run, Next, Next, Next, Next, Down);
            PadLater(run, Confirm);
            Choose(run, file);
            Form box = Dialog(run);
            // After the file is chosen a confirmation box appears; setting DialogResult to Yes
            // closes it and lets the import write the card.
            run.Ui(() => box.DialogResult = DialogResult.Yes);
            string card = (string)R.CallStatic(L, "MemoryCardPath", 2);
            LauncherRun.Wait(() => File.Exists(card));
            Assert.Equal(Both, File.ReadAllBytes(card));
            object row = run.Ui(() => ((IList)R.Get(run["tv"], "rows"))[2]);
            // Each save is listed with its blocks, and the total is 1 + 3 + 1 = 5 of 15.
            Assert.StartsWith("Gran Turismo (1 bloco) · Gran Turismo 2 (3 blocos) · OUTRO JOGO (1 bloco) · 5 de 15 blocos", run.Ui(() => ((Func<string>)R.Get(row, "Help"))()));
        }
    }

    [Fact]
    public void TheStatesTheRuntimeSavedAreListedWithTimeAndPreview()
    {
        LauncherRun.Reset();
        Directory.CreateDirectory(LauncherRun.Game);
        File.WriteAllBytes(Path.Combine(LauncherRun.Game, "Gran Turismo (USA).bin"), new byte[2352]);
        string state = Path.Combine(LauncherRun.Data, "gt1", "states", "slot01.gtss");
        // Passing "gt1" starts the game on launch with the disc found in game/.
        using (var run = new LauncherRun("gt1"))
        {
            LauncherRun.Wait(() => (IntPtr)run["activeWindow"], 30);
            run.Call("SendGameCommand", 3, 0);
            // Waiting for the .bmp beside the state file means the runtime has written both before
            // the game is closed.
            LauncherRun.Wait(() => File.Exists(state + ".bmp"));
            run.Call("CloseGame");
            run.WaitUi(() => !(bool)run["busy"], 30);
            // Page 5 lists the saved states, one row per slot, captioned "Estado N".
            run.Call("ShowPage", 5);
            object tv = run["tv"];
            int index = Rows(run).IndexOf("Estado 1");
            object row = run.Ui(() => ((IList)R.Get(tv, "rows"))[index]);
            string path = run.Ui(() => (string)R.Get(row, "StatePath"));
            Assert.Equal(Path.GetFullPath(state), Path.GetFullPath(path));
            // A state row's value is the state file's last write time in dd/MM HH:mm.
            Assert.Equal(File.GetLastWriteTime(state).ToString("dd/MM HH:mm"), run.Ui(() => ((Func<string>)R.Get(row, "Value"))()));
            // Down is pressed, at most 20 times, until the state row has focus; tv is then
            // repainted and stateCache is checked for a bitmap under the row's path.
            for (int i = 0; i < 20 && run.Ui(() => (int)R.Get(tv, "focus")) != index; i++) Pad(run, Down);
            run.Ui(() => ((Control)tv).Refresh());
            Assert.NotNull(run.Ui(() => ((Dictionary<string, Bitmap>)R.Get(tv, "stateCache"))[path]));
        }
    }

    [Fact]
    public void TheSystemSectionsLogAndFolderActionsRun()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            run.Call("ShowPage", 6);
            // From the language row: Pasta do jogo, Log global (run), back up to Pasta do jogo (run).
            run.Keys("Down", "Down", "Return", "Up", "Return");
            Assert.Contains("=== Gran Turismo 1 / USA ===", File.ReadAllText(Path.Combine(LauncherRun.Data, "launcher", "game-log.txt")));
            Assert.True(Directory.Exists(LauncherRun.Game));
        }
    }

    [Fact]
    public void ProfilesAndTheOutputFilterSurviveTheSettingsFile()
    {
        int[] saved = (int[])R.GetStatic(L, "SavedFilterToMenu"), menu = (int[])R.GetStatic(L, "MenuFilterToSaved");
        // The two tables must be inverses: for each index k, menu[saved[k]] == k. For example, if
        // saved[0] were 2, then menu[2] would have to be 0.
        Assert.Equal(Enumerable.Range(0, saved.Length), saved.Select(i => menu[i]));
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            // Each of the four profiles must be recognised again right after it is applied.
            for (int profile = 0; profile < 4; profile++)
            {
                run.Call("ApplyProfile", profile);
                Assert.Equal(profile, run.Call("MatchingProfile"));
            }
        }
        // Compatibility, then Qualidade (the output filters apart from 0), read back from the files.
        using (var run = new LauncherRun())
        {
            // Profile 3 was the last one applied in the previous run, so it must have been
            // persisted.
            Assert.Equal(3, run.Call("MatchingProfile"));
            run.Call("ApplyProfile", 2);
        }
        using (var run = new LauncherRun())
        {
            Assert.Equal(2, run.Call("MatchingProfile"));
            // Ticking integer scaling makes the settings match no profile, which is reported as
            // "Personalizado".
            run.Ui(() => ((CheckBox)run["integerScaling"]).Checked = true);
            Assert.Equal("Personalizado", run.Call("GetProfileName"));
            // From a custom setup, right starts at the first profile and left at the last.
            run.Call("StepProfile", 1);
            Assert.Equal(0, run.Call("MatchingProfile"));
            run.Ui(() => ((CheckBox)run["integerScaling"]).Checked = true);
            run.Call("StepProfile", -1);
            Assert.Equal(3, run.Call("MatchingProfile"));
        }
    }

    [Fact]
    public void CardImagesAreReadInTheirThreeFormatsAndTheirSavesNamed()
    {
        var saves = ((IEnumerable)R.CallStatic(L, "ParseCard", Both)).Cast<object>().ToList();
        // The region letter is dropped from the directory name: BASCUS-94194GT gives SCUS-94194,
        // while XX has no code to cut.
        Assert.Equal(new[] { "SCUS-94194", "SCES-02380", "XX" }, saves.Select(s => (string)R.Get(s, "Code")));
        Assert.Equal(new[] { "Gran Turismo", "Gran Turismo 2", "OUTRO JOGO" }, saves.Select(s => (string)R.CallStatic(L, "SaveName", s)));
        Assert.Equal(new[] { 2, 3, 4 }, (List<int>)R.Get(saves[1], "Blocks"));
        string path = Path.Combine(Path.GetTempPath(), "cartao.bin");
        Func<byte[], byte[]> read = bytes => { File.WriteAllBytes(path, bytes); return (byte[])R.CallStatic(L, "ReadCardImage", path); };
        // Three accepted formats: the raw card, the card behind a 0xf40-byte header starting
        // "123-456-STD", and the card behind a 0x40-byte header starting "VgsM". Each must give
        // back Both unchanged.
        Assert.Equal(Both, read(Both));
        Assert.Equal(Both, read(Encoding.ASCII.GetBytes("123-456-STD").Concat(new byte[0xf40 - 11]).Concat(Both).ToArray()));
        Assert.Equal(Both, read(Encoding.ASCII.GetBytes("VgsM").Concat(new byte[0x40 - 4]).Concat(Both).ToArray()));
        // One byte more than a known size is rejected.
        Assert.Null(read(Both.Concat(new byte[1]).ToArray()));
        // A directory frame in no known state, then a missing "MC".
        foreach (int at in new[] { 6 * 128, 0 })
        {
            // Frame 6 is unused in Both, so zeroing its state leaves it in no known state. Offset
            // 0 breaks the "MC" mark.
            byte[] broken = (byte[])Both.Clone();
            broken[at] = 0;
            Assert.Null(read(broken));
        }
    }

    [Fact]
    public void CardsFollowTheSideThatChangedSinceTheLastSync()
    {
        LauncherRun.Reset();
        byte[] a = Card(("BASCUS-94194GT", "A", 1)), b = Card(("BASCUS-94455GT", "B", 2)), c = Card(("XX", "C", 3));
        // Fingerprint of a card's bytes, as stored in the .entregue file beside a session copy.
        Func<byte[], string> print = data => (string)R.CallStatic(L, "Fingerprint", data);
        using (var run = new LauncherRun())
        {
            string local = (string)R.CallStatic(L, "MemoryCardPath", 1), folder = Path.Combine(LauncherRun.Data, "nuvem"), shared = Path.Combine(folder, "memcard1.mcd");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            // Points the launcher at a shared card folder, so SyncMemoryCards copies between the
            // local card and memcard1.mcd there.
            R.Set(run.Form, "memcardFolder", folder);
            Func<bool> sync = () => (bool)run.Call("SyncMemoryCards", true);
            File.WriteAllBytes(local, a);
            // With no shared card yet, the first sync copies the local card out.
            Assert.True(sync());
            Assert.Equal(a, File.ReadAllBytes(shared));
            // Only the launcher's card moved since: it goes to the folder; then only the folder's moved: it comes back.
            File.WriteAllBytes(local, c);
            Assert.True(sync());
            Assert.Equal(c, File.ReadAllBytes(shared));
            File.WriteAllBytes(shared, b);
            Assert.True(sync());
            Assert.Equal(b, File.ReadAllBytes(local));
            // After a game the session's copy is taken back when the global card is as it was handed over…
            string session = Path.Combine(LauncherRun.Data, "gt1"), copy = Path.Combine(session, "memcard1.mcd");
            Directory.CreateDirectory(session);
            File.WriteAllBytes(copy, a);
            // .entregue records the global card at hand-over as b, which the local card still is,
            // so only the session side changed. Its copy a is taken back into the local card and
            // removed.
            File.WriteAllText(copy + ".entregue", print(b));
            object[] args = { session, false, false };
            Assert.True((bool)run.Call("ShareSessionCards", args));
            Assert.Equal(a, File.ReadAllBytes(local));
            Assert.False(File.Exists(copy));
            // …and left in place when both changed.
            File.WriteAllBytes(copy, c);
            // Now the local card is a but .entregue says b, so both sides changed. The call
            // returns false, sets the by-reference third argument, and moves nothing.
            File.WriteAllText(copy + ".entregue", print(b));
            args[2] = false;
            Assert.False((bool)run.Call("ShareSessionCards", args));
            Assert.True((bool)args[2]);
            Assert.Equal(a, File.ReadAllBytes(local));
            Assert.True(File.Exists(copy));
        }
    }
}
