using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;

// The launcher's start: its tables, its controls and the two screens.
sealed partial class Launcher : Form
{
    static Launcher()
    {
        UiSizeNames = new[] { "Normal", "Grande", "Muito grande" };
        UiSizeFactors = new[] { 1f, 1.15f, 1.3f };
        // One name per TvRows section; TvSectionPages gives the older page each one stands for.
        TvSectionNames = new[] { "Gráficos", "Tela e som", "Controles", "Moldura", "Memória", "Conquistas", "Sistema" };
        TvSectionPages = new[] { 1, 3, 4, 3, 5, 2, 6 };
        TvProfileNames = new[] { "Desempenho", "Equilibrado", "Qualidade", "Compatibilidade" };
        DrawNames = new[] { "Automático", "Placa de vídeo", "Processador" };
        DrawKeys = new[] { "auto", "gpu", "cpu" };
        AaNames = new[] { "Desligado", "FXAA", "SMAA" };
        BloomNames = new[] { "Desligado", "Suave", "Forte" };
        LutKeys = new[] { "", "warm", "cool", "mono" };
        // The three colour grades of the colorGrade menu, then the three colour tables.
        ColorNames = new[] { "Originais", "Vivas", "Cinema", "Quentes", "Frias", "Preto e branco" };
        ColorHelp = new[] {
            "As cores do PlayStation, sem ajuste.",
            "Cores mais saturadas e um pouco mais de contraste.",
            "Tons de cinema, com sombras mais suaves.",
            "Tabela de cores quente, de fim de tarde.",
            "Tabela de cores fria, de manhã nublada.",
            "Imagem em preto e branco."
        };
        DashboardMinimum = new Size(960, 600);
        embeddedFonts = new PrivateFontCollection();
        raHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // ConfigureDpi and PrepareFonts replace these only when they find something better.
        DpiScale = 1f;
        bodyFamily = smallFamily = semiFamily = "Segoe UI";
    }

