using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed partial class Launcher : Form
{
    /// <summary>
    /// Slots 0–2 are the USA discs (GT1, GT2 Arcade, GT2 Simulation) and 3–5 their PAL discs. Both
    /// tables are indexed by slot: the boot product code, and the name an imported disc takes in
    /// game/, so a USA and a PAL disc of one game sit side by side.
    /// </summary>
    private static readonly string[] DiscCodes = { "SCUS-94194", "SCUS-94455", "SCUS-94488", "SCES-00984", "SCES-02380", "SCES-12380" };
    private static readonly string[] DiscNames = {
        "Gran Turismo (USA)", "Gran Turismo 2 (USA) (Arcade)", "Gran Turismo 2 (USA) (Simulation)",
        "Gran Turismo (Europe)", "Gran Turismo 2 (Europe) (Arcade)", "Gran Turismo 2 (Europe) (Simulation)"
    };
    private const int DiscGt1 = 0, DiscPalGt1 = 3;
    private int DiscGt2 { get { return 1 + selectedGt2Disc; } }
    /// <summary>
    /// The first alias is the name the disc database files the first game under.
    /// </summary>
    private static readonly string[] Gt1Aliases = { "Gran Turismo", "GT1" };
    /// <summary>
    /// Discs handed over as CUE sheets rather than imported sit in these folders. They are
    /// properties: this file's static fields are set before Launcher.cs sets GameFolder.
    /// </summary>
    private static string Gt1ProvidedDataFolder { get { return Path.Combine(GameFolder, "gt1"); } }
    private static string Gt2ProvidedDataFolder { get { return Path.Combine(GameFolder, "gt2"); } }
    /// <summary>
    /// GT1 means the USA disc; the PAL one only counts as available, so the region is picked when
    /// the game starts. GT2 is the selected mode's disc of either region.
    /// </summary>
    private string Gt1Disc { get { return americanDiscs[DiscGt1]; } }
    private bool Gt1DiscsAvailable { get { return installedDiscs[DiscGt1] != null; } }
    private string Gt2Disc { get { return installedDiscs[DiscGt2]; } }

    private static int IdentifyDisc(string path)
    {
        string image = path;
        try
        {
            // A CHD is read through a raw extraction in game/extract, removed afterwards.
            if (Path.GetExtension(path).Equals(".chd", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(ExtractFolder);
                image = Path.Combine(ExtractFolder, Path.GetFileNameWithoutExtension(path) + ".bin");
                File.Delete(image); File.Delete(Path.ChangeExtension(image, ".cue"));
                ExtractChd(path, Path.ChangeExtension(image, ".cue"), image);
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(image)))
            {
                Tuple<uint, uint> config = FindDiscFile(reader, ReadUserSector(reader, 16), "SYSTEM.CNF");
                string text = Encoding.ASCII.GetString(ReadUserSector(reader, config.Item1), 0, (int)Math.Min(config.Item2, 2048));
                // "BOOT = cdrom:\SCUS_941.94;1" names the product code SCUS-94194.
                Match boot = Regex.Match(text, "BOOT\\s*=\\s*cdrom:\\\\*([A-Z]{4})_(\\d{3})\\.(\\d{2})", RegexOptions.IgnoreCase);
                return boot.Success ? Array.IndexOf(DiscCodes, (boot.Groups[1].Value + "-" + boot.Groups[2].Value + boot.Groups[3].Value).ToUpperInvariant()) : -1;
            }
        }
        catch (IOException) { return -1; }
        catch (UnauthorizedAccessException) { return -1; }
        finally
        {
            if (image != path) { File.Delete(image); File.Delete(Path.ChangeExtension(image, ".cue")); }
        }
    }

    /// <summary>
    /// The scan of game/ runs off the UI thread and callers share a running scan unless restart
    /// asks for a new one. Its result, the disc of each slot or null, is applied here.
    /// </summary>
    private async Task RefreshInstalledDiscs(bool restart)
    {
        if (restart || discScan == null || discScan.IsCompleted)
        {
            discScan = Task.Run(() => DiscNames.Select(name => DiscExtensions.Select(extension => Path.Combine(GameFolder, name + extension)).FirstOrDefault(File.Exists)).ToArray());
        }
        string[] found = await discScan;
        for (int i = 0; i < 3; i++)
        {
            americanDiscs[i] = found[i]; europeanDiscs[i] = found[i + 3];
            installedDiscs[i] = found[i] ?? found[i + 3];
        }
        installed = installedDiscs[DiscGt1] != null;
        UpdateInstallControls();
        if (pictureHome != null) { pictureHome.Invalidate(); }
    }

    private sealed class DiscFingerprint
    {
        private readonly string path;
        public readonly long ByteLength;

        public DiscFingerprint(string path) { this.path = path; ByteLength = new FileInfo(path).Length; }

        public string Sha1 { get { return Hash(SHA1.Create()); } }
        public string Md5 { get { return Hash(MD5.Create()); } }
        /// <summary>
        /// The database holds raw images: a CHD's own bytes match none of its records.
        /// </summary>
        public bool SupportsOnlineDatabase { get { return !Path.GetExtension(path).Equals(".chd", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// A disc is verified when the .disc.json record beside it names the disc's own SHA-256.
        /// An approved but unverified import records zeros, which never match.
        /// </summary>
        public bool Verify()
        {
            string record = Path.ChangeExtension(path, ".disc.json");
            object sha256;
            return File.Exists(record) && new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(record)).TryGetValue("sha256", out sha256)
                && string.Equals(sha256 as string, HashFile(path), StringComparison.OrdinalIgnoreCase);
        }

        private string Hash(HashAlgorithm algorithm)
        {
            using (algorithm) using (FileStream file = File.OpenRead(path)) { return BitConverter.ToString(algorithm.ComputeHash(file)).Replace("-", ""); }
        }
    }
}
