/*
 * Loads and saves the launcher's settings, turns them into the game's command-line options, and
 * imports a user's own disc image. LoadPreferences fills the form controls from a key=value file,
 * and every later change goes through SavePreferences, a restartable timer and WritePreferences,
 * which writes the same keys back. GameOptions reads those same controls to build the argument
 * string for a launch. When no playable disc is found, PrimaryAction asks for an image and runs
 * InstallOwnDisc and ConfirmImportedDisc on the thread pool, with busy set until they end.
 * Progress goes to ShowDiscImport, and the game then starts through Play.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

sealed partial class Launcher : Form
{
    private void LoadPreferences()
    {
        // Defaults are set before anything is read, so a missing file, a missing key or a bad
        // value leaves that control at this value.
        scale.SelectedIndex = 2;
        fpsPosition.SelectedIndex = 0; fpsPosition.Enabled = showFps.Checked;
        videoAdapter.SelectedIndex = 0;
        aspect.SelectedIndex = 0;
        rendererChoice.SelectedIndex = 0;
        movieFilter.SelectedIndex = 0;
        movieFourThree.Checked = true;
        outputFilter.SelectedIndex = 1;
        casStrength.SelectedIndex = 1;
        monitorChoice.SelectedIndex = 0;
        pgxp.Checked = trueColor.Checked = perspectiveTextures.Checked = true;
        smoothHud.Checked = textureLod.Checked = gpuAntiAliasing.Checked = true;
        textureFilter.SelectedIndex = 0;
        colorGrade.SelectedIndex = 0; colorLut = 0;
        SelectBezel(DefaultBezelFor(1));
        try
        {
            bool preferencesExist = File.Exists(Preferences);
            // The launcher's own file is used first. Without it, gt.cfg in the data folder is read
            // with the same keys.
            string source = preferencesExist ? Preferences : Path.Combine(Gt1DataFolder, "gt.cfg");
            if (!File.Exists(source))
            {
                // With no file at all, only the hardware-recommended profile is applied on top of
                // the defaults above.
                ApplyProfile(RecommendedProfile());
                return;
            }
            bool stabilityProfileCurrent = false;
            foreach (string line in File.ReadLines(source))
            {
                // The split stops at the first '=', so a value may itself contain '='. A line with
                // no '=' is skipped.
                string[] pair = line.Split(new char[] { '=' }, 2);
                if (pair.Length != 2) { continue; }
                // bezel and video_adapter hold text and are handled before the integer parse.
                // Every other key needs an integer value, or its line is ignored.
                if (pair[0] == "bezel") { SelectBezel(pair[1]); continue; }
                if (pair[0] == "video_adapter")
                {
                    // An adapter name that no longer matches an entry leaves the default adapter
                    // selected.
                    int selected = videoAdapter.FindStringExact(pair[1]);
                    if (selected >= 0) { videoAdapter.SelectedIndex = selected; }
                    continue;
                }
                // Lines apply in file order, so a later key overrides an earlier one for the same
                // control. Out-of-range values are skipped, not clamped, except initial_volume,
                // which is clamped to 0–100. Some keys only set a control: hd_textures or
                // hd_arcade_text can turn hdTextures on but never off, and driver_fullscreen can
                // only turn fullscreen on. linear_polygons raises textureFilter from 0 to 1 only
                // if it is still 0. nearest=1 selects output filter 0 and any other value selects
                // 1.
                int value;
                if (!int.TryParse(pair[1], out value)) { continue; }
                if (pair[0] == "scale")
                {
                    int selected = Array.IndexOf(InternalScales, value);
                    if (selected >= 0) { scale.SelectedIndex = selected; }
                }
                else if (pair[0] == "aspect" && value >= 0 && value < aspect.Items.Count)
                {
                    aspect.SelectedIndex = value;
                }
                else if (pair[0] == "pgxp") { pgxp.Checked = value != 0; }
                else if (pair[0] == "true_color") { trueColor.Checked = value != 0; }
                else if (pair[0] == "smooth_hud") { smoothHud.Checked = value != 0; }
                else if (pair[0] == "hd_textures" || pair[0] == "hd_arcade_text") { if (value != 0) { hdTextures.Checked = true; } }
                else if (pair[0] == "races_60") { races60.Checked = value != 0; }
                else if (pair[0] == "texture_lod") { textureLod.Checked = value != 0; }
                else if (pair[0] == "gpu_aa") { gpuAntiAliasing.Checked = value != 0; }
                else if (pair[0] == "nearest") { outputFilter.SelectedIndex = value != 0 ? 0 : 1; }
                else if (pair[0] == "output_filter" && value >= 0 && value < SavedFilterToMenu.Length) { outputFilter.SelectedIndex = SavedFilterToMenu[value]; }
                else if (pair[0] == "cas_strength" && value >= 0 && value < casStrength.Items.Count) { casStrength.SelectedIndex = value; }
                else if (pair[0] == "linear_polygons" && value != 0 && textureFilter.SelectedIndex == 0) { textureFilter.SelectedIndex = 1; }
                else if (pair[0] == "texture_filter" && value >= 0 && value <= 2) { textureFilter.SelectedIndex = value; }
                else if (pair[0] == "color_grade" && value >= 0 && value <= 2) { colorGrade.SelectedIndex = value; }
                else if (pair[0] == "pgxp_textures") { perspectiveTextures.Checked = value != 0; }
                else if (pair[0] == "video_sync") { videoSync.Checked = value != 0; }
                else if (pair[0] == "stability_tuned") { stabilityProfileCurrent = value == 1; }
                else if (pair[0] == "metric_speedometer") { metricSpeedometer.Checked = value != 0; }
                else if (pair[0] == "show_fps") { showFps.Checked = value != 0; }
                else if (pair[0] == "fps_position" && value >= 0 && value < fpsPosition.Items.Count) { fpsPosition.SelectedIndex = value; }
                else if (pair[0] == "classic_bezels") { SelectBezel(value != 0 ? "classic" : null); }
                else if (pair[0] == "integer_scale") { integerScaling.Checked = value != 0; }
                else if (pair[0] == "renderer" && value >= 0 && value < RendererToMenu.Length) { rendererChoice.SelectedIndex = RendererToMenu[value]; }
                else if (pair[0] == "movie_filter" && value >= 0 && value < 2) { movieFilter.SelectedIndex = value; }
                else if (pair[0] == "movie_4_3") { movieFourThree.Checked = value != 0; }
                else if (pair[0] == "crop_edges") { cropEdges.Checked = value != 0; }
                else if (pair[0] == "fullscreen_start") { fullscreenAtStartup.Checked = value != 0; }
                else if (pair[0] == "driver_fullscreen" && value != 0) { fullscreenAtStartup.Checked = true; }
                else if (pair[0] == "startup_monitor" && value >= 0 && value < monitorChoice.Items.Count) { monitorChoice.SelectedIndex = value; }
                else if (pair[0] == "overlay_open") { showOverlayAtStartup.Checked = value != 0; }
                else if (pair[0] == "panel_position" && value >= 0 && value < PanelPositions.Length) { panelPosition.SelectedIndex = value; }
                else if (pair[0] == "initial_volume") { defaultVolume.Value = Math.Max(0, Math.Min(100, value)); }
                else if (pair[0] == "player_two") { enablePlayerTwo.Checked = value != 0; }
            }
            // Only stability_tuned=1 in the launcher's own file keeps the values just read.
            // Reading gt.cfg, or a file without that key, resets the renderer and applies the
            // recommended profile over the loaded settings. WritePreferences always writes
            // stability_tuned=1, so this happens at most until the first save.
            if (!preferencesExist || !stabilityProfileCurrent)
            {
                rendererChoice.SelectedIndex = 0;
                ApplyProfile(RecommendedProfile());
            }
            return;
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
    }

    private void SchedulePreferenceWrite()
    {
        // Stopping before starting restarts the countdown, so a burst of changes leads to one
        // write after the last change.
        preferenceWriteTimer.Stop();
        preferenceWriteTimer.Start();
    }
    /// <summary>
    /// Writes anything still pending at once and stops the timer. The main and TV preferences each
    /// have their own pending flag.
    /// </summary>
    private void FlushPendingPreferences()
    {
        preferenceWriteTimer.Stop();
        if (preferencesPending)
        {
            preferencesPending = false;
            WritePreferences();
            UpdateSessionSummary();
        }
        if (tvPreferencesPending) { tvPreferencesPending = false; WriteTvPreferences(); }
    }
    private void SavePreferences()
    {
        // Changes made while loading is set are not saved, so filling the controls from the file
        // does not schedule a write of the same values.
        if (loading) { return; }
        preferencesPending = true;
        SchedulePreferenceWrite();
    }
    private void WritePreferences()
    {
        try
        {
            Directory.CreateDirectory(LauncherDataFolder);
            // Each key here matches one read by LoadPreferences. Menu indexes are written through
            // MenuFilterToSaved and RendererValue, and are read back through SavedFilterToMenu and
            // RendererToMenu. Adapter 0 is written as an empty name, which matches no entry on
            // load.
            string[] lines = new string[] {
                "video_adapter=" + (videoAdapter.SelectedIndex > 0 ? videoAdapter.Text : ""),
                "pgxp_textures=" + (perspectiveTextures.Checked ? "1" : "0"),
                "true_color=" + (trueColor.Checked ? "1" : "0"),
                "smooth_hud=" + (smoothHud.Checked ? "1" : "0"),
                "hd_textures=" + (hdTextures.Checked ? "1" : "0"),
                "races_60=" + (races60.Checked ? "1" : "0"),
                "texture_lod=" + (textureLod.Checked ? "1" : "0"), "gpu_aa=" + (gpuAntiAliasing.Checked ? "1" : "0"),
                "texture_filter=" + textureFilter.SelectedIndex, "color_grade=" + colorGrade.SelectedIndex,
                "video_sync=" + (videoSync.Checked ? "1" : "0"), "show_fps=" + (showFps.Checked ? "1" : "0"),
                "fps_position=" + fpsPosition.SelectedIndex,
                "bezel=" + (bezelChoice.SelectedIndex >= FirstImportedBezel ? Path.GetFileName(bezelFiles[bezelChoice.SelectedIndex - FirstImportedBezel]) :
                    bezelChoice.SelectedIndex >= 1 ? BuiltInBezelKeys[bezelChoice.SelectedIndex - 1] : ""),
                "stability_tuned=1",
                "metric_speedometer=" + (metricSpeedometer.Checked ? "1" : "0"),
                "cas_strength=" + casStrength.SelectedIndex, "scale=" + InternalScales[scale.SelectedIndex],
                "aspect=" + aspect.SelectedIndex, "pgxp=" + (pgxp.Checked ? "1" : "0"),
                "output_filter=" + MenuFilterToSaved[outputFilter.SelectedIndex],
                "integer_scale=" + (integerScaling.Checked ? "1" : "0"),
                "renderer=" + RendererValue,
                "movie_filter=" + movieFilter.SelectedIndex,
                "movie_4_3=" + (movieFourThree.Checked ? "1" : "0"), "crop_edges=" + (cropEdges.Checked ? "1" : "0"),
                "fullscreen_start=" + (fullscreenAtStartup.Checked ? "1" : "0"), "player_two=" + (enablePlayerTwo.Checked ? "1" : "0"),
                "startup_monitor=" + monitorChoice.SelectedIndex,
                "overlay_open=" + (showOverlayAtStartup.Checked ? "1" : "0"),
                "panel_position=" + Math.Max(0, panelPosition.SelectedIndex),
                "initial_volume=" + defaultVolume.Value
            };
            // Lines are joined with the platform newline and end with one, then written in one
            // call to WriteAtomic.
            WriteAtomic(Preferences, Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines) + Environment.NewLine), false);
        }
        catch (IOException) { status.Text = Translate("Não foi possível salvar as configurações nesta pasta."); }
        catch (UnauthorizedAccessException) { status.Text = Translate("Sem permissão para salvar as configurações nesta pasta."); }
    }
    /// <summary>
    /// Menu indexes 1 and 2 are the fsr and cas entries in GameOptions. With either selected, the
    /// integer-scale flag is left out.
    /// </summary>
    private bool UsesFullScreenFilter { get { return outputFilter.SelectedIndex == 1 || outputFilter.SelectedIndex == 2; } }

    /// <summary>
    /// A selection of -1 is read as entry 0 of MenuToRenderer.
    /// </summary>
    private int RendererValue { get { return MenuToRenderer[Math.Max(0, rendererChoice.SelectedIndex)]; } }
    private bool UseModernRuntime { get { return File.Exists(UnifiedRuntime); } }
    /// <summary>
    /// A non-null raToken launches AchievementsRuntime, and otherwise UnifiedRuntime.
    /// </summary>
    private string SelectedRuntime() { return raToken != null ? AchievementsRuntime : UnifiedRuntime; }
    private void UpdateSessionSummary()
    {
        // MatchingProfile returns a negative value when the controls match no profile. The summary
        // then names the custom state, and no profile button is highlighted.
        int active = MatchingProfile();
        bool matched = active >= 0;
        string[] names = TvProfileNames;
        string activeName = matched ? names[active] : "Personalizado";
        int hardwareProfile = RecommendedProfile();
        profileSummary.Text = "Perfil atual · " + activeName +
            "   ·   Indicado para este PC: " + names[hardwareProfile] + " (" + recommendedReason + ")";
        for (int i = 0; i < profileButtons.Count; i++)
        {
            bool selected = matched && i == active;
            profileButtons[i].BackColor = selected ? AccentRed : Card;
            profileButtons[i].FlatAppearance.MouseOverBackColor = ControlPaint.Light(selected ? AccentRed : Card, 0.18f);
        }
    }
    /// <summary>
    /// Only renderer value 6 is passed through, and only when neither X86Runtime nor ArmHost is
    /// set. Every other case uses driver 1. For example, RendererValue 0 gives 1, and 6 on an ARM
    /// host also gives 1.
    /// </summary>
    private int EffectiveRenderDriver()
    {
        int selected = RendererValue;
        if (selected != 6 || X86Runtime || ArmHost) { return 1; }
        return 6;
    }
    /// <summary>
    /// Builds the argument string from the controls. Many flags are added only when gt2 is set or
    /// the UnifiedRuntime file exists, so other runtimes get only the basic options. pal drops the
    /// 60-rate and km/h flags.
    /// </summary>
    private string GameOptions(bool gt2 = false, bool pal = false)
    {
        int requested = InternalScales[scale.SelectedIndex];
        // A scale entry of 0 means automatic: it is worked out from the height the game will get,
        // either the whole screen in fullscreen or the window's client area less the side panels
        // and caption.
        if (requested == 0)
        {
            Screen screen = Screen.FromControl(this);
            Size target = dashboardFullscreen || fullscreenAtStartup.Checked
                ? screen.Bounds.Size
                : new Size(Math.Max(1, ClientSize.Width - (showOverlayAtStartup.Checked ? 166 + 125 : 24)),
                    Math.Max(1, ClientSize.Height - CaptionHeight - 70));
            int limit = target.Height;
            // With drawMode 2, heights up to 240 give 1, up to 1080 give 2, and larger heights
            // give 4. Otherwise the height is divided by 240, with 5 and 7 lowered by one and the
            // result clamped to 2–8. For example, 1080 gives 4, 1200 gives 5 and then 4, 1440
            // gives 6, and 1680 gives 7 and then 6.
            requested = drawMode == 2 ? limit <= 240 ? 1 : limit <= 1080 ? 2 : 4 :
                Math.Max(2, Math.Min(8, limit / 240 == 5 || limit / 240 == 7 ? limit / 240 - 1 : limit / 240));
            if (PowerSavingSelected) { requested = Math.Min(2, requested); }
        }
        // X86Runtime with drawMode 2 also caps an explicit scale at 4, not only the automatic one.
        if (X86Runtime && requested > 4 && drawMode == 2) { requested = 4; }
        bool linearPolygons = textureFilter.SelectedIndex > 0;
        bool usesSavedModernOptions = gt2 || UseModernRuntime;
        int renderDriver = EffectiveRenderDriver();
        return " --scale " + requested +
            " --aspect " + (new string[] { "4:3", "16:9", "fill", "21:9" })[aspect.SelectedIndex] +
            (pgxp.Checked ? " --pgxp" : " --no-pgxp") +
            (usesSavedModernOptions && trueColor.Checked ? " --true-color --no-dither" : " --dither") +
            (new string[] { " --nearest-filter", " --fsr", " --cas --cas-strength " +
                new int[] { 15, 25, 40 }[Math.Max(0, casStrength.SelectedIndex)], " --crt-shader", " --bilinear-filter" })[Math.Max(0, outputFilter.SelectedIndex)] +
            (usesSavedModernOptions && linearPolygons ? " --linear-polygons --texture-filter " +
                (textureFilter.SelectedIndex == 2 ? "jinc2" : "bilinear") : "") +
            (usesSavedModernOptions && smoothHud.Checked ? " --smooth-hud" : "") +
            (usesSavedModernOptions && hdTextures.Checked ? " --hd-menu-images" : "") +
            (gt2 && gt2DrawDistance ? " --gt2-draw-distance" : "") +
            (usesSavedModernOptions && !pal && races60.Checked ? " --gt60-rev1" : "") +
            (usesSavedModernOptions && textureLod.Checked ? " --texture-lod" : "") +
            (usesSavedModernOptions && gpuAntiAliasing.Checked ? " --gpu-aa" : "") +
            (usesSavedModernOptions && colorGrade.SelectedIndex > 0 && colorLut == 0 ? " --color-grade " + (colorGrade.SelectedIndex == 1 ? "vivid" : "cinema") : "") +
            (usesSavedModernOptions && !pal && metricSpeedometer.Checked ? " --kmh" : "") +
            (usesSavedModernOptions && videoSync.Checked ? " --vsync" : "") +
            (usesSavedModernOptions && pgxp.Checked && perspectiveTextures.Checked ? " --pgxp-textures" : "") +
            (usesSavedModernOptions && pgxp.Checked && perspectiveTextures.Checked ? " --pgxp-colors" : "") +
            (enablePlayerTwo.Checked ? "" : " --disable-player-two") +
            ((integerScaling.Checked && !UsesFullScreenFilter) ? " --integer-scale" : "") +
            (renderDriver == 0 ? "" : " --video-driver " + RenderDrivers[renderDriver]) +
            (movieFilter.SelectedIndex == 0 ? "" : " --nearest-fmv") +
            (movieFourThree.Checked ? "" : " --fmv-follow-aspect") +
            (cropEdges.Checked ? " --crop-overscan" : "") +
            TvEffectOptions();
    }

    private void RefreshMemory()
    {
        // The summary is skipped while loading, because the profile controls may still be partly
        // filled.
        if (!loading) { UpdateSessionSummary(); }
        string folder = MemoryCardFolder;
        bool first = File.Exists(Path.Combine(folder, "memcard1.mcd"));
        bool second = File.Exists(Path.Combine(folder, "memcard2.mcd"));
        memory.Text = first && second ? "2 cartões disponíveis.\nGravação automática." : "Cartões criados ao jogar.\nGravação automática.";
        // Each export button works only when its card file exists and no import is running.
        backup.Enabled = first && !busy;
        backupSecond.Enabled = second && !busy;
    }
    private void BackupMemory(int slot)
    {
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            dialog.Filter = "Memory Card (*.mcd)|*.mcd"; dialog.FileName = "Gran Turismo - cartão " + slot + ".mcd";
            if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
            // The chosen destination is overwritten. Copy errors appear as the exception's message
            // in the status line, not as a dialog.
            try { File.Copy(Path.Combine(MemoryCardFolder, "memcard" + slot + ".mcd"), dialog.FileName, true); status.Text = Translate("Cópia do Memory Card exportada."); }
            catch (IOException error) { status.Text = error.Message; }
            catch (UnauthorizedAccessException error) { status.Text = error.Message; }
        }
    }

    private static Label LabelAt(string text, int x, int y, int w, int h, float size, Color color, bool bold)
    { Label label = new Label(); StyleLabel(label, text, x, y, w, h, size, color, bold); return label; }
    private static void StyleLabel(Label label, string text, int x, int y, int w, int h, float size, Color color, bool bold)
    {
        label.Bounds = new Rectangle(x, y, w, h); label.Text = text; label.TextAlign = ContentAlignment.MiddleLeft;
        label.ForeColor = color; label.BackColor = Color.Transparent; label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
    }
    private static void StyleButton(Button button, string text, int x, int y, int w, int h, Color color)
    {
        // The text goes through Translate here, so callers pass the untranslated text.
        button.Bounds = new Rectangle(x, y, w, h); button.Text = Translate(text); button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.18f);
        button.BackColor = color; button.ForeColor = Color.White; button.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
    }
    private void ShowDiscImport(string message, int percent, bool finished = false, bool succeeded = false)
    {
        // Only the state is stored here. pictureHome draws the progress from these fields when
        // RefreshDiscImport is called.
        discImportMessage = message; discImportPercent = percent; discImportFinished = finished; discImportSucceeded = succeeded;
        pictureHome.RefreshDiscImport();
    }
    private async Task PrimaryAction(int gt2Mode = -1, bool discListFresh = false)
    {
        // With no mode given, a non-null raToken selects Gt2Disc instead of Gt1Disc.
        string disc = gt2Mode >= 0 ? Gt2Disc : gt2Mode < 0 && raToken != null ? Gt2Disc : Gt1Disc;
        if (File.Exists(disc)) { await (gt2Mode >= 0 ? Play(gt2Mode) : Play(-1, null, discListFresh)); return; }
        string folder = gt2Mode >= 0 ? Gt2ProvidedDataFolder : Gt1ProvidedDataFolder;
        // Before asking the user for a file, the checks run in this order: an installed disc, a
        // cue in the provided data folder, then online or bundled availability. The first one that
        // succeeds starts the game.
        bool anyCue = Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.cue").Any();
        if (gt2Mode >= 0 ? anyCue : File.Exists(Path.Combine(folder, (gt2Mode < 0 ? "Gran Turismo" : "Gran Turismo 2") + " (USA).cue"))) { await Play(gt2Mode); return; }
        if (gt2Mode < 0 ? Gt1DiscsAvailable : await GtGcWebApi.DataAvailableAsync()) { await Play(gt2Mode); return; }
        string unavailableOption = raToken == null ? (gt2Mode >= 0 ? "Gran Turismo 2 GT Edition" : "Gran Turismo") : "RetroAchievements";
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = Translate("Selecionar imagem de disco") + " (" + unavailableOption + ") - Gran Turismo Web";
            dialog.Filter = Translate("Imagens de disco") + " (*.chd;*.cue;*.iso;*.bin)|*.chd;*.cue;*.iso;*.bin|" + Translate("Todos os arquivos") + " (*.*)|*.*";
            dialog.Multiselect = false;
            if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
            // The copy and the fingerprint run off the UI thread; busy and discImportFile keep the
            // form open until they end.
            busy = true; discImportMode = gt2Mode; discImportFile = dialog.FileName;
            ShowDiscImport(Translate("Importando disco"), 0);
            // Progress is created on the UI thread, so the reports from the worker reach
            // ShowCopyProgress on that thread.
            IProgress<int> copy = new Progress<int>(ShowCopyProgress);
            try
            {
                string target = await Task.Run(() => InstallOwnDisc(discImportFile, gt2Mode >= 0 ? DiscGt2 : DiscGt1, copy));
                // Only images with no mode given are checked against known fingerprints. The slot
                // is the index of the installed file name in DiscNames. Task.Run awaits the async
                // check, so it runs off the UI thread.
                bool refused = gt2Mode < 0 && !await Task.Run(() => ConfirmImportedDisc(target, Array.IndexOf(DiscNames, Path.GetFileNameWithoutExtension(target))));
                // busy is cleared before Play, so the launch does not see the import as still
                // running.
                busy = false;
                if (refused) { return; }
                ShowDiscImport("", 100, true, true);
                Refresh(); await Play(gt2Mode);
            }
            catch (Exception error)
            {
                busy = false;
                ShowDiscImport("Falhou. " + error.Message, 100, true);
            }
        }
    }
    /// <summary>
    /// Returns whether the imported file may stay. A local fingerprint match, or a successful
    /// record through the online database when the fingerprint supports it, accepts the file at
    /// once. Read errors while fingerprinting also return true.
    /// </summary>
    private async Task<bool> ConfirmImportedDisc(string target, int slot)
    {
        try
        {
            DiscFingerprint fingerprint = new DiscFingerprint(target);
            if (fingerprint.Verify()) { return true; }
            if (fingerprint.SupportsOnlineDatabase &&
                await GtGcWebApi.TryRecordDiscAsync(Gt1Aliases[0], slot, fingerprint.Sha1, fingerprint.Md5, fingerprint.ByteLength)) { return true; }
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
        // The warning appears only while discRegionController is set and the form is visible.
        // Otherwise the code goes straight on to write the approval file.
        if (discRegionController != null && Visible)
        {
            DialogResult result = DialogResult.None;
            try
            {
                // This method runs on a worker thread through Task.Run, so the message box is
                // marshalled to the UI thread when needed.
                if (InvokeRequired) { result = (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this,
                    Translate("Esta mídia tem identificação de PAL, mas a dump atual não corresponde ao conjunto oficial esperado.") +
                    "\n\n" + Translate("Clique em Não apenas se tiver certeza de que usou uma revisão PAL diferente. Clique em Sim para recusar a importação."), "Gran Turismo - " + Translate("validação de disco"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning))); }
                else { result = MessageBox.Show(this, Translate("Esta mídia tem identificação de PAL, mas a dump atual não corresponde ao conjunto oficial esperado.") +
                    "\n\n" + Translate("Clique em Não apenas se tiver certeza de que usou uma revisão PAL diferente. Clique em Sim para recusar a importação."), "Gran Turismo - " + Translate("validação de disco"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning); }
            }
            catch (ObjectDisposedException) { result = DialogResult.Cancel; }
            catch (InvalidOperationException) { result = DialogResult.Cancel; }
            // Yes, as the text asks, and a closed or disposed form delete the imported file and
            // abort. Only No falls through to record approval.
            if (result != DialogResult.No) { try { File.Delete(target); } catch (IOException) { } catch (UnauthorizedAccessException) { } return false; }
        }
        // The approval file is written next to the disc. It is named for Europe when the slot is
        // DiscPalGt1, and for the USA otherwise.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(target), "Gran Turismo" + (slot == DiscPalGt1 ? " (Europe)" : " (USA)") + ".disc.json"),
            "{\n  \"schemaVersion\": 1,\n  \"management\": \"launcher-import-unverified-approved\",\n  \"sha256\": \"0000000000000000000000000000000000000000000000000000000000000000\"\n}\n",
            new UTF8Encoding(false));
        return true;
    }
    /// <summary>
    /// Identifies the image, copies it into InstallFolder under its slot's name through a temporary
    /// file, and checks the copy again before moving it into place. Runs on a worker thread and
    /// reports copy percentages through progress.
    /// </summary>
    private static string InstallOwnDisc(string source, int expectedSlot, IProgress<int> progress)
    {
        // A CHD is identified as it is. A cue is resolved to its single BIN, and any other file is
        // checked directly as raw 2352-byte sectors.
        string input = Path.GetExtension(source).Equals(".chd", StringComparison.OrdinalIgnoreCase) ? source : ResolveBin(source);
        int identified = IdentifyDisc(input);
        // The image is accepted if its slot is either the expected one or the one three above it.
        // Any other slot stops the import before a file is written.
        if (identified != expectedSlot && identified != expectedSlot + 3)
        {
            throw new IOException("A imagem não corresponde ao jogo ou modo selecionado. Use um disco compatível em CHD, BIN, CUE ou ISO de 2352 bytes.");
        }
        Directory.CreateDirectory(InstallFolder);
        // The name comes from the slot that was found, not from the source file, and the extension
        // is lowercased.
        string target = Path.Combine(InstallFolder, DiscNames[identified] + Path.GetExtension(input).ToLowerInvariant());
        // Importing a file that already sits in the install folder under its slot's name returns at
        // once. Copying it onto itself would otherwise open the same path for reading and for
        // writing.
        if (input.Equals(target, StringComparison.OrdinalIgnoreCase)) { return target; }
        // A random name with FileMode.CreateNew below guarantees a fresh file, so a leftover from
        // an earlier import is never appended to or overwritten.
        string temporary = Path.Combine(InstallFolder, DiscImportTempPrefix + Guid.NewGuid().ToString("N") + Path.GetExtension(input));
        try
        {
            using (FileStream from = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream to = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1048576];
                // A 1 MiB buffer is used for the copy.
                long copied = 0, total = from.Length;
                int lastPercent = 0, read;
                progress.Report(0);
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read); copied += read;
                    // The percentage is capped at 99 so 100 appears only after the checked move
                    // succeeds. For example, 350 MB of 700 MB reports 50. A report is made only
                    // when the whole-number value changes.
                    int percent = Math.Min(99, (int)(copied * 100 / total));
                    if (percent != lastPercent) { progress.Report(lastPercent = percent); }
                }
            }
            if (IdentifyDisc(temporary) != identified) { throw new IOException("A cópia temporária do disco não passou na validação."); }
            // File.Move throws if the target already exists, and the finally below then removes
            // the temporary copy.
            File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
        return target;
    }

    /// <summary>
    /// For a cue, returns the full path of the one BIN it names, and for any other file, the path
    /// itself. Either way the file must exist and hold a whole number of raw 2352-byte sectors.
    /// </summary>
    private static string ResolveBin(string path)
    {
        if (Path.GetExtension(path).Equals(".cue", StringComparison.OrdinalIgnoreCase))
        {
            string cue = File.ReadAllText(path);
            MatchCollection files = Regex.Matches(cue, "^\\s*FILE[ \\t]+(?:\"([^\"]+)\"|([^\\s\"]+))[ \\t]+BINARY[ \\t]*\\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            MatchCollection tracks = Regex.Matches(cue, "^[ \\t]*TRACK[ \\t]+\\d+[ \\t]+([^\\r\\n]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // The cue must name exactly one BINARY file and have exactly one track of type
            // MODE2/2352, with an INDEX 01 at 00:00:00. Sheets with several tracks or a different
            // sector format are rejected.
            if (files.Count != 1 || tracks.Count != 1 || !tracks[0].Groups[1].Value.Trim().Equals("MODE2/2352", StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(cue, "^[ \\t]*INDEX[ \\t]+01[ \\t]+00:00:00[ \\t]*\\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            { throw new IOException("Use um CUE com uma faixa MODE2/2352 iniciando em 00:00:00."); }
            // Group 1 holds a quoted name and group 2 a bare one. Only one of them matches.
            string binName = files[0].Groups[1].Success ? files[0].Groups[1].Value : files[0].Groups[2].Value;
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            string root = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rooted names and names with a drive colon are refused before the path is combined,
            // so a cue cannot point outside its own folder that way.
            if (Path.IsPathRooted(binName) || binName.IndexOf(':') >= 0) { throw new IOException("O CUE deve referenciar um BIN dentro da pasta do disco."); }
            path = Path.GetFullPath(Path.Combine(directory, binName));
            // After ".." segments are resolved, the path must still be under the cue's folder,
            // ending in the separator, and must not be the folder itself.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.Length == root.Length)
            { throw new IOException("O CUE deve referenciar um BIN dentro da pasta do disco."); }
            string current = directory;
            // Each step from the folder down to the BIN is checked for reparse points, so a link
            // or junction inside the folder cannot lead elsewhere.
            foreach (string component in path.Substring(root.Length).Split(Path.DirectorySeparatorChar))
            {
                current = Path.Combine(current, component);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                { throw new IOException("O CUE deve referenciar um BIN dentro da pasta do disco."); }
            }
        }
        FileInfo info = new FileInfo(path);
        if (!info.Exists) { throw new IOException("O arquivo BIN referenciado pelo CUE não foi encontrado."); }
        // For example, 2352 × 300000 bytes passes, while an image built from 2048-byte sectors
        // whose size is not a multiple of 2352 fails.
        if (info.Length < 2352 || info.Length % 2352 != 0) { throw new IOException("O BIN precisa conter setores brutos de 2352 bytes."); }
        return path;
    }
    /// <summary>
    /// Returns american for the first button, european for the second, and null for Escape, the
    /// controller back bit or closing the window.
    /// </summary>
    private string ChooseDiscRegion(string title, string american, string european)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = title; dialog.ClientSize = new Size(410, 112); dialog.AutoScaleMode = AutoScaleMode.Dpi;
            dialog.StartPosition = FormStartPosition.CenterParent; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = dialog.MinimizeBox = dialog.ShowInTaskbar = false; dialog.BackColor = Color.FromArgb(18, 24, 33); dialog.ForeColor = Color.White;
            dialog.Controls.Add(LabelAt(Translate("Qual versão você quer jogar?"), 18, 12, 375, 30, 11, Color.White, true));
            LauncherButton americanButton = new LauncherButton(), europeanButton = new LauncherButton();
            StyleButton(americanButton, Translate("Estados Unidos"), 18, 52, 180, 42, AccentRed);
            StyleButton(europeanButton, Translate("Europa"), 212, 52, 180, 42, Color.FromArgb(137, 36, 53));
            americanButton.DialogResult = DialogResult.Yes; europeanButton.DialogResult = DialogResult.No;
            dialog.Controls.AddRange(new Control[] { americanButton, europeanButton }); dialog.ActiveControl = americanButton;
            // KeyPreview lets the form handle Escape and the arrow keys before the focused button
            // sees them.
            dialog.KeyPreview = true;
            dialog.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) { dialog.DialogResult = DialogResult.Cancel; } else if (e.KeyCode == Keys.Left) { americanButton.Focus(); } else if (e.KeyCode == Keys.Right) { europeanButton.Focus(); } };
            // Controller bits move focus between the two buttons. Back cancels, and Confirm
            // picks the focused button. The hook is cleared in finally so later input never
            // reaches a closed dialog.
            discRegionController = pressed => { if ((pressed & PadLeft) != 0) { americanButton.Focus(); } if ((pressed & PadRight) != 0) { europeanButton.Focus(); } if ((pressed & PadBack) != 0) { dialog.DialogResult = DialogResult.Cancel; } else if ((pressed & PadConfirm) != 0) { dialog.DialogResult = europeanButton.Focused ? DialogResult.No : DialogResult.Yes; } };
            try
            {
                switch (dialog.ShowDialog(this))
                {
                    case DialogResult.Yes: return american;
                    case DialogResult.No: return european;
                    default: return null;
                }
            }
            finally { discRegionController = null; }
        }
    }
    /// <summary>
    /// Wraps a value in double quotes so a path with spaces stays one argument.
    /// </summary>
    private static string Quote(string value) { return "\"" + value + "\""; }
    private static void ExtractChd(string path, string cue, string bin)
    {
        // Runs ChdTool's extractcd to write a cue and a bin from the CHD, with no window and with
        // the error stream captured.
        ProcessStartInfo start = new ProcessStartInfo(ChdTool, "extractcd -i " + Quote(path) + " -o " + Quote(cue) + " -ob " + Quote(bin));
        start.UseShellExecute = false; start.CreateNoWindow = true; start.RedirectStandardError = true;
        using (Process process = Process.Start(start))
        {
            // The error stream is read to the end before WaitForExit, so a full pipe buffer cannot
            // block the child while the parent waits.
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string[] lines = errors.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Error lines containing '%' are skipped. The first other line, if any, is added
                // to the exception message.
                string reason = lines.FirstOrDefault(line => !line.Contains("%"));
                throw new IOException("Falha ao extrair o CHD." + (reason == null ? "" : " " + reason.Trim()));
            }
        }
    }
    /// <summary>
    /// True only when an adapter other than entry 0 is selected and its text equals
    /// PowerSavingChoice. GameOptions then caps the automatic scale at 2.
    /// </summary>
    private bool PowerSavingSelected { get { return videoAdapter.SelectedIndex > 0 && videoAdapter.Text == PowerSavingChoice; } }
}
