/*
 * Builds the display, bezel, GPU-quality and about tiles of the launcher and ties their controls
 * to saved preferences. Combos and checkboxes made through StyleCombo, AddVideoChoice,
 * AddCompactToggle and AddToggle save preferences on every change; other handlers re-run
 * UpdateQualityControls, reload bezel artwork or call LayoutGame. The bezel list holds a no-bezel
 * entry, then built-in names, then PNGs from BezelsFolder, and bezelFiles runs parallel to the
 * imported entries. GPU names come from DXGI through raw COM table calls and are cached in
 * recommendedAdapters, which BuildQuality and RecommendedProfile share. ApplyProfile writes the
 * same presets that MatchingProfile recognizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed partial class Launcher : Form {
    /// <summary>
    /// Lays out the left "screen" tile and the right "videos and audio" tile on page 3, with the
    /// bezel controls placed inside the left tile.
    /// </summary>
    private void BuildDisplaySettings() {
        GlassCard left = Tile(pages[3], "Tela e apresentação", 0, 0, 452, 560);
        AddVideoChoice(left, "Proporção", aspect, 54, "4:3 original", "16:9", "Preencher", "21:9 Ultrawide");
        // Item 0 is the automatic choice and each screen follows, numbered from 1, as in "2 · 1920
        // × 1080"; ApplyStartupMonitor subtracts 1 to get back to the Screen.AllScreens index.
        AddVideoChoice(left, "Monitor do launcher", monitorChoice, 97, new[] { "Automático" }.Concat(Screen.AllScreens.Select((screen, index) => (index + 1) + " · " + screen.Bounds.Width + " × " + screen.Bounds.Height + (screen.Primary ? " (principal)" : ""))).ToArray());
        AddCompactToggle(left, fullscreenAtStartup, "Jogar em tela cheia (Esc volta à janela; Select + Start abre o menu)", 146);
        // Attached after AddCompactToggle's save handler, so preferences are saved before the
        // quality controls are refreshed.
        fullscreenAtStartup.CheckedChanged += delegate { UpdateQualityControls(); };
        AddCompactToggle(left, showOverlayAtStartup, "Mostrar o painel ao jogar", 183);
        AddCompactToggle(left, metricSpeedometer, "Velocímetro em km/h", 222);
        AddCompactToggle(left, showFps, "Mostrar FPS de saída", 261);
        AddVideoChoice(left, "Posição do FPS", fpsPosition, 299, "Superior esquerdo", "Superior direito", "Rodapé central");
        left.Controls.Add(LabelAt("Conta os quadros apresentados pelo runtime.", 21, 343, 401, 26, 9F, Muted, false));
        // The position combo follows the checkbox on each change of the FPS toggle.
        showFps.CheckedChanged += delegate { fpsPosition.Enabled = showFps.Checked; };
        BuildBezelSettings(left);
        GlassCard right = Tile(pages[3], "Vídeos e áudio", 468, 0, 468, 616);
        AddVideoChoice(right, "Escalonamento de FMV", movieFilter, 54, "Bilinear", "Vizinho mais próximo");
        AddCompactToggle(right, movieFourThree, "Manter vídeos em 4:3", 111);
        AddCompactToggle(right, cropEdges, "Recortar bordas do jogo (2,5% por lado)", 148);
        StyleLabel(defaultVolumeLabel, "Volume inicial · 100%", 21, 202, 409, 28, 10F, Color.White, true);
        right.Controls.Add(defaultVolumeLabel);
        // The slider runs from the TrackBar default minimum of 0 up to 100, moving 5 per arrow key
        // and 10 per page step.
        defaultVolume.Bounds = new Rectangle(19, 236, 406, 45);
        defaultVolume.Maximum = 100;
        defaultVolume.Value = 100;
        defaultVolume.SmallChange = 5;
        defaultVolume.LargeChange = 10;
        defaultVolume.TickFrequency = 10;
        defaultVolume.AccessibleName = "Volume inicial do jogo";
        // Runs on every value change, including while dragging, so the label and saved preferences
        // track the slider continuously.
        defaultVolume.ValueChanged += delegate { defaultVolumeLabel.Text = "Volume inicial · " + defaultVolume.Value + "%"; SavePreferences(); };
        right.Controls.Add(defaultVolume);
        right.Controls.Add(LabelAt("Prévia da moldura", 21, 296, 409, 28, 10F, Color.White, true));
        bezelPreview.Bounds = new Rectangle(21, 328, 426, 240);
        bezelPreview.SizeMode = PictureBoxSizeMode.Zoom;
        bezelPreview.BackColor = Color.Black;
        bezelPreview.AccessibleName = "Prévia da moldura lateral";
        right.Controls.Add(bezelPreview);
        right.Controls.Add(LabelAt("Como a moldura fica em tela cheia num monitor 16:9.", 21, 574, 409, 26, 9F, Muted, false));
        // Draws the preview once now that the bezel combo and picture box both exist.
        UpdateBezelPreview();
    }
    /// <summary>
    /// Adds the bezel combo, import button and panel-position combo to the given tile, below the
    /// FPS section.
    /// </summary>
    private void BuildBezelSettings(Panel tile) {
        tile.Controls.Add(LabelAt("Moldura lateral", 21, 380, 140, 33, 10F, Color.White, false));
        StyleCombo(bezelChoice, 170, 380);
        bezelChoice.Width = 260;
        tile.Controls.Add(LabelAt("Disponível em tela cheia na proporção 4:3 original.", 21, 420, 409, 28, 9F, Muted, false));
        bezelChoice.AccessibleName = "Moldura lateral";
        tile.Controls.Add(bezelChoice);
        // Filled with no saved key, so SelectBezel falls back to index 0 unless one of its lookups
        // matches null.
        RefreshBezels(null);
        // Attached after the first fill, so the initial selection fires only StyleCombo's save
        // handler; later changes reload artwork first, then redraw the preview, label and game
        // layout in that order.
        bezelChoice.SelectedIndexChanged += delegate { LoadBezelArtwork(); UpdateBezelPreview(); UpdateLiveBezelLabel(); LayoutGame(); };
        var importBezel = new LauncherButton();
        StyleButton(importBezel, "Importar PNG…", 21, 457, 155, 33, Card);
        importBezel.Click += delegate { ImportBezels(); };
        tile.Controls.Add(importBezel);
        AddVideoChoice(tile, "Posição do painel", panelPosition, 510, PanelPositions);
        // Set before the layout handler is attached, so this default does not trigger LayoutGame.
        panelPosition.SelectedIndex = 0;
        panelPosition.SelectedIndexChanged += delegate { LayoutGame(); };
    }
    /// <summary>
    /// Rebuilds the list in a fixed order: index 0 is no bezel, then the built-in names, then
    /// imported PNGs sorted by file name ignoring case. bezelFiles gets exactly the imported paths
    /// in the same order, so an item index minus FirstImportedBezel gives its path.
    /// </summary>
    private void RefreshBezels(string selected) {
        bezelFiles.Clear();
        bezelChoice.Items.Clear();
        bezelChoice.Items.Add("Sem Moldura");
        bezelChoice.Items.AddRange(BuiltInBezelNames.Cast<object>().ToArray());
        if (Directory.Exists(BezelsFolder)) {
            foreach (string path in Directory.GetFiles(BezelsFolder, "*.png").OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)) {
                bezelFiles.Add(path);
                bezelChoice.Items.Add(Path.GetFileNameWithoutExtension(path));
            }
        }
        // Restores the previous choice by key after the rebuild has reset the selection.
        SelectBezel(selected);
    }
    /// <summary>
    /// Maps a saved key to a list index. An imported file matched by file name ignoring case wins
    /// over a built-in key; built-in position j becomes j + 1 because of the no-bezel entry, and no
    /// match gives 0.
    /// </summary>
    private void SelectBezel(string selected) {
        if (selected != null)
            selected = CurrentBezelKey(selected);
        int imported = bezelFiles.FindIndex(path => string.Equals(Path.GetFileName(path), selected, StringComparison.OrdinalIgnoreCase));
        int builtIn = Array.IndexOf(BuiltInBezelKeys, selected);
        bezelChoice.SelectedIndex = imported >= 0 ? imported + FirstImportedBezel : builtIn >= 0 ? builtIn + 1 : 0;
    }
    /// <summary>
    /// Copies the chosen PNGs into BezelsFolder, rebuilds the list with the first chosen file
    /// selected, and saves.
    /// </summary>
    private void ImportBezels() {
        using (var dialog = new OpenFileDialog { Filter = "Molduras PNG (*.png)|*.png", Multiselect = true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            try {
                Directory.CreateDirectory(BezelsFolder);
                string imported = null;
                // Each file is decoded to check that it really is a PNG; a non-PNG throws, which
                // ends the loop, so files already copied stay but the list is not rebuilt.
                foreach (string source in dialog.FileNames) {
                    using (Image image = Image.FromFile(source)) {
                        if (image.RawFormat.Guid != ImageFormat.Png.Guid)
                            throw new IOException("Selecione um arquivo PNG válido.");
                    }
                    string name = Path.GetFileName(source);
                    string destination = Path.Combine(BezelsFolder, name);
                    // A file with the same name already in the folder is kept as it is, yet its
                    // name is still used for the selection.
                    if (!File.Exists(destination))
                        File.Copy(source, destination);
                    if (imported == null)
                        imported = name;
                }
                RefreshBezels(imported);
                SavePreferences();
                status.Text = Translate("Moldura selecionada para a próxima sessão em tela cheia 4:3.");
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is OutOfMemoryException) {
                status.Text = Translate("Não foi possível importar a moldura.") + " " + ex.Message;
            }
        }
    }
    /// <summary>
    /// Disposes the previous bitmap before replacing it. bezelArtwork stays null for the no-bezel
    /// and built-in entries, because their indexes fall below FirstImportedBezel.
    /// </summary>
    private void LoadBezelArtwork() {
        if (bezelArtwork != null)
            bezelArtwork.Dispose();
        bezelArtwork = null;
        int index = bezelChoice.SelectedIndex - FirstImportedBezel;
        if (index < 0 || index >= bezelFiles.Count)
            return;
        try {
            // Copying into a new Bitmap lets the source Image be disposed, which releases the lock
            // Image.FromFile keeps on the file.
            using (var image = Image.FromFile(bezelFiles[index]))
                bezelArtwork = new Bitmap(image);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is OutOfMemoryException) {
            // On failure the artwork stays null and only the status text reports it.
            status.Text = Translate("Não foi possível abrir a moldura PNG.");
        }
    }
    /// <summary>
    /// Reads the COM object's function table pointer at offset 0, then the entry at slot × pointer
    /// size (slot 7 on 64-bit is offset 56), and wraps it as the given delegate type. The caller
    /// must pass a live interface pointer and a delegate matching that slot.
    /// </summary>
    private static Delegate AdapterMethod(IntPtr instance, int slot, Type type) {
        IntPtr table = Marshal.ReadIntPtr(instance);
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table, slot * IntPtr.Size), type);
    }
    private static string[] AdapterNames() {
        var names = new List<string>();
        Guid interfaceId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        IntPtr factory;
        try {
            // A negative HRESULT, a missing DLL or a missing export all yield an empty list
            // instead of an error.
            if (CreateDXGIFactory1(ref interfaceId, out factory) < 0)
                return names.ToArray();
        } catch (DllNotFoundException) {
            return names.ToArray();
        } catch (EntryPointNotFoundException) {
            return names.ToArray();
        }
        IntPtr output = IntPtr.Zero;
        try {
            // Unmanaged buffer that the description call fills; only its first 128 UTF-16
            // characters (256 bytes) are read as the name, with trailing nulls trimmed.
            output = Marshal.AllocHGlobal(512);
            var enumerate = (EnumAdapter)AdapterMethod(factory, 7, typeof(EnumAdapter));
            uint index = 0;
            // Enumeration goes on until the call returns a negative value for the next index.
            while (enumerate(factory, index, out IntPtr adapter) >= 0) {
                try {
                    var describe = (ReadAdapterDescription)AdapterMethod(adapter, 8, typeof(ReadAdapterDescription));
                    if (describe(adapter, output) >= 0) {
                        string name = Marshal.PtrToStringUni(output, 128).TrimEnd('\0');
                        if (!string.IsNullOrWhiteSpace(name) && name != "Microsoft Basic Render Driver")
                            names.Add(name);
                    }
                } finally {
                    // Each adapter is released even if reading its description throws.
                    Marshal.Release(adapter);
                }
                index++;
            }
        } finally {
            if (output != IntPtr.Zero)
                Marshal.FreeHGlobal(output);
            Marshal.Release(factory);
        }
        // Removes names repeated by several adapters, ignoring case and keeping first-seen order.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Builds the GPU tile and the adjustments tile on page 1 and hooks the filter and renderer
    /// combos into UpdateQualityControls.
    /// </summary>
    private void BuildQuality() {
        GlassCard main = Tile(pages[1], "GPU e apresentação", 0, 864, 906, 262);
        // Adapters are enumerated once and then reused here and by RecommendedProfile.
        string[] adapters = recommendedAdapters ?? (recommendedAdapters = AdapterNames());
        // The power-saving entry is offered only when at least two adapters exist, so two adapters
        // give four items: automatic, power saving, then both names.
        AddVideoChoice(main, "Placa de vídeo", videoAdapter, 52, new[] { "Automática" }.Concat(adapters.Length >= 2 ? new[] { PowerSavingChoice } : new string[0]).Concat(adapters).ToArray());
        videoAdapter.Width = 307;
        videoAdapter.Left = main.Width - 335;
        videoAdapter.DropDownWidth = 330;
        StyleLabel(adapterStatus, "", 21, 86, 854, 39, 9F, Muted, false);
        main.Controls.Add(adapterStatus);
        videoAdapter.SelectedIndexChanged += delegate { UpdateQualityControls(); };
        AddVideoChoice(main, "Apresentação gráfica", rendererChoice, 132, "Direct3D 11 (recomendado)", "Vulkan (DXVK)");
        AddToggle(main, videoSync, "Sincronização vertical (VSync)", "Evita cortes na imagem. Com G-SYNC, FreeSync ou Smooth Motion ligados no driver, pode ficar desligado.", 181);
        GlassCard compatibility = Tile(pages[1], "Ajustes", 0, 1140, 906, 178);
        AddToggle(compatibility, integerScaling, "Ajustar a altura em escala inteira", "Só com pixels originais ou CRT. FSR e CAS usam a tela inteira.", 53);
        AddVideoChoice(compatibility, "Intensidade do CAS", casStrength, 117, "15%", "25%", "40%");
        outputFilter.SelectedIndexChanged += delegate { UpdateQualityControls(); };
        rendererChoice.SelectedIndexChanged += delegate { UpdateQualityControls(); };
    }
    /// <summary>
    /// Picks the adapter status message from the first case that matches, in order, and then
    /// enables each quality control to match the runtime and the current filter.
    /// </summary>
    private void UpdateQualityControls() {
        bool modern = UseModernRuntime;
        videoAdapter.Enabled = true;
        // The renderer can be chosen only on the x64 runtime and a non-ARM host.
        rendererChoice.Enabled = !X86Runtime && !ArmHost;
        if (!modern) {
            adapterStatus.Text = "A seleção é salva. O runtime do jogo não foi encontrado em system/runtime.";
        } else if (!rendererChoice.Enabled) {
            adapterStatus.Text = "Modo de compatibilidade: Direct3D 11.";
        } else if (videoAdapter.Items.Count <= 1) {
            adapterStatus.Text = "O Windows não informou placas de vídeo para seleção manual.";
        } else if (videoAdapter.SelectedIndex <= 0) {
            adapterStatus.Text = "Automática usa a placa mais rápida (a dedicada, nos notebooks com duas placas).";
        } else if (PowerSavingSelected) {
            adapterStatus.Text = "Usa a placa integrada para gastar menos bateria. Em 8× ela pode não dar conta: prefira 2× ou 4×.";
        } else if (RendererValue == 6) {
            adapterStatus.Text = "Vulkan (DXVK) usará a GPU selecionada.";
        } else {
            adapterStatus.Text = "Ao escolher uma placa, o jogo usa Direct3D 11, ou Vulkan (DXVK) se ele estiver selecionado abaixo.";
        }
        metricSpeedometer.Enabled = modern;
        perspectiveTextures.Enabled = modern && pgxp.Checked;
        videoSync.Enabled = modern;
        textureFilter.Enabled = colorGrade.Enabled = trueColor.Enabled = modern; smoothHud.Enabled = textureLod.Enabled = gpuAntiAliasing.Enabled = modern; hdTextures.Enabled = races60.Enabled = modern;
        // CAS strength can be set only for output filter 2, the case DescribeFilter words as CAS.
        casStrength.Enabled = modern && outputFilter.SelectedIndex == 2;
        integerScaling.Enabled = !UsesFullScreenFilter;
        // Math.Max turns a missing selection (-1) into the first InternalScales entry.
        filterHint.Text = DescribeFilter(outputFilter.SelectedIndex, InternalScales[Math.Max(0, scale.SelectedIndex)]);
        FitText(filterHint, MenuFont);
        FitText(adapterStatus, MenuFont);
    }
    /// <summary>
    /// Returns the hint for an output filter index. Filters 1 and 2 change wording at an
    /// internal-scale threshold, for example filter 1 at 8× gives the downscaling text; 3 and any
    /// unlisted index get the last text.
    /// </summary>
    private static string DescribeFilter(int filter, int internalScale) {
        switch (filter) {
            case 0: return "Pixels do PlayStation sem suavização. Combina com 1× para o visual original.";
            case 1: return internalScale < 6
                ? "Amplia até a tela reconstruindo as bordas e aplica nitidez. Melhor com 2× ou 4×."
                : "Com 6× ou 8× a imagem já é maior que a tela e o FSR só reduz. Para 8×, escolha AMD FidelityFX CAS.";
            case 2: return internalScale < 4
                ? "O CAS só aplica nitidez. Com 1× ou 2×, o AMD FSR 1 amplia melhor."
                : "Supersampling: renderiza acima da tela, reduz e aplica nitidez. Se o 8× deixar o jogo lento, ele volta sozinho para 4×.";
            case 4: return "Suavização leve na saída. Indicada para máquinas antigas.";
            default: return "Simula as linhas e a máscara de uma TV de tubo. Fica melhor em tela cheia com 2× ou mais.";
        }
    }

    private void BuildAbout() {
        GlassCard card = Tile(pages[6], "GT Recomp", 0, 0, 936, 288);
        card.Controls.Add(LabelAt("Gran Turismo · PlayStation · SCUS-94194 · USA Rev 1", 21, 58, 851, 32, 11F, Color.White, true));
        card.Controls.Add(LabelAt("Jogo recompilado para Windows x64, pronto para jogar. Projeto independente.", 21, 101, 870, 37, 10F, Muted, false));
        var folder = new LauncherButton();
        StyleButton(folder, "Abrir pasta do jogo", 21, 168, 192, 41, Card);
        folder.Click += delegate { OpenLocalItem(Base); };
        card.Controls.Add(folder);
        var log = new LauncherButton();
        StyleButton(log, "Abrir log do jogo", 226, 168, 182, 41, Card);
        log.Click += delegate { OpenLocalItem(Path.Combine(Gt1DataFolder, "gt.log")); };
        card.Controls.Add(log);
    }
    /// <summary>
    /// Checks that the path exists so the user gets a hint instead of a shell error. Shell execute
    /// opens a folder in Explorer or a file with its associated program, and a Win32Exception
    /// message goes to the status bar.
    /// </summary>
    private void OpenLocalItem(string path) {
        try {
            if (!File.Exists(path) && !Directory.Exists(path)) {
                status.Text = Translate("O arquivo ainda não foi criado. Inicie o jogo primeiro.");
                return;
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        } catch (Win32Exception ex) {
            status.Text = ex.Message;
        }
    }
    /// <summary>
    /// Index 0 (automatic) maps to -1 and leaves the window alone, as does a choice beyond the
    /// screens now connected.
    /// </summary>
    private void ApplyStartupMonitor() {
        Screen[] screens = Screen.AllScreens;
        int index = monitorChoice.SelectedIndex - 1;
        if (index < 0 || index >= screens.Length)
            return;
        Rectangle area = screens[index].WorkingArea;
        // Restoring first lets Bounds move the window onto the target screen before it is
        // maximized there. The restored size is capped, so a 1366 × 728 working area gives 1190 ×
        // 692.
        WindowState = FormWindowState.Normal;
        Bounds = new Rectangle(area.Left, area.Top, Math.Min(area.Width, 1190), Math.Min(area.Height, 692));
        WindowState = FormWindowState.Maximized;
    }
    /// <summary>
    /// Places the label on the left, the combo at the right edge (panel width minus 202) and a
    /// 1-pixel divider 35 pixels below.
    /// </summary>
    private void AddVideoChoice(Panel panel, string text, ComboBox combo, int y, params string[] items) {
        panel.Controls.Add(LabelAt(text, 21, y - 2, 222, 33, 10F, Color.White, false));
        StyleCombo(combo, panel.Width - 202, y, items);
        panel.Controls.Add(new Panel { Bounds = new Rectangle(21, y + 35, panel.Width - 42, 1), BackColor = SettingsDivider });
        // Overrides the 163-pixel width set by StyleCombo.
        combo.Width = 174;
        combo.AccessibleName = text;
        panel.Controls.Add(combo);
    }
    private void AddCompactToggle(Panel panel, CheckBox check, string text, int y) {
        check.Bounds = new Rectangle(21, y, 415, 29);
        check.Text = text;
        check.ForeColor = Color.White; check.BackColor = Color.Transparent;
        check.CheckedChanged += delegate { SavePreferences(); };
        panel.Controls.Add(check);
    }
    /// <summary>
    /// The caller's loading value is kept in silent, held true while fields change, and restored
    /// before the single explicit save; a call made while loading sets no status text. The
    /// compatibility profile forces 1× scale, output filter 4 and all enhancements off, and also
    /// saves TV preferences. Other profiles take scale, filter and texture from the profile tables
    /// and turn enhancements on, leaving hdTextures, races60 and bloomLevel unchanged.
    /// </summary>
    private void ApplyProfile(int profile) {
        bool silent = loading;
        loading = true;
        if (profile == CompatibilityProfile) {
            scale.SelectedIndex = Array.IndexOf(InternalScales, 1);
            outputFilter.SelectedIndex = 4;
            textureFilter.SelectedIndex = colorGrade.SelectedIndex = 0;
            colorLut = bloomLevel = 0;
            trueColor.Checked = pgxp.Checked = perspectiveTextures.Checked = false;
            smoothHud.Checked = textureLod.Checked = gpuAntiAliasing.Checked = false;
            hdTextures.Checked = races60.Checked = integerScaling.Checked = false;
            loading = silent;
            UpdateQualityControls();
            SavePreferences();
            SaveTvPreferences();
            if (!silent) status.Text = Translate("Perfil Compatibilidade aplicado à próxima sessão.");
            return;
        }
        scale.SelectedIndex = ProfileScale[profile];
        outputFilter.SelectedIndex = ProfileFilter[profile];
        textureFilter.SelectedIndex = ProfileTexture[profile];
        colorGrade.SelectedIndex = 1; colorLut = 0; casStrength.SelectedIndex = 1;
        trueColor.Checked = pgxp.Checked = perspectiveTextures.Checked = true; smoothHud.Checked = textureLod.Checked = gpuAntiAliasing.Checked = true;
        integerScaling.Checked = false;
        loading = silent;
        UpdateQualityControls();
        SavePreferences();
        if (!silent) status.Text = Translate("Perfil aplicado à próxima sessão.");
    }
    /// <summary>
    /// Mirrors ApplyProfile and returns the first profile whose fields all match, or -1. CAS
    /// strength is compared only when the profile's filter is 2, and hdTextures, races60 and
    /// bloomLevel are ignored for the table profiles.
    /// </summary>
    private int MatchingProfile() {
        if (scale.SelectedIndex == Array.IndexOf(InternalScales, 1) && outputFilter.SelectedIndex == 4 && textureFilter.SelectedIndex == 0 && colorGrade.SelectedIndex == 0 && colorLut == 0 && bloomLevel == 0 && !trueColor.Checked && !pgxp.Checked && !perspectiveTextures.Checked && !smoothHud.Checked && !textureLod.Checked && !gpuAntiAliasing.Checked && !hdTextures.Checked && !races60.Checked && !integerScaling.Checked)
            return CompatibilityProfile;
        for (int i = 0; i < ProfileScale.Length; ++i) {
            if (scale.SelectedIndex == ProfileScale[i] && outputFilter.SelectedIndex == ProfileFilter[i] && textureFilter.SelectedIndex == ProfileTexture[i] && colorGrade.SelectedIndex == 1 && colorLut == 0 && (ProfileFilter[i] != 2 || casStrength.SelectedIndex == 1) && trueColor.Checked && pgxp.Checked && perspectiveTextures.Checked && smoothHud.Checked && textureLod.Checked && gpuAntiAliasing.Checked && !integerScaling.Checked)
                return i;
        }
        return -1;
    }
    /// <summary>
    /// Result for ProfileForProcessor: with a dedicated GPU, 12 threads give 1 and 16 give 2;
    /// without one, 0. Otherwise a dedicated GPU gives 2, and without one, 4 or more threads give
    /// 1. The result and its reason are kept in static fields.
    /// </summary>
    private static int RecommendedProfile() {
        int processors = Environment.ProcessorCount;
        if (recommendedAdapters == null)
            recommendedAdapters = AdapterNames();
        string dedicatedGpu = recommendedAdapters.FirstOrDefault(IsDedicatedGpu);
        recommendedProfile = ProfileForProcessor
            ? dedicatedGpu == null || processors < 8 ? 0 : processors >= 16 ? 2 : 1
            : dedicatedGpu == null
                ? processors >= 4 ? 1 : 0
                : 2;
        string lastDraw = LastDrawing() ?? "";
        // Two threads or fewer drop to compatibility profile 3 when the CPU drives the choice or
        // the last drawing report is the processor fallback (in the interface's language).
        if (processors <= 2 && (ProfileForProcessor || lastDraw == Translate("Última sessão: processador (a placa não pôde desenhar)")))
            recommendedProfile = CompatibilityProfile;
        // Names the dedicated GPU if found, otherwise the first adapter, otherwise the
        // integrated-GPU text, followed for example by " · 8 threads".
        recommendedReason = (dedicatedGpu ?? recommendedAdapters.FirstOrDefault() ?? "GPU integrada") + " · " + processors + " threads";
        return recommendedProfile;
    }
    /// <summary>
    /// Tests lower-cased substrings in order: software renderers are excluded first, NVIDIA brands
    /// count, Radeon counts only with " rx", "pro w" or "vii", and "arc" counts only without
    /// "graphics".
    /// </summary>
    private static bool IsDedicatedGpu(string name) {
        string lower = name.ToLowerInvariant();
        if (lower.Contains("microsoft") || lower.Contains("basic render")) return false;
        if (lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("quadro")) return true;
        if (lower.Contains("radeon")) return lower.Contains(" rx") || lower.Contains("pro w") || lower.Contains("vii");
        return lower.Contains("arc") && !lower.Contains("graphics");
    }
    /// <summary>
    /// Makes the combo a dark, owner-drawn, pick-only list, appends the items after any already
    /// present, and saves preferences on each selection change.
    /// </summary>
    private void StyleCombo(ComboBox combo, int x, int y, params string[] items) {
        combo.Bounds = new Rectangle(x, y, 163, 33);
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        combo.BackColor = Color.FromArgb(31, 36, 47);
        combo.ForeColor = Color.White;
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.ItemHeight = 22;
        combo.DrawItem += DrawDarkComboItem;
        combo.Items.AddRange(items);
        combo.SelectedIndexChanged += delegate { SavePreferences(); };
    }
    private static void DrawDarkComboItem(object sender, DrawItemEventArgs e) {
        ComboBox combo = (ComboBox)sender;
        // The accent highlight applies only to rows in the open list, never to the closed edit
        // area.
        bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        Color back = !combo.Enabled ? Color.FromArgb(40, 44, 54) : selected ? AccentRed : Color.FromArgb(31, 36, 47);
        using (var brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, e.Bounds);
        // Index -1 (an empty edit area) gets only the background.
        if (e.Index >= 0) {
            Color fore = combo.Enabled ? Color.White : Color.FromArgb(135, 148, 168);
            // NoPrefix shows "&" literally, and the text is inset 4 pixels and ends in an ellipsis
            // when it is too long.
            TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font, new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height), fore, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// Adds a bold checkbox that saves on change, with a muted detail line indented 20 pixels below
    /// it and at most 700 pixels wide.
    /// </summary>
    private void AddToggle(Panel parent, CheckBox check, string title, string detail, int y) {
        check.Bounds = new Rectangle(21, y, 405, 29);
        check.Text = title;
        check.ForeColor = Color.White; check.BackColor = Color.Transparent; check.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        check.CheckedChanged += delegate { SavePreferences(); };
        parent.Controls.Add(check);
        parent.Controls.Add(LabelAt(detail, 41, y + 29, Math.Min(700, parent.Width - 62), 30, 10F, Muted, false));
    }
}