    public Launcher(int? launchDisc)
    {
        // Nothing loaded while the controls are built is saved back.
        loading = true;
        localizedPanelLabels = new Dictionary<Control, string>();
        tip = new ToolTip();
        play = new Button(); status = new Label(); memory = new Label(); devices = new Label();
        metricSpeedometer = new CheckBox(); trueColor = new CheckBox(); perspectiveTextures = new CheckBox();
        smoothHud = new CheckBox(); textureLod = new CheckBox(); hdTextures = new CheckBox(); races60 = new CheckBox();
        gpuAntiAliasing = new CheckBox(); videoSync = new CheckBox(); showOverlayAtStartup = new CheckBox();
        movieFourThree = new CheckBox(); cropEdges = new CheckBox(); pgxp = new CheckBox(); enablePlayerTwo = new CheckBox();
        showFps = new CheckBox(); integerScaling = new CheckBox(); fullscreenAtStartup = new CheckBox();
        textureFilter = new ComboBox(); colorGrade = new ComboBox(); casStrength = new ComboBox(); videoAdapter = new ComboBox();
        scale = new ComboBox(); aspect = new ComboBox(); rendererChoice = new ComboBox(); monitorChoice = new ComboBox();
        movieFilter = new ComboBox(); fpsPosition = new ComboBox(); bezelChoice = new ComboBox(); outputFilter = new ComboBox();
        panelPosition = new ComboBox();
        profileSummary = new Label(); adapterStatus = new Label(); filterHint = new Label(); defaultVolumeLabel = new Label();
        settingsHeading = new Label(); gameNotice = new Label(); liveStatus = new Label(); volumeLabel = new Label();
        profileButtons = new List<Button>();
        savedStates = new ListBox();
        savedStatePaths = new List<string>();
        statePreview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        bezelPreview = new PictureBox();
        bezelFiles = new List<string>();
        defaultVolume = new TrackBar();
        backup = new Button(); backupSecond = new Button(); dashboardFullscreenButton = new Button();
        sessionMenu = new Button(); fullButton = new Button(); stopButton = new Button(); liveClose = new Button(); liveMove = new Button();
        overlayButton = new LauncherButton(); liveBezelButton = new LauncherButton(); liveAspect = new LauncherButton();
        sessionActions = new ContextMenuStrip(); liveBezelMenu = new ContextMenuStrip(); liveAspectMenu = new ContextMenuStrip();
        hero = new Hero();
        settingsTiles = new Dictionary<Panel, GlassCard[]>();
        installedDiscs = new string[3]; americanDiscs = new string[3]; europeanDiscs = new string[3];
        gameView = new Panel { BackColor = Color.Black, Visible = false };
        livePanel = new Panel { BackColor = OverlayTop };
        gameToolbar = new Panel();
        volume = new GameVolumeSlider();
        preferenceWriteTimer = new System.Windows.Forms.Timer { Interval = 400 };
        overlayTimer = new System.Windows.Forms.Timer { Interval = 250 };
        navigationTimer = new System.Windows.Forms.Timer { Interval = 33 };
        // Four XInput pads; winmm numbers up to 16 joysticks.
        joystickNames = new string[16]; xinputPresent = new bool[4]; xinputRetryAt = new int[4];
        menuFonts = new Dictionary<Tuple<string, float, FontStyle>, Font>();
        tvMemoryAction = new int[2];
        memcardSynced = new[] { "", "" };
        cardCache = new Dictionary<string, KeyValuePair<DateTime, List<CardSave>>>();
        raLists = new Dictionary<int, List<TvRow>>();
        raStatus = new Dictionary<int, string>();
        raPending = new HashSet<int>();
        raTitles = new Dictionary<int, string>();
        raPortuguese = new Dictionary<int, string[]>();
        raImages = new Dictionary<string, Bitmap>();
        deviceNames = new string[0];
        memcardFolder = "";
        // DPI awareness is on unless launcher-tv.txt turns it off, as in ConfigureDpi.
        dpiPreference = true;
        gt2Bezel = DefaultBezelFor(2);

        Text = "GT Recomp";
        BackColor = Surface;
        MinimumSize = DashboardMinimum;
        Size = new Size(1190, 692);
        StartPosition = FormStartPosition.CenterScreen;

        // The home fills page 0; pages 1 to 6 are the older settings pages behind the TV screen.
        dashboard = new Panel { Dock = DockStyle.Fill, BackColor = Surface };
        pages = new Panel[7];
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i] = new Panel { BackColor = Surface, AutoScroll = i > 0 };
            dashboard.Controls.Add(pages[i]);
        }
        pictureHome = new HubHome(this) { Dock = DockStyle.Fill };
        pages[0].Controls.Add(pictureHome);
        var starter = new PreviewStarter { Owner = this, previewMode = launchDisc };
        string[] tabNames = { "Qualidade", "Conquistas", "Tela e som", "Controles", "Memory Card", "Sistema" };
        tabs = new Button[tabNames.Length];
        for (int i = 0; i < tabs.Length; i++)
        {
            tabs[i] = new Button { TextAlign = ContentAlignment.MiddleLeft };
            StyleButton(tabs[i], tabNames[i], 20, 74 + i * 48, 200, 42, Surface);
            tabs[i].Click += new PageShortcut { Starter = starter, index = i + 1 }.OnPageClicked;
        }
        StyleLabel(settingsHeading, Translate("Configurações"), SettingsX, 14, 700, 48, 23F, Color.White, false);
        headingLine = new Panel { Bounds = new Rectangle(SettingsX, 66, 700, 1), BackColor = SettingsDivider };
        footerLine = new Panel { Bounds = new Rectangle(SettingsX, 600, 700, 1), BackColor = SettingsDivider };
        StyleButton(play, "", SettingsX, 610, 183, 43, AccentRed);
        StyleLabel(status, "", SettingsX, 610, 400, 43, 10F, Muted, false);
        StyleButton(dashboardFullscreenButton, "Tela cheia  F11", 20, 610, 200, 43, Card);
        settingsChrome = new List<Control>(tabs) { settingsHeading, headingLine, footerLine, play, dashboardFullscreenButton };
        dashboard.Controls.AddRange(settingsChrome.ToArray());
        // The status line sits on the home, which paints beneath its transparent background; the TV
        // screen shows the same text itself.
        pictureHome.Controls.Add(status);
        Controls.Add(dashboard);

        BuildProfiles();
        BuildQuality();
        BuildDisplaySettings();
        BuildControls();
        BuildCards();
        BuildAbout();
        BuildGameView();
        BuildTitleBar();
        BuildFocusRing();
        // The combos are filled by now; the TV preferences come after, since LoadPreferences
        // resets the colour table they hold.
        LoadPreferences();
        RefreshSavedStates();
        BuildTvSettings();
        // A GT2 mode given at start is chosen over the saved one, as in the GT2 picker.
        if (launchDisc >= 0) selectedGt2Disc = launchDisc.Value;
        loading = false;
        RefreshMemory();
        UpdateInstallControls();
        ShowPage(0);

        Shown += starter.OnPreviewRequested;
        Activated += OnRefreshMemory;
        FormClosing += OnFormClosing;
        play.Click += OnPrimaryActionClick;
        dashboardFullscreenButton.Click += OnToggleDashboardFullscreen;
        dashboard.Resize += OnSizeCircuitLayout;
        preferenceWriteTimer.Tick += OnFlushPreferences;
        StartControllerNavigation();
    }

    /// <summary>
    /// Page 1 starts with the profile tile, then the image tile; BuildQuality adds the other two.
    /// </summary>
    private void BuildProfiles()
    {
        profileTile = Tile(pages[1], "Perfil de qualidade", 0, 0, 906, 140);
        for (int i = 0; i < TvProfileNames.Length; i++)
        {
            int profile = i;
            Button button = new LauncherButton();
            StyleButton(button, TvProfileNames[i], 21 + i * 216, 49, 207, 34, Card);
            button.Click += delegate { ApplyProfile(profile); };
            profileButtons.Add(button);
            profileTile.Controls.Add(button);
        }
        StyleLabel(profileSummary, "", 21, 89, 864, 40, 9F, Muted, false);
        profileTile.Controls.Add(profileSummary);
        GlassCard image = Tile(pages[1], "Imagem", 0, 154, 906, 620);
        AddVideoChoice(image, "Resolução interna", scale, 54, "Automática", "1×", "2×", "4×", "6×", "8×");
        AddVideoChoice(image, "Filtro de saída", outputFilter, 97, "Pixels originais", "AMD FSR 1", "AMD FidelityFX CAS", "TV de tubo (CRT)", "Bilinear");
        AddVideoChoice(image, "Filtro de texturas", textureFilter, 140, "Nenhum", "Bilinear", "JINC2");
        AddVideoChoice(image, "Cores", colorGrade, 183, ColorNames[0], ColorNames[1], ColorNames[2]);
        StyleLabel(filterHint, "", 21, 226, 864, 40, 9F, Muted, false);
        image.Controls.Add(filterHint);
        CheckBox[] checks = { trueColor, pgxp, perspectiveTextures, smoothHud, textureLod, hdTextures, races60, gpuAntiAliasing };
        string[] names = {
            "Cor de 24 bits", "Polígonos estáveis (PGXP)", "Texturas com perspectiva", "Letras e HUD suaves",
            "Menos cintilação ao longe", "Letras em alta resolução", "Corridas a 60 fps", "Anti-serrilhado"
        };
        for (int i = 0; i < checks.Length; i++)
            AddCompactToggle(image, checks[i], names[i], 280 + i * 39);
        scale.SelectedIndexChanged += delegate { UpdateQualityControls(); };
        pgxp.CheckedChanged += delegate { UpdateQualityControls(); };
    }

    private void BuildControls()
    {
        GlassCard players = Tile(pages[4], "Controles", 0, 0, 452, 190);
        StyleLabel(devices, "", 21, 52, 410, 60, 10F, Color.White, false);
        players.Controls.Add(devices);
        Button search = new LauncherButton();
        StyleButton(search, "Procurar controles", 21, 128, 200, 41, Card);
        search.Click += delegate { RefreshControllers(); };
        players.Controls.Add(search);
        GlassCard second = Tile(pages[4], "Jogador 2", 468, 0, 468, 130);
        AddToggle(second, enablePlayerTwo, "Ativar controle 2", "Desligue se um segundo controle atrapalhar o primeiro.", 53);
        enablePlayerTwo.CheckedChanged += delegate { DescribeDevices(); };
    }

    /// <summary>
    /// The first argument picks a game to start at once: gt1, gt2-arcade or gt2-simulation give
    /// -1, 0 and 1 (the gt2Mode of PrimaryAction); anything else starts on the home.
    /// </summary>
    private static int? ParseLaunchDisc(string[] args)
    {
        int index = args.Length > 0 ? Array.IndexOf(new[] { "gt1", "gt2-arcade", "gt2-simulation" }, args[0].ToLowerInvariant()) : -1;
        return index < 0 ? (int?)null : index - 1;
    }

    /// <summary>
    /// Windows' build number, or 0 when the registry does not hold one.
    /// </summary>
    private static int WindowsBuild()
    {
        int build;
        return int.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                                              "CurrentBuildNumber", "") as string, out build) ? build : 0;
    }

    private static string DataDirectory(string root)
    {
        return Path.Combine(root, "data");
    }

    /// <summary>
    /// Page 0 is the home; any other page opens the TV settings on the section standing for it.
    /// </summary>
    private void ShowPage(int page)
    {
        currentPage = page;
        if (page > 0)
        {
            ShowTvSettings(page);
            return;
        }
        tv.Hide();
        pages[0].BringToFront();
        SizeCircuitLayout();
        pictureHome.RestoreFocus();
    }

    private void UpdateInstallControls()
    {
        play.Text = Translate(installed ? "Jogar Gran Turismo" : "Selecionar disco");
        play.Enabled = !busy;
        pictureHome.Invalidate();
    }
}
