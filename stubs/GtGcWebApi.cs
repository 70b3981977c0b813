// Stand-in for GtGcWebApi, the outside disc database client: it answers from a local record folder.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class GtGcWebApi
{
    /// <summary>
    /// The record folder is GTRECOMP_DISC_DB, else data/launcher/discdb beside the launcher. Each
    /// *.txt file in it holds records, one a line: alias|slot|sha1|md5|length.
    /// </summary>
    private static readonly string Records = Environment.GetEnvironmentVariable("GTRECOMP_DISC_DB") ??
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)), "data", "launcher", "discdb");

    private static string[] ReadRecords()
    {
        return Directory.Exists(Records) ? Directory.GetFiles(Records, "*.txt").SelectMany(File.ReadLines).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray() : new string[0];
    }

    /// <summary>
    /// The database's data is available once it holds a record.
    /// </summary>
    public static Task<bool> DataAvailableAsync()
    {
        return Task.Run(() => ReadRecords().Length > 0);
    }

    /// <summary>
    /// A disc is recorded when a record of the same alias and slot holds its SHA-1, MD5 and length.
    /// </summary>
    public static Task<bool> TryRecordDiscAsync(string alias, int slot, string sha1, string md5, long length)
    {
        string disc = string.Join("|", alias, slot, sha1, md5, length);
        return Task.Run(() => ReadRecords().Any(record => record.Equals(disc, StringComparison.OrdinalIgnoreCase)));
    }
}
