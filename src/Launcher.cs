/*
 * Holds the launcher window's shared state and performs its startup. Static fields turn the
 * executable's own folder into the data, game, runtime and bezel paths, and hold parallel tables
 * for languages, bezels, gamepad bits and menu positions. Instance fields hold the controls and
 * session state that the other methods of this partial class read and update. Interface text is
 * written in Portuguese and passed through Translate, which looks it up in an embedded
 * tab-separated table read once on first use. Main loads the saved language, checks the Windows
 * version, installs crash logging, allows only one running launcher and then runs the form.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Web = System.Web.Script.Serialization;

// GT Recomp — launcher
sealed partial class Launcher : Form
{
    /// <summary>
    /// Prefix for temporary entries created while importing a disc.
    /// </summary>
    private const string DiscImportTempPrefix = ".gt-import-";
    /// <summary>
    /// The position in this array is the language index that uiLanguage stores. Index 0 means
    /// automatic and leaves text untranslated. LanguageNames must stay parallel to it, with the
    /// same 14 entries in the same order.
    /// </summary>
    private static readonly string[] LanguageCodes = {
        "auto", "pt-BR", "pt-PT", "en-US", "en-GB",
        "de-DE", "fr-FR", "it-IT", "ja-JP", "zh-CN",
        "ko-KR", "ru-RU", "es-ES", "es-MX"
    };
    private static readonly string[] LanguageNames = {
        "Detectar automaticamente", "Português (Brasil)", "Português (Portugal)", "English (US)",
        "English (UK)", "Deutsch", "Français (France)", "Italiano",
        "日本語", "简体中文", "한국어", "Русский",
        "Español (España)", "Español (México)"
    };
    /// <summary>
    /// The table is built only when Translate first needs a non-automatic lookup. Startup in
    /// automatic mode never reads the resource.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string[]>> LanguageStrings
        = new Lazy<Dictionary<string, string[]>>(ReadLanguageStrings);
    /// <summary>
    /// Static so that Translate works in Main before any Launcher exists. It is an index into
    /// LanguageCodes, and 0 means automatic.
    /// </summary>
    private static int uiLanguage;
    /// <summary>
    /// Keeps each panel label's untranslated source text, so a language change always translates
    /// from the source and never from text that was already translated.
    /// </summary>
    private readonly Dictionary<Control, string> localizedPanelLabels;

    private static readonly Color Surface = ColorTranslator.FromHtml("#15191F");
    private static readonly Color Card = ColorTranslator.FromHtml("#1B1F26");
    private static readonly Color Muted = ColorTranslator.FromHtml("#8C939F");
    private static readonly Color PoleBlue = ColorTranslator.FromHtml("#253B73");
    private static readonly Color PoleRed = ColorTranslator.FromHtml("#C33A45");
    private static readonly Color SelectedTab = ColorTranslator.FromHtml("#202A3A");
    private static readonly Color SettingsDivider = ColorTranslator.FromHtml("#12161C");
    private static readonly Color AccentRed = ColorTranslator.FromHtml("#E63946");

    /// <summary>
    /// Full path of the folder holding the executable. Every other folder path here is built from
    /// it.
    /// </summary>
    private static readonly string Base =
        Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
    private static readonly string DataFolder = DataDirectory(Base);
    private static readonly string LauncherDataFolder = Path.Combine(DataFolder, "launcher");
    private static readonly string MemoryCardFolder = Path.Combine(DataFolder, "card");
    private static readonly string Gt1DataFolder = Path.Combine(DataFolder, "gt1");
    private static readonly string GameFolder = Path.Combine(Base, "game");
    private static readonly string ExtractFolder = Path.Combine(GameFolder, "extract");
    private static readonly string SystemFolder = Path.Combine(Base, "system");
    private static readonly string RuntimeFolder = Path.Combine(Base, "runtime");
    private readonly Button play;
    private readonly Label status;
    private readonly ToolTip tip;
    /// <summary>
    /// Points at the same folder as GameFolder.
    /// </summary>
    private static readonly string InstallFolder = GameFolder;
    private readonly CheckBox metricSpeedometer;
    private bool installed;
    private bool busy;

    private static readonly string Preferences = Path.Combine(LauncherDataFolder, "settings.cfg");
    /// <summary>
    /// Choices for the internal render scale. The first entry is 0.
    /// </summary>
    private static readonly int[] InternalScales = { 0, 1, 2, 4, 6, 8 };
    private static readonly bool ArmHost = VulkanRendererWindows.RuntimeIsArmHost();
    private static readonly bool X86Runtime = File.Exists(Path.Combine(Base, "runtime-x86", "libGTRecomp.dll"));
    /// <summary>
    /// Is "-x64" only on an ARM host where runtime-x86\libGTRecomp.dll exists. In every other case
    /// it is empty.
    /// </summary>
    private static readonly string RuntimeSuffix = ArmHost && X86Runtime ? "-x64" : "";
    private static readonly string UnifiedRuntime = Path.Combine(RuntimeFolder, "GTRecomp.exe");
    private static readonly string AchievementsRuntime = Path.Combine(RuntimeFolder, "GTRecompRA.exe");
    private readonly ComboBox textureFilter, colorGrade;
    private readonly CheckBox trueColor;
    private readonly ComboBox casStrength;
    private readonly Label profileSummary;
    private readonly List<Button> profileButtons;
    private readonly ListBox savedStates;
    private readonly List<string> savedStatePaths;
    private readonly PictureBox statePreview;
    /// <summary>
    /// On 64-bit Windows the SystemX86 special folder is SysWOW64, so this is the 32-bit
    /// vulkan-1.dll. The value is a file path, not a folder.
    /// </summary>
    private static readonly string VulkanDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "vulkan-1.dll");
    private readonly ComboBox videoAdapter;
    private readonly Label adapterStatus;
    private readonly CheckBox perspectiveTextures, smoothHud, textureLod, hdTextures, races60,
                              gpuAntiAliasing, videoSync;
    private readonly ComboBox scale, aspect;
    private readonly Label filterHint;
    private readonly ComboBox rendererChoice;
    private readonly ComboBox monitorChoice;
    private readonly CheckBox showOverlayAtStartup;
    private readonly TrackBar defaultVolume;
    private readonly Label defaultVolumeLabel;
    private readonly ComboBox movieFilter;
    private readonly CheckBox movieFourThree, cropEdges;
    /// <summary>
    /// The saved renderer value is an index into this array, and RendererToMenu takes the same five
    /// values.
    /// </summary>
    private static readonly string[] RenderDrivers = { "Auto", "GVulkanRenderer", "FVulkanRenderer", "FVulkanRendererRefTree", "Transitional" };
    private static readonly string ChdTool = Path.Combine(Base, "GT.CHD.exe");
    private readonly CheckBox pgxp;
    private readonly Label memory;
    private readonly Button backup, backupSecond;
    private readonly CheckBox enablePlayerTwo;
    private string[] deviceNames;
    private readonly Panel[] pages;
    private readonly Button[] tabs;
    private bool loading;
    private readonly CheckBox showFps, integerScaling, fullscreenAtStartup;
    private readonly ComboBox fpsPosition;
    private readonly Panel dashboard;
    private readonly Hero hero;
    private static readonly Size DashboardMinimum;
    private readonly Dictionary<Panel, GlassCard[]> settingsTiles;
    private GlassCard profileTile;
    private readonly Panel headingLine;
    private readonly List<Control> settingsChrome;
    private int currentPage;
    private readonly Label settingsHeading;
    private readonly Panel footerLine;
    private readonly Button dashboardFullscreenButton;
    private readonly Button sessionMenu;
    private readonly ContextMenuStrip sessionActions;
    private bool dashboardFullscreen, restoreDashboardFullscreen;
    private Rectangle dashboardBounds;
    private FormWindowState dashboardWindowState;
    private readonly string[] installedDiscs;
    /// <summary>
    /// Recognised disc image endings. ".bin.zst" is a two-part extension, so a plain
    /// Path.GetExtension check would only see ".zst".
    /// </summary>
    private static readonly string[] DiscExtensions = { ".bin", ".bin.zst", ".chd", ".iso", ".cso" };
    private readonly string[] americanDiscs, europeanDiscs;
    private Task<string[]> discScan;
    private bool choosingDisc, checkingPlayDisc;
    private HubHome pictureHome;
    /// <summary>
    /// The three profile tables are parallel and indexed by profile. For example, profile 2 uses
    /// scale 4, filter 3 and texture setting 1.
    /// </summary>
    private static readonly int[] ProfileScale = { 0, 2, 4 };
    private static readonly int[] ProfileFilter = { 0, 0, 3 };
    private static readonly int[] ProfileTexture = { 0, 0, 1 };
    private static int recommendedProfile;
    private static string recommendedReason;
    private static string[] recommendedAdapters;
    private static bool ProfileForProcessor;
    private readonly System.Windows.Forms.Timer preferenceWriteTimer;
    private bool preferencesPending, tvPreferencesPending;
    /// <summary>
    /// These two maps convert between the saved filter value and its menu position, one entry per
    /// menu item. For example, saved 3 maps to menu 1, and menu 1 maps back to saved 3.
    /// </summary>
    static readonly int[] SavedFilterToMenu = { 0, 2, 4, 1, 3 };
    static readonly int[] MenuFilterToSaved = { 0, 3, 1, 4, 2 };
    /// <summary>
    /// Saved renderer values 3 and 4 share menu position 3, and MenuToRenderer turns position 3
    /// back into 3. A saved value of 4 therefore comes back as 3 once the menu choice is written
    /// again.
    /// </summary>
    static readonly int[] RendererToMenu = { 0, 1, 2, 3, 3 };
    static readonly int[] MenuToRenderer = { 0, 1, 2, 3 };

    private string discImportFile, discImportMessage, discImportError;
    private int discImportPercent, discImportMode;
    private bool discImportFinished, discImportSucceeded;
    private Action<int> discRegionController;
    private readonly Panel gameView;
    private static readonly string BezelsFolder = Path.Combine(Base, "bezels");
    private readonly ComboBox bezelChoice;
    private readonly List<string> bezelFiles;
    private readonly PictureBox bezelPreview;
    private static readonly string[] BezelStyles = {
        "BezelRed", "BezelBlue", "BezelWood", "BezelLightWood",
        "BezelRedCarbon", "BezelBlueCarbon", "BezelGray"
    };
    private static readonly string[] BezelStyleNames = {
        "Tech 5 Vermelha", "Tech 5 Azul", "Madeira d'Fangio", "Madeira clara",
        "Carbono Vermelho", "Carbono Azul", "Chassi Cinza"
    };
    /// <summary>
    /// Keys and display names are parallel, both 11 long: the seven styles, then "" paired with
    /// "Nenhuma", then three more built-ins.
    /// </summary>
    private static readonly string[] BuiltInBezelKeys = BezelStyles.Concat(new[] { "", "Endgame", "Ascar2001", "Nascar2003" }).ToArray();
    private static readonly string[] BuiltInBezelNames = BezelStyleNames.Concat(new[] { "Nenhuma", "Endgame", "ASCAR 2001", "NASCAR 2003" }).ToArray();
    /// <summary>
    /// Imported bezels come after "none", the seven styles and the four built-ins (together the
    /// built-in keys), so the first one sits at index 1 + 7 + 4 = 12.
    /// </summary>
    private static readonly int FirstImportedBezel = 1 + BuiltInBezelKeys.Length;
    private static readonly Color BezelBlue = ColorTranslator.FromHtml("#253B73");
    private static readonly Color BezelRed = ColorTranslator.FromHtml("#E63946");
    private Bitmap bezelArtwork;
    private Rectangle gameViewport;
    private readonly Button fullButton, stopButton;
    private readonly Label gameNotice;
    private readonly Label devices;
    private readonly ComboBox outputFilter;
    private IntPtr activeWindow;
    private FpsBadge fpsBadge;
    private bool fullscreen;
    private Rectangle previousBounds;
    private FormWindowState previousState;
    private readonly Panel livePanel, gameToolbar;
    private readonly LauncherButton overlayButton;
    private readonly Label liveStatus;
    private readonly GameVolumeSlider volume;
    private readonly Label volumeLabel;
    private readonly System.Windows.Forms.Timer overlayTimer;
    private bool overlayOpen, chromeHidden;
    private Point idleCursor;
    private DateTime idleSince;
    private int sessionAspect;
    private readonly LauncherButton liveBezelButton;
    private readonly Button liveClose;
    private readonly Button liveMove;
    private readonly ComboBox panelPosition;
    /// <summary>
    /// These four position names are passed through Translate when shown.
    /// </summary>
    private static readonly string[] PanelPositions = { "direita", "esquerda", "topo", "base" };
    private readonly ContextMenuStrip liveBezelMenu, liveAspectMenu;
    private readonly LauncherButton liveAspect;
    private static readonly string[] LiveAspects = { "4:3", "16:9", "Preencher", "21:9" };
    private static readonly Color RaceBlue = ColorTranslator.FromHtml("#253B73");
    private static readonly Color OverlayTop = Color.FromArgb(18, 8, 12);
    private static readonly Color OverlayBottom = Color.FromArgb(38, 9, 13);
    private readonly System.Windows.Forms.Timer navigationTimer;
    private bool padCursorHidden;
    private Point padCursorAt;
    private int padHeld, padRepeatAt;
    private string padDevice, padModel;
    private readonly string[] joystickNames;
    private readonly bool[] xinputPresent;
    private readonly int[] xinputRetryAt;
    private int joystickNamesAt;
    private bool joystickActive;
    private Point padMouse;
    private int padLastInput;
    /// <summary>
    /// Navigation buttons are single bits in one int mask, so several can be held at once.
    /// PadDirections (0x000F) is the four directions combined.
    /// </summary>
    private const int PadUp = 0x0001, PadDown = 0x0002, PadLeft = 0x0004, PadRight = 0x0008;
    private const int PadConfirm = 0x0010, PadBack = 0x0020, PadPrevious = 0x0040, PadNext = 0x0080;
    private const int PadStart = 0x0100, PadSettings = 0x0200, PadDirections = 0x000F;
    private const int PadGamePrevious = 0x0400, PadGameNext = 0x0800;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    private const int RaReplyLimit = 8 * 1024 * 1024;
    /// <summary>
    /// The next free bit after PadGameNext (0x0800).
    /// </summary>
    private const int PadOptions = 0x1000;

    [DllImport("kernel32.dll")] private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(ref Guid interfaceId, out IntPtr factory);
    /// <summary>
    /// xinput9_1_0.dll is the XInput version that ships with Windows, so no extra runtime needs to
    /// be installed.
    /// </summary>
    [DllImport("xinput9_1_0.dll")] private static extern uint XInputGetState(uint index, out NavigationPadState state);

    [DllImport("user32.dll", SetLastError=true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, IntPtr processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint source, uint target, bool attach);
    [DllImport("user32.dll")] private static extern IntPtr SetFocus(IntPtr window);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr window, StringBuilder text, int maximum);
    [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint index, ref JoystickState state);
    [DllImport("winmm.dll", CharSet=CharSet.Unicode)] private static extern uint joyGetDevCapsW(UIntPtr index, ref JoystickCaps caps, uint size);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr font, uint length, IntPtr reserved, ref uint installed);
    [DllImport("gdi32.dll", CharSet=CharSet.Unicode)] private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr mode);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr dc, int index);
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);

    /// <summary>
    /// 0x0010 is the Win32 WM_CLOSE message, sent with PostMessage to ask a window to close.
    /// </summary>
    private const uint CloseMessage = 0x0010;

    private static readonly int[] SettingsSections = { 0, 0, 0, 1, 2, 6, 3, 4, 5 };
    private const int SettingsX = 239;
    private const int CompatibilityProfile = 3;
    private const string PowerSavingChoice = "Economia de bateria (placa integrada)";

    private Panel[] focusRing;
    private Control ringTarget;
    internal bool gameSettingsOpen;
    private string gameSettingsBefore;
    private bool sessionGt2, sessionPal;
    private string sessionFolder;
    private bool relaunchAfterGame, relaunchFromState, relaunchFullscreen;
    private bool resumeNext;
    private readonly Dictionary<Tuple<string, float, FontStyle>, Font> menuFonts;
    private static readonly string[] UiSizeNames;
    private static readonly float[] UiSizeFactors;
    private static readonly string[] TvSectionNames;
    private static readonly int[] TvSectionPages;
    private static readonly string[] TvProfileNames;
    private TvSettings tv;
    private int uiSize;
    private bool graphicsAdvanced, gt2DrawDistance, dpiPreference;
    private int aaMode, bloomLevel, colorLut, drawMode;
    private static readonly string[] DrawNames, DrawKeys;
    private static string lastDrawing;
    private static DateTime lastDrawingStamp;
    private readonly int[] tvMemoryAction;
    private bool tvFolderReset;
    private static readonly string[] AaNames, BloomNames, LutKeys, ColorNames, ColorHelp;
    internal static bool DpiAware;
    internal static float DpiScale;
    private static readonly PrivateFontCollection embeddedFonts;
    private static FontFamily titleSemibold, titleBold;
    private static string bodyFamily, smallFamily, semiFamily;
    private static bool fontsReady;
    private string gt2Bezel;
    private int statusShownAt;
    private string memcardFolder;
    private readonly string[] memcardSynced;
    private readonly Dictionary<string, KeyValuePair<DateTime, List<CardSave>>> cardCache;
    private string[] tvMachine;
    private string tvMachineScreen;
    private string tvGpu;
    private static string raUser, raToken;
    private static readonly HttpClient raHttp;
    private readonly Dictionary<int, List<TvRow>> raLists;
    private readonly Dictionary<int, string> raStatus;
    private readonly HashSet<int> raPending;
    private readonly Dictionary<int, string> raTitles;
    private NotifyIcon raNotice;
    private int raGeneration;
    private readonly Dictionary<int, string[]> raPortuguese;
    private readonly Dictionary<string, Bitmap> raImages;
    private System.Resources.ResourceSet raBadges;
    private int favoriteGame;
    private int selectedGt2Disc;
    private CarbonTitleBar titleBar;

    /// <summary>
    /// Builds a plate whose text is already translated and records the untranslated title against
    /// it, so RefreshPanelLanguage can translate it again later. Dictionary.Add throws if the same
    /// control is recorded twice.
    /// </summary>
    private void AddLocalizedPanelPlate(string title, int y, int width, int height, int fontSize, Color accent)
    {
        Control plate = PanelPlate(Translate(title), y, width, height, fontSize, accent);
        localizedPanelLabels.Add(plate, title);
        livePanel.Controls.Add(plate);
    }
    /// <summary>
    /// Puts every piece of live-panel and dashboard text back into the current uiLanguage. The
    /// panel labels come from their stored source text, and the rest from literals.
    /// </summary>
    private void RefreshPanelLanguage()
    {
        foreach (KeyValuePair<Control, string> label in localizedPanelLabels)
            label.Key.Text = Translate(label.Value);
        liveMove.AccessibleName = Translate("Mudar a posição do painel");
        liveClose.AccessibleName = Translate("Fechar o painel");
        // The tooltips reuse the accessible names set just above, so both always show the same
        // translated text.
        tip.SetToolTip(liveMove, liveMove.AccessibleName);
        tip.SetToolTip(liveClose, liveClose.AccessibleName);
        UpdateLiveBezelLabel();
        RefreshLiveAspect();
        volumeLabel.Text = string.Format(Translate("Volume · {0}%"), volume.Value);
        fullButton.Text = Translate("Tela cheia  F11");
        sessionMenu.Text = Translate("Menu  Esc");
        stopButton.Text = Translate("Fechar jogo");
        overlayButton.Text = Translate("Painel");
        dashboardFullscreenButton.Text = Translate(
            dashboardFullscreen ? "Sair da tela cheia" : "Tela cheia  F11");
        UpdateInstallControls();
        DescribeDevices();
    }

    /// <summary>
    /// Reads the embedded "GT.Languages" resource once, for the Lazy field. Each line is split on
    /// tabs, and column 0 holds the untranslated key.
    /// </summary>
    private static Dictionary<string, string[]> ReadLanguageStrings()
    {
        var strings = new Dictionary<string, string[]>(StringComparer.Ordinal);
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("GT.Languages")))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Only rows with the key and one column per language (LanguageCodes less "auto")
                // are kept, with column 0 as the key. Any other row is dropped silently, and a
                // repeated key keeps its last row.
                string[] columns = line.Split('\t');
                // Kept rows have 13 columns: the key plus one column for each of the 12 language
                // indices from 2 to 13, which Translate reads as columns 1 to 12.
                if (columns.Length == LanguageCodes.Length - 1) strings[columns[0]] = columns;
            }
        }
        return strings;
    }

    /// <summary>
    /// Runs before the form exists, so startup messages already use the saved language. Only the
    /// first "language=" line counts. The method returns after that line even if the code is
    /// unknown, and then uiLanguage stays 0.
    /// </summary>
    private static void LoadStartupLanguage()
    {
        try
        {
            if (!File.Exists(TvPreferences)) return;
            foreach (string line in File.ReadLines(TvPreferences))
            {
                // Splitting with a limit of 2 keeps any later '=' inside the value.
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length != 2 || pair[0] != "language") continue;
                int index = Array.IndexOf(LanguageCodes, pair[1].Trim());
                if (index >= 0) uiLanguage = index;
                return;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Index 0 and empty text return the input unchanged. Other indices read column max(1,
    /// uiLanguage - 1). Both 1 and 2 read column 1, and index 5 (de-DE) reads column 4.
    /// </summary>
    private static string Translate(string source)
    {
        if (uiLanguage == 0 || string.IsNullOrEmpty(source)) return source;
        string[] columns;
        int column = Math.Max(1, uiLanguage - 1);
        if (LanguageStrings.Value.TryGetValue(source, out columns))
        {
            // Only for index 2 does the text also get four fixed spelling replacements on top of
            // the column text.
            if (uiLanguage != 2) return columns[column];
            return columns[column].Replace("Favorite", "Favourite").Replace("color", "colour")
                                  .Replace("Colors", "Colours").Replace("licenses", "licences");
        }
        // Menu labels that end in this arrow are looked up without it, and the arrow is added
        // back. This works when only the bare text is in the table. Each recursive call is three
        // characters shorter, so the recursion ends.
        const string arrow = "  ›";
        if (source.EndsWith(arrow, StringComparison.Ordinal))
            return Translate(source.Substring(0, source.Length - arrow.Length)) + arrow;
        // Text missing from the table is shown as it was given, untranslated.
        return source;
    }

    /// <summary>
    /// Changes the interface language and saves it at once. The counter is bumped and the pending,
    /// list and status caches are cleared, so achievement lists fetched in the old language are not
    /// shown again. They are fetched anew only when a session token exists and the settings view is
    /// visible.
    /// </summary>
    private void SetUiLanguage(int index)
    {
        uiLanguage = index;
        raGeneration++;
        raPending.Clear();
        raLists.Clear();
        raStatus.Clear();
        SaveTvPreferences();
        RefreshPanelLanguage();
        pictureHome.RefreshLanguage();
        tv.AccessibleName = Translate("Configurações");
        if (titleBar != null) titleBar.AccessibleName = Translate("Barra de título");
        if (raToken != null && tv != null && tv.Visible)
        {
            FetchAchievements(1);
            FetchAchievements(2);
        }
        // The settings view is rebuilt last, after the caches and labels have changed, so it shows
        // the new text.
        tv.Rebuild(false);
    }

    /// <summary>
    /// Appends a timestamp in round-trip "o" format and the full exception text to
    /// launcher-erro.log. Any failure while logging is swallowed, so a crash handler can never
    /// throw again.
    /// </summary>
    static void LogCrash(Exception error)
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.AppendAllText(Path.Combine(DataFolder, "launcher-erro.log"),
                DateTime.Now.ToString("o") + Environment.NewLine + error + Environment.NewLine + Environment.NewLine);
        }
        catch (Exception) { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        LoadStartupLanguage();
        // Build 10240 is the first Windows 10 release. ProductType must be "WinNT", the
        // workstation edition. A missing value reads as "" and is refused, so server editions are
        // refused as well.
        if (WindowsBuild() < 10240 ||
            !string.Equals(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions",
                                             "ProductType", "") as string,
                           "WinNT", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(Translate("O GT Recomp requer Windows 10 ou Windows 11."),
                            "GT Recomp", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }
        // This must be set before any form is created. It sends UI-thread exceptions to the
        // ThreadException handler below, which logs them and shows a message while the launcher
        // keeps running.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
        {
            LogCrash(e.Exception);
            MessageBox.Show(Translate("Ocorreu um erro, registrado em data\\launcher-erro.log:") + "\n\n" +
                            e.Exception.Message, "GT Recomp", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        };
        // Exceptions on other threads can only be logged here, because the process ends after this
        // event. A non-Exception object is wrapped so that LogCrash still gets its text.
        AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
        {
            LogCrash(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        };
        // Adds TLS 1.2 to the protocols already allowed rather than replacing them. A runtime that
        // rejects the flag leaves the defaults in place.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        catch (NotSupportedException) { }
        ConfigureDpi();
        Application.EnableVisualStyles();
        // Like the exception mode, this must be called before the first window is created.
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // The named mutex is held for as long as Application.Run keeps the form open. A second
        // launch gets createdNew false, shows the notice and exits without opening a window.
        using (new Mutex(true, "GTRecomp_Launcher_Session", out createdNew))
        {
            if (!createdNew)
            {
                MessageBox.Show(Translate("O launcher já está aberto."), "GT Recomp");
                return;
            }
            // Command-line arguments are turned into a starting disc before the form is built.
            Application.Run(new Launcher(ParseLaunchDisc(args)));
        }
    }
}
