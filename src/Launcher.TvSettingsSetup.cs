/*
 * Backs the launcher's TV-style settings screen. It reads and writes a key=value preferences file,
 * builds the hidden settings overlay, passes pad input to it, and wraps WinForms combo boxes and
 * check boxes as TvRow objects. It also sets process DPI awareness and the scale factor behind
 * ScaleForDpi, loads body and title fonts once, and reports which drawing path the last game
 * session used by scanning its log. LoadTvPreferences fills the fields that WriteTvPreferences
 * writes back; saving only sets a pending flag and leaves the write to SchedulePreferenceWrite.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

internal sealed partial class Launcher : Form
{
    /// <summary>
    /// Finds the most recently written gt.log across the GT1 and GT2 data folders and reports the
    /// drawing mode it records, caching the answer by that file's write time. Returns null when no
    /// log exists or reading fails, and an empty string when the log has no drawing line.
    /// </summary>
    private static string LastDrawing()
    {
        try
        {
            string[] logs =
            {
                Path.Combine(Gt1DataFolder, "gt.log"),
                Path.Combine(Gt1DataFolder, "pal", "gt.log"),
                Path.Combine(DataFolder, "gt2", "arcade", "gt.log"),
                Path.Combine(DataFolder, "gt2", "arcade", "pal", "gt.log"),
                Path.Combine(DataFolder, "gt2", "simulation", "gt.log"),
                Path.Combine(DataFolder, "gt2", "simulation", "pal", "gt.log"),
            };
            string newest = null;
            DateTime newestTime = DateTime.MinValue;
            foreach (string log in logs)
            {
                if (!File.Exists(log)) continue;
                DateTime time = File.GetLastWriteTimeUtc(log);
                // Strict greater-than keeps the earlier listed path when two logs have the same
                // write time.
                if (newest == null || time > newestTime) { newest = log; newestTime = time; }
            }
            if (newest == null) return null;
            // Cache hit only when the newest log's timestamp equals the one stored at the last
            // parse; a different file with the same stamp would also hit.
            if (lastDrawing != null && newestTime == lastDrawingStamp) return lastDrawing;

            string result = null;
            // FileShare.ReadWrite allows opening the log while a running game still holds it open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(
                       newest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line;
                int seen = 0;
                // The post-increment check caps the scan at the first 400 lines; the 401st line is
                // read by ReadLine but not examined.
                while ((line = reader.ReadLine()) != null && seen++ < 400)
                {
                    int marker = line.IndexOf("drawing: graphics card (");
                    if (marker >= 0)
                    {
                        // 24 is the length of the marker text, so Substring starts just after the
                        // opening parenthesis; "drawing: graphics card (X)" yields "X" once the
                        // trailing ')' is trimmed.
                        string card = line.Substring(marker + 24).TrimEnd(')');
                        result = Translate("Última sessão: placa de vídeo") + " · " + card;
                        break;
                    }
                    // The "processor (" form must be tested before the bare "processor" test
                    // below, which would also match it and give the plainer message.
                    if (line.Contains("drawing on the graphics card unavailable") ||
                        line.Contains("drawing: processor ("))
                    {
                        result = Translate("Última sessão: processador (a placa não pôde desenhar)");
                        break;
                    }
                    if (line.Contains("drawing: processor"))
                    {
                        result = Translate("Última sessão: processador");
                        break;
                    }
                }
            }
            // Storing "" rather than null marks a log that was parsed but had no drawing line, so
            // the timestamp check above can still return the cached value.
            lastDrawing = result ?? "";
            lastDrawingStamp = newestTime;
            return lastDrawing;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Builds extra renderer arguments, each with a leading space so the result can be appended
    /// directly; empty when the modern runtime is off. The renderer option is always present, with
    /// drawMode clamped to 0..2.
    /// </summary>
    private string TvEffectOptions()
    {
        if (!UseModernRuntime) return "";
        string result = "";
        if (gpuAntiAliasing.Checked && aaMode == 1) result += " --aa-smaa";
        if (bloomLevel > 0) result += " --bloom " + bloomLevel;
        // LUT index 0 adds nothing; only 1 to 3 add an option.
        if (colorLut >= 1 && colorLut <= 3) result += " --color-lut " + LutKeys[colorLut];
        result += " --renderer " + DrawKeys[Math.Max(0, Math.Min(2, drawMode))];
        return result;
    }

    /// <summary>
    /// Reads dpi_aware straight from the preferences file, and any line equal to dpi_aware=0 after
    /// trimming turns awareness off. DpiScale is measured only when the process was marked aware,
    /// and is never below 1.
    /// </summary>
    private static void ConfigureDpi()
    {
        bool awarePreference = true;
        try
        {
            if (File.Exists(TvPreferences))
                foreach (string line in File.ReadLines(TvPreferences))
                    if (line.Trim() == "dpi_aware=0") awarePreference = false;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (awarePreference && Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            try { DpiAware = SetProcessDPIAware(); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        if (DpiAware)
        {
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    DpiScale = Math.Max(1f, graphics.DpiX / 96f);
            }
            catch (Exception) { DpiScale = 1f; }
        }
    }

    /// <summary>
    /// For example, 10 at scale 1.25 gives 12.5, which Math.Round rounds to the even value 12.
    /// </summary>
    internal static int ScaleForDpi(int value)
    {
        return (int)Math.Round(value * DpiScale);
    }

    /// Prefers the system's Segoe UI Variable and Semibold cuts for body text
    /// and the bundled Titillium Web fonts for titles. The embedded fonts are
    /// also registered with GDI.
    private static void PrepareFonts()
    {
        // The flag is set before any work, so a failure part-way through still prevents later
        // reruns.
        if (fontsReady) return;
        fontsReady = true;
        try
        {
            // If Segoe UI Variable Text is missing, bodyFamily keeps its prior value, and the
            // small and semibold fallbacks copy that value.
            List<string> installed = new System.Drawing.Text.InstalledFontCollection()
                .Families.Select(f => f.Name).ToList();
            if (installed.Contains("Segoe UI Variable Text")) bodyFamily = "Segoe UI Variable Text";
            if (installed.Contains("Segoe UI Variable Small")) smallFamily = "Segoe UI Variable Small";
            else smallFamily = bodyFamily;
            if (installed.Contains("Segoe UI Semibold")) semiFamily = "Segoe UI Semibold";
            else semiFamily = bodyFamily;
        }
        catch (Exception) { }
        foreach (string resource in new string[] { "GT.Font.SemiBold", "GT.Font.Bold" })
        {
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream(resource))
                {
                    if (stream == null) continue;
                    // The resource bytes are copied into a block from AllocCoTaskMem, which both
                    // the private collection and GDI registration read; the block is not freed in
                    // this method.
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    IntPtr memory = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(data.Length);
                    System.Runtime.InteropServices.Marshal.Copy(data, 0, memory, data.Length);
                    embeddedFonts.AddMemoryFont(memory, data.Length);
                    uint installs = 0;
                    // Registers the same font data with GDI, which TextRenderer draws through; a
                    // missing library or entry point is ignored.
                    try { AddFontMemResourceEx(memory, (uint)data.Length, IntPtr.Zero, ref installs); }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                }
            }
            catch (IOException) { }
            catch (ArgumentException) { }
        }
        try
        {
            foreach (FontFamily family in embeddedFonts.Families)
            {
                if (family.Name == "Titillium Web SemiBold" && family.IsStyleAvailable(FontStyle.Regular))
                    titleSemibold = family;
                if (family.Name == "Titillium Web" && family.IsStyleAvailable(FontStyle.Bold))
                    titleBold = family;
            }
        }
        catch (Exception) { }
        // Each title family is kept only if it measures; otherwise an installed family with the
        // same name is tried, and null results when neither works.
        titleSemibold = UsableFamily(titleSemibold, "Titillium Web SemiBold", FontStyle.Regular);
        titleBold = UsableFamily(titleBold, "Titillium Web", FontStyle.Bold);
    }

    /// Returns the first of the given family and the installed family of that
    /// name that measures a real height and width, or null if neither does.
    private static FontFamily UsableFamily(FontFamily family, string name, FontStyle style)
    {
        // The given family is tried first, then the installed one. A candidate passes only when a
        // 12-pixel font in the requested style has a positive height and a positive measured width
        // for a sample word.
        foreach (FontFamily candidate in new FontFamily[] { family, InstalledFamily(name) })
        {
            if (candidate == null) continue;
            try
            {
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics graphics = Graphics.FromImage(probe))
                using (Font font = new Font(candidate, 12, style, GraphicsUnit.Pixel))
                    if (font.GetHeight(graphics) > 0 &&
                        TextRenderer.MeasureText(graphics, "Gráficos", font).Width > 0)
                        return candidate;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Returns null when no installed family has exactly this name or enumeration throws.
    /// </summary>
    private static FontFamily InstalledFamily(string name)
    {
        try
        {
            return new System.Drawing.Text.InstalledFontCollection()
                .Families.FirstOrDefault(f => f.Name == name);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Preferences and the achievement account are loaded before TvSettings is constructed. The
    /// overlay is added hidden over the dashboard. Status and device text changes repaint it only
    /// while it is visible, and status changes also record when the message appeared.
    /// </summary>
    private void BuildTvSettings()
    {
        LoadTvPreferences();
        LoadAchievementAccount();
        tv = new TvSettings(this)
        {
            Dock = DockStyle.Fill,
            Visible = false,
            TabStop = true,
            AccessibleName = Translate("Configurações"),
        };
        dashboard.Controls.Add(tv);
        tv.BringToFront();
        status.TextChanged += delegate
        {
            statusShownAt = Environment.TickCount;
            if (tv.Visible) tv.Invalidate();
        };
        devices.TextChanged += delegate { if (tv.Visible) tv.Invalidate(); };
    }

    private void ShowTvSettings(int page)
    {
        HideFocusRing();
        // An unknown page gives IndexOf -1, which is clamped to the first section.
        tv.OpenSection(Math.Max(0, Array.IndexOf(TvSectionPages, page)));
        tv.BringToFront();
        tv.Visible = true;
        tv.Focus();
    }

    /// <summary>
    /// Returns true when the visible overlay took the pad input, and false so the caller can handle
    /// it otherwise.
    /// </summary>
    private bool TvHandlePad(int pressed)
    {
        if (tv == null || !tv.Visible) return false;
        tv.Pad(pressed);
        return true;
    }

    private void LoadTvPreferences()
    {
        try
        {
            if (!File.Exists(TvPreferences)) return;
            foreach (string line in File.ReadLines(TvPreferences))
            {
                // A split limit of 2 keeps any further '=' inside the value. Lines without '=' are
                // skipped, and unknown keys or out-of-range numbers are ignored, so the field
                // keeps its current value.
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2) continue;
                int parsed;
                if (parts[0] == "gt2_disc" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed <= 1)
                    selectedGt2Disc = parsed;
                else if (parts[0] == "language")
                {
                    int index = Array.IndexOf(LanguageCodes, parts[1]);
                    if (index >= 0) uiLanguage = index;
                }
                else if (parts[0] == "gt2_draw_distance") gt2DrawDistance = parts[1] == "1";
                else if (parts[0] == "dpi_aware") dpiPreference = parts[1].Trim() != "0";
                else if (parts[0] == "aa_mode" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed <= 1) aaMode = parsed;
                else if (parts[0] == "bloom" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed <= 2) bloomLevel = parsed;
                else if (parts[0] == "color_lut" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed <= 3) colorLut = parsed;
                else if (parts[0] == "draw_mode" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed <= 2)
                { drawMode = parsed; ProfileForProcessor = parsed == 2; }
                else if (parts[0] == "ui_size" && int.TryParse(parts[1], out parsed) && parsed >= 0 && parsed < UiSizeNames.Length) uiSize = parsed;
                else if (parts[0] == "memcard_folder") memcardFolder = parts[1].Trim();
                else if (parts[0].StartsWith("memcard_global_sync_", StringComparison.Ordinal) &&
                         int.TryParse(parts[0].Substring("memcard_global_sync_".Length), out parsed) &&
                         parsed >= 0 && parsed < memcardSynced.Length)
                    memcardSynced[parsed] = parts[1].Trim();
                else if (parts[0] == "favorite_game" && int.TryParse(parts[1], out parsed) && (parsed == 1 || parsed == 2)) favoriteGame = parsed;
                else if (parts[0] == "bezel_gt2" && (parts[1] == "" || (parts[1].EndsWith("-gt2") &&
                         Array.IndexOf(BezelStyles, parts[1].Substring(0, parts[1].Length - 4)) >= 0)))
                    gt2Bezel = parts[1];
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only marks the preferences as pending; the actual write is left to SchedulePreferenceWrite.
    /// </summary>
    private void SaveTvPreferences()
    {
        tvPreferencesPending = true;
        SchedulePreferenceWrite();
    }

    private void WriteTvPreferences()
    {
        try
        {
            Directory.CreateDirectory(LauncherDataFolder);
            // Every known key is written each time, replacing the file, followed by one
            // memcard_global_sync_N line per memcardSynced slot. The key names match those parsed
            // in LoadTvPreferences, and dpi_aware is also what ConfigureDpi reads.
            string[] lines =
            {
                "gt2_disc=" + selectedGt2Disc,
                "language=" + LanguageCodes[uiLanguage],
                "gt2_draw_distance=" + (gt2DrawDistance ? "1" : "0"),
                "ui_size=" + uiSize,
                "dpi_aware=" + (dpiPreference ? "1" : "0"),
                "aa_mode=" + aaMode,
                "bloom=" + bloomLevel,
                "draw_mode=" + drawMode,
                "color_lut=" + colorLut,
                "bezel_gt2=" + gt2Bezel,
                "memcard_folder=" + memcardFolder,
                "favorite_game=" + favoriteGame,
            };
            File.WriteAllLines(TvPreferences,
                lines.Concat(memcardSynced.Select((hash, index) => "memcard_global_sync_" + index + "=" + hash)));
        }
        catch (IOException)
        {
            // Write failures are reported in the status line instead of being thrown.
            status.Text = Translate("Não foi possível salvar as configurações nesta pasta.");
        }
        catch (UnauthorizedAccessException)
        {
            status.Text = Translate("Sem permissão para salvar as configurações nesta pasta.");
        }
    }

    /// <summary>
    /// Wraps a combo box as a row. Left and right move the selection one step and stop at either
    /// end, Enter wraps to the first item, and Value shows "—" when nothing valid is selected.
    /// </summary>
    private static TvRow TvChoice(string title, ComboBox combo, Func<string> help)
    {
        return new TvRow
        {
            Title = title,
            Help = help ?? (() => ""),
            Value = () => combo.SelectedIndex >= 0 && combo.SelectedIndex < combo.Items.Count
                ? combo.GetItemText(combo.Items[combo.SelectedIndex]) : "—",
            Enabled = () => combo.Enabled && combo.Items.Count > 0,
            Options = () => combo.Items.Cast<object>().Select(item => combo.GetItemText(item)),
            Change = step =>
            {
                int next = combo.SelectedIndex + step;
                if (next >= 0 && next < combo.Items.Count) combo.SelectedIndex = next;
            },
            Activate = () =>
            {
                if (combo.Items.Count > 0)
                    combo.SelectedIndex = (combo.SelectedIndex + 1) % combo.Items.Count;
            },
        };
    }

    /// A setting whose states have a fixed order: left/right steps through them, Enter cycles them.
    private static TvRow TvCombined(string title, string[] names, Func<int> get, Action<int> set,
        Func<string> help, Func<bool> enabled)
    {
        // Value clamps get() into the range of names. Change ignores steps past either end, while
        // Activate wraps; with three names, get() of 2 becomes 0.
        return new TvRow
        {
            Title = title,
            Help = help ?? (() => ""),
            Value = () => names[Math.Max(0, Math.Min(names.Length - 1, get()))],
            Enabled = enabled,
            Options = () => names,
            Change = step =>
            {
                int next = get() + step;
                if (next >= 0 && next < names.Length) set(next);
            },
            Activate = () => set((get() + 1) % names.Length),
        };
    }

    /// <summary>
    /// A positive step turns the box on, and zero or a negative step turns it off; Enter flips it.
    /// </summary>
    private static TvRow TvToggle(string title, CheckBox check, string help)
    {
        return new TvRow
        {
            Title = title,
            Toggle = true,
            Help = () => help ?? "",
            Value = () => check.Checked ? "Ligado" : "Desligado",
            Enabled = () => check.Enabled,
            Change = step => check.Checked = step > 0,
            Activate = () => check.Checked = !check.Checked,
        };
    }

    /// <summary>
    /// The value text is fixed when the row is created, and enabled defaults to always true.
    /// </summary>
    private static TvRow TvAction(string title, string value, Action action, string help, Func<bool> enabled = null)
    {
        return new TvRow
        {
            Title = title,
            Help = () => help ?? "",
            Value = () => value,
            Activate = action,
            Enabled = enabled ?? (() => true),
        };
    }

    /// <summary>
    /// Info rows carry only text; no Change or Activate handler is set.
    /// </summary>
    private static TvRow TvInfo(string title, Func<string> value, string help = null)
    {
        return new TvRow { Title = title, Info = true, Value = value ?? (() => ""), Help = () => help ?? "" };
    }

    /// <summary>
    /// While a session runs, game and region come from that session; otherwise they come from the
    /// selected picture and which disc images exist. Disc index 0 is GT1, and GT2 uses
    /// selectedGt2Disc + 1, so 1 is Arcade and 2 Simulation.
    /// </summary>
    private string GraphicsSummary()
    {
        bool gt2 = busy ? sessionGt2 : pictureHome != null && pictureHome.IsGt2Selected;
        int disc = gt2 ? selectedGt2Disc + 1 : 0;
        string title = gt2 ? (disc == 1 ? "GT2 Arcade" : "GT2 Simulação") : "Gran Turismo";
        bool pal = File.Exists(europeanDiscs[disc]), ntsc = File.Exists(americanDiscs[disc]);
        string region = busy ? (sessionPal ? "PAL 50 Hz" : "NTSC 60 Hz")
            : pal && ntsc ? "PAL / NTSC" : pal ? "PAL 50 Hz" : ntsc ? "NTSC 60 Hz" : "Disco ausente";
        // A negative SelectedIndex falls back to the first scale entry; a scale value of 0 means
        // automatic scaling.
        int chosen = InternalScales[Math.Max(0, scale.SelectedIndex)];
        string rendering = chosen == 0 ? "Escala automática" : chosen + "× interno";
        return title + " · " + region + " · " + rendering + " · " + aspect.Text;
    }

    /// <summary>
    /// A group header is an info row that also carries the Group flag.
    /// </summary>
    private static TvRow TvGroup(string title)
    {
        return new TvRow { Title = title, Info = true, Group = true };
    }

    /// <summary>
    /// True when at least one PAL disc image exists and no NTSC image exists for any game.
    /// </summary>
    private bool HasOnlyEuropeanDiscs()
    {
        bool ntsc = americanDiscs.Any(p => File.Exists(p)), pal = europeanDiscs.Any(p => File.Exists(p));
        return pal && !ntsc;
    }
}
