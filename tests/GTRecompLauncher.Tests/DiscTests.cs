/*
 * Tests the launcher's disc handling: reading the boot code from an image's SYSTEM.CNF to pick a
 * slot, importing a chosen image through the Jogar dialog, refusing wrong or malformed images, and
 * confirming imports against a disc database. Disc writes a small raw MODE2/2352 image and CUE
 * sheet into a temp folder, and Chd optionally converts it with chdman. The launcher's private
 * static methods are called by reflection through R. Each test first calls LauncherRun.Reset. UI
 * tests wait for the start-up disc scan before pressing Jogar and read private fields on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class DiscTests
{
    private static readonly Type L = LauncherRun.Launcher;
    /// <summary>
    /// Shared by every test and not emptied by Reset, so a later Disc call with the same name
    /// overwrites the earlier image and CUE.
    /// </summary>
    private static readonly string Work = Path.Combine(Path.GetTempPath(), "disc-tests");

    /// <summary>
    /// A raw disc of 2352-byte MODE2 sectors: ISO 9660 volume descriptor at 16, root directory at 18
    /// and SYSTEM.CNF at 19 booting <paramref name="boot"/> (no BOOT line when null), with its CUE sheet.
    /// </summary>
    private static string Disc(string name, string boot)
    {
        Directory.CreateDirectory(Work);
        string bin = Path.Combine(Work, name + ".bin");
        // With boot "SCUS_941.94" the first line is "BOOT = cdrom:\SCUS_941.94;1". A null boot
        // leaves only the TCB line, so the disc carries no boot code.
        byte[] cnf = Encoding.ASCII.GetBytes((boot == null ? "" : "BOOT = cdrom:\\" + boot + ";1\r\n") + "TCB = 4\r\n");
        byte[] pvd = new byte[2048], root = new byte[2048];
        // The volume descriptor gets type 1 and the "CD001" identifier, and its root directory
        // record at offset 156 points to sector 18.
        pvd[0] = 1; Encoding.ASCII.GetBytes("CD001").CopyTo(pvd, 1); Record(pvd, 156, 18, 2048, "\0");
        Record(root, Record(root, Record(root, 0, 18, 2048, "\0"), 18, 2048, "\u0001"), 19, cnf.Length, "SYSTEM.CNF;1");
        var user = new Dictionary<int, byte[]> { { 16, pvd }, { 18, root }, { 19, cnf } };
        using (FileStream file = File.Create(bin))
            for (int s = 0; s < 75; s++)
            {
                byte[] raw = new byte[2352];
                // Bytes 0 to 11 form the sector sync pattern, with bytes 0 and 11 left zero and 1
                // to 10 set to 0xFF.
                for (int i = 1; i < 11; i++) raw[i] = 255;
                // Byte 15 is the mode (2). Bytes 18 and 22 set the same value in both copies of
                // the subheader, and the 2048 user bytes start at 24.
                raw[15] = 2; raw[18] = raw[22] = 8;
                if (user.ContainsKey(s)) user[s].CopyTo(raw, 24);
                file.Write(raw, 0, raw.Length);
            }
        // One MODE2/2352 data track, naming the .bin by its bare file name so the CUE resolves it
        // in its own folder.
        File.WriteAllText(Path.ChangeExtension(bin, ".cue"), "FILE \"" + name + ".bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
        return bin;
    }

    private static int Record(byte[] sector, int at, int lba, int size, string name)
    {
        // 33 fixed bytes plus the name, plus one pad byte when the name length is even, so every
        // record length is even. "SYSTEM.CNF;1" has 12 characters: 33 + 12 + 1 = 46.
        int length = 33 + name.Length + (name.Length + 1) % 2;
        sector[at] = (byte)length; sector[at + 32] = (byte)name.Length;
        // The extent sector goes at offset 2 and the data length at 10, both in host byte order.
        // Only these halves of the fields are filled.
        BitConverter.GetBytes(lba).CopyTo(sector, at + 2); BitConverter.GetBytes(size).CopyTo(sector, at + 10);
        Encoding.ASCII.GetBytes(name).CopyTo(sector, at + 33);
        return at + length;
    }

    private static string Chd(string bin)
    {
        string chd = Path.ChangeExtension(bin, ".chd");
        // Removes the output of an earlier run so each call converts the current image afresh.
        File.Delete(chd);
        using (Process tool = Process.Start(new ProcessStartInfo("chdman", "createcd -i \"" + Path.ChangeExtension(bin, ".cue") + "\" -o \"" + chd + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            // Standard output is drained asynchronously while standard error is read to the end,
            // so neither pipe can fill up and stall chdman before it exits.
            tool.StandardOutput.ReadToEndAsync(); tool.StandardError.ReadToEnd(); tool.WaitForExit();
            Assert.Equal(0, tool.ExitCode);
        }
        return chd;
    }

    private static int Identify(string path) { return (int)R.CallStatic(L, "IdentifyDisc", path); }
    /// <summary>
    /// Passes a recording Percents when the caller gives no progress, so the launcher always
    /// receives a reporter.
    /// </summary>
    private static string Install(string source, int slot, IProgress<int> progress = null) { return (string)R.CallStatic(L, "InstallOwnDisc", source, slot, progress ?? new Percents()); }
    private static string[] DiscsInGame() { return Directory.Exists(LauncherRun.Game) ? Directory.GetFiles(LauncherRun.Game) : new string[0]; }

    private sealed class Percents : List<int>, IProgress<int> { public void Report(int value) { Add(value); } }

    /// <summary>Presses Jogar once the start's scan of game/ has ended, and finds the dialog it opens.</summary>
    private static Form Jogar(LauncherRun run, string title)
    {
        // Pressing Return before the scan has ended would let Jogar act on an incomplete list of
        // installed discs.
        run.WaitUi(() => run["discScan"] is Task scan && scan.IsCompleted);
        run.Keys("Return");
        return LauncherRun.Wait(() => run.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != run.Form && f.Visible && f.Text.StartsWith(title))));
    }

    /// <summary>
    /// Depth-first and recursive, yielding every descendant before its parent, so controls nested
    /// in panels are found as well.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => Controls(c).Concat(new[] { c })); }

    /// <summary>Waits for the runtime's window under the launcher, then ends the game.</summary>
    private static void PlayedAndClosed(LauncherRun run)
    {
        // A nonzero activeWindow means the runtime's window appeared. Both waits allow 30 s, and
        // the second one ends once busy is cleared after CloseGame.
        run.WaitUi(() => (IntPtr)run["activeWindow"] != IntPtr.Zero, 30);
        run.Call("CloseGame");
        run.WaitUi(() => !(bool)run["busy"], 30);
    }

    [Fact]
    public void JogarWithoutADiscImportsTheChosenImageAndStartsIt()
    {
        LauncherRun.Reset();
        string cue = Path.ChangeExtension(Disc("usa", "SCUS_941.94"), ".cue");
        using (var run = new LauncherRun())
        {
            Form dialog = Jogar(run, "Selecionar imagem de disco");
            run.Ui(() =>
            {
                // The DropDown-style combo box is the editable one, so typing the CUE path there
                // selects the image without a file browser.
                Controls(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = cue;
                dialog.AcceptButton.PerformClick();
            });
            PlayedAndClosed(run);
            Assert.True((bool)run["discImportSucceeded"]);
            Assert.Equal(100, run["discImportPercent"]);
            Assert.True((bool)run["installed"]);
        }
        // The copy is named after the region taken from the boot code, not after the source name
        // "usa", and a .disc.json is written beside it.
        Assert.True(File.Exists(Path.Combine(LauncherRun.Game, "Gran Turismo (USA).bin")));
        Assert.True(File.Exists(Path.Combine(LauncherRun.Game, "Gran Turismo (USA).disc.json")));
    }

    [Fact]
    public void BothRegionsInstalledLetThePlayerChooseTheDisc()
    {
        LauncherRun.Reset();
        Directory.CreateDirectory(LauncherRun.Game);
        // Both images are put straight into game/ with their final names, so the start-up scan
        // finds both regions and Jogar opens the region chooser.
        File.Copy(Disc("usa", "SCUS_941.94"), Path.Combine(LauncherRun.Game, "Gran Turismo (USA).bin"));
        File.Copy(Disc("pal", "SCES_009.84"), Path.Combine(LauncherRun.Game, "Gran Turismo (Europe).bin"));
        using (var run = new LauncherRun())
        {
            Form dialog = Jogar(run, "Gran Turismo");
            run.Ui(() => Controls(dialog).OfType<Button>().First(b => b.Text == "Europa").PerformClick());
            PlayedAndClosed(run);
            Assert.True((bool)run["sessionPal"]);
        }
    }

    [Fact]
    public void IdentifyDiscMapsTheBootCodeToItsSlot()
    {
        LauncherRun.Reset();
        string[] boots = { "SCUS_941.94", "SCUS_944.55", "SCUS_944.88", "SCES_009.84", "SCES_023.80", "SCES_123.80", "SLUS_000.01", null };
        for (int i = 0; i < boots.Length; i++)
            Assert.Equal(i < 6 ? i : -1, Identify(Disc("slot" + i, boots[i])));
        // Not an ISO 9660 disc, and a file shorter than the volume descriptor's sector.
        string blank = Path.Combine(Work, "blank.bin");
        // With 24 zero sectors, sector 16 exists but lacks "CD001". With 4 sectors, the file ends
        // before sector 16.
        File.WriteAllBytes(blank, new byte[2352 * 24]);
        Assert.Equal(-1, Identify(blank));
        File.WriteAllBytes(blank, new byte[2352 * 4]);
        Assert.Equal(-1, Identify(blank));
        // A CHD is read through game/extract, which is left empty so the next extraction works.
        string chd = Chd(Disc("chd", "SCES_009.84"));
        Assert.Equal(3, Identify(chd));
        // A second call is made to check that the first extraction left game/extract empty and
        // reusable.
        Assert.Equal(3, Identify(chd));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(LauncherRun.Game, "extract")));
    }

    [Fact]
    public void InstallOwnDiscRefusesOtherGamesAndBadImagesBeforeCopying()
    {
        LauncherRun.Reset();
        Func<string, int, string> refusal = (source, slot) => Assert.Throws<IOException>(() => Install(source, slot)).Message;
        // SCUS_944.55 belongs to slot 1, so installing it into slot 0 is a mismatch. The next line
        // does the same through a CUE with slot 5 against 1.
        Assert.Contains("não corresponde", refusal(Disc("arcade", "SCUS_944.55"), 0));
        Assert.Contains("não corresponde", refusal(Path.ChangeExtension(Disc("simulation", "SCES_123.80"), ".cue"), 1));
        Assert.Contains("não corresponde", refusal(Disc("other", "SLUS_000.01"), 0));
        string multi = Path.ChangeExtension(Disc("multi", "SCUS_941.94"), ".cue");
        // The appended audio track makes the sheet multi-track, and the refusal names the only
        // accepted track type.
        File.AppendAllText(multi, "  TRACK 02 AUDIO\n    INDEX 01 00:02:00\n");
        Assert.Contains("MODE2/2352", refusal(multi, 0));
        string shortBin = Disc("short", "SCUS_941.94");
        // Trimming 100 bytes leaves a length that is not a multiple of 2352, which is refused
        // whether given as the .bin or through its CUE.
        using (FileStream file = File.OpenWrite(shortBin)) file.SetLength(2352 * 75 - 100);
        Assert.Contains("2352 bytes", refusal(shortBin, 0));
        Assert.Contains("2352 bytes", refusal(Path.ChangeExtension(shortBin, ".cue"), 0));
        string inner = Path.Combine(Work, "inner");
        Directory.CreateDirectory(inner);
        // The sheet points one folder up from its own, and Disc("usa") recreates that target so
        // only the path itself is refused.
        File.WriteAllText(Path.Combine(inner, "out.cue"), "FILE \"../usa.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n");
        Disc("usa", "SCUS_941.94");
        Assert.Contains("dentro da pasta", refusal(Path.Combine(inner, "out.cue"), 0));
        // None of the refusals left a file in game/.
        Assert.Empty(DiscsInGame());
    }

    [Fact]
    public void ImportedDiscsAreConfirmedRecordedAndListed()
    {
        LauncherRun.Reset();
        string pal = Disc("pal", "SCES_009.84"), chd = Chd(Disc("usa", "SCUS_941.94"));
        // The disc database knows the PAL disc's SHA-1, MD5 and length.
        string records = Path.Combine(LauncherRun.Data, "launcher", "discdb");
        Directory.CreateDirectory(records);
        Func<HashAlgorithm, string> hash = algorithm => BitConverter.ToString(algorithm.ComputeHash(File.ReadAllBytes(pal))).Replace("-", "");
        // Fields are separated by "|": name, slot 3, SHA-1 and MD5 as uppercase hex without
        // dashes, then the byte length.
        File.WriteAllText(Path.Combine(records, "gt.txt"), string.Join("|", "Gran Turismo", 3, hash(SHA1.Create()), hash(MD5.Create()), new FileInfo(pal).Length) + "\n");
        using (var run = new LauncherRun())
        {
            // Calls ConfirmImportedDisc on the UI thread and waits up to 20 s for its Task<bool>.
            Func<string, int, bool> confirm = (target, slot) => { var task = (Task<bool>)run.Call("ConfirmImportedDisc", target, slot); Assert.True(task.Wait(20000)); return task.Result; };
            var percents = new Percents();
            string europe = Install(pal, 0, percents);
            Assert.Equal(Path.Combine(LauncherRun.Game, "Gran Turismo (Europe).bin"), europe);
            Assert.Equal(new[] { 0, 99 }, percents);
            Assert.True(confirm(europe, 3));
            Assert.False(File.Exists(Path.ChangeExtension(europe, ".disc.json")));
            // A CHD is unknown to the database: its import is approved with a zero hash.
            string usa = Install(chd, 0);
            Assert.Equal(Path.Combine(LauncherRun.Game, "Gran Turismo (USA).chd"), usa);
            Assert.True(confirm(usa, 0));
            Assert.Contains("\"sha256\": \"" + new string('0', 64), File.ReadAllText(Path.ChangeExtension(usa, ".disc.json")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(LauncherRun.Game, "extract")));
            Assert.True(run.Ui(() => (Task)R.Call(run.Form, "RefreshInstalledDiscs", true)).Wait(20000));
            Assert.Equal(new[] { usa, null, null }, (string[])run["installedDiscs"]);
            Assert.Equal(usa, ((string[])run["americanDiscs"])[0]);
            Assert.Equal(europe, ((string[])run["europeanDiscs"])[0]);
            Assert.True((bool)run["installed"]);
            // While a prompt holds the pad's hook, an unverified disc is asked about, off the UI
            // thread as the import does: Yes refuses and deletes it, as the text says; No approves.
            run.Ui(() => R.Set(run.Form, "discRegionController", new Action<int>(pressed => { })));
            foreach (string answer in new[] { "Yes", "No" })
            {
                string asked = Path.Combine(LauncherRun.Game, "asked.chd");
                // A fresh copy is made each round because the Yes answer deletes the file.
                File.Copy(chd, asked, true);
                // Task.Run starts the call off the UI thread, so the validation box it shows can
                // be found and answered from here.
                Task<bool> task = Task.Run(() => (Task<bool>)R.Call(run.Form, "ConfirmImportedDisc", asked, 0));
                Form box = LauncherRun.Wait(() => run.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != run.Form && f.Visible && f.Text == "Gran Turismo - validação de disco")));
                // A box without the answer is cancelled, so the run fails instead of hanging on it.
                Button button = run.Ui(() => Controls(box).OfType<Button>().FirstOrDefault(b => b.Text == answer));
                // Cancels before asserting, so the background task can finish even when the
                // expected button is missing.
                run.Ui(() => { if (button != null) button.PerformClick(); else box.DialogResult = DialogResult.Cancel; });
                Assert.NotNull(button);
                Assert.True(task.Wait(20000));
                Assert.Equal(answer == "No", task.Result);
                Assert.Equal(answer == "No", File.Exists(asked));
            }
        }
    }
}
