using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LanguageTests
{
    static string Translate(int language, string source)
    {
        R.SetStatic(LauncherRun.Launcher, "uiLanguage", language);
        return (string)R.CallStatic(LauncherRun.Launcher, "Translate", source);
    }

    // The home menu's names as the home's accessibility object lists them (through Translate).
    static string[] MenuNames(LauncherRun run)
    {
        var home = (Control)run["pictureHome"];
        return run.Ui(() => Enumerable.Range(0, 5).Select(i => home.AccessibilityObject.GetChild(i).Name).ToArray());
    }

    [Fact]
    public void TheSystemLanguageRowSwitchesTheInterfaceAndARestartKeepsIt()
    {
        LauncherRun.Reset();
        string preferences = Path.Combine(LauncherRun.Data, "launcher", "launcher-tv.txt");
        try
        {
            using (var run = new LauncherRun())
            {
                Assert.Equal("Jogar", MenuNames(run)[0]);
                // Home menu entry 3 (Sistema) opens the system section, focused on the language row;
                // three steps right go from automatic through pt-BR and pt-PT to en-US.
                run.Keys("Down", "Down", "Down", "Return");
                var tv = (Control)run["tv"];
                run.WaitUi(() => tv.Visible && (int)R.Get(tv, "section") == 6);
                run.Keys("Right", "Right", "Right");
                Assert.Equal(3, R.GetStatic(LauncherRun.Launcher, "uiLanguage"));
                Assert.Equal("Settings", run.Ui(() => tv.AccessibleName));
                Assert.Equal("System", Translate(3, ((string[])R.GetStatic(LauncherRun.Launcher, "TvSectionNames"))[6]));
                LauncherRun.Wait(() => File.Exists(preferences) && File.ReadAllLines(preferences).Contains("language=en-US"));
                Assert.Equal(new[] { "Play", "Achievements", "Settings", "System", "Exit" }, MenuNames(run));
            }
            // A new start reads the saved code before any window exists.
            R.SetStatic(LauncherRun.Launcher, "uiLanguage", 0);
            using (var run = new LauncherRun())
            {
                Assert.Equal(3, R.GetStatic(LauncherRun.Launcher, "uiLanguage"));
                Assert.Equal("Play", MenuNames(run)[0]);
            }
        }
        finally { LauncherRun.Reset(); }
    }

    [Fact]
    public void TranslateReadsTheChosenLanguagesColumn()
    {
        var strings = ((Lazy<Dictionary<string, string[]>>)R.GetStatic(LauncherRun.Launcher, "LanguageStrings")).Value;
        string[] lines;
        using (var reader = new StreamReader(LauncherRun.Launcher.Assembly.GetManifestResourceStream("GT.Languages")))
            lines = reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        // Every line is kept: 13 columns and a key of its own.
        Assert.Equal(lines.Length, strings.Count);
        try
        {
            Assert.Equal("Configurações", Translate(0, "Configurações"));
            Assert.Equal("Configurações", Translate(1, "Configurações"));
            Assert.Equal("Settings", Translate(3, "Configurações"));
            Assert.Equal("Einstellungen", Translate(5, "Configurações"));
            Assert.Equal("設定", Translate(8, "Configurações"));
            Assert.Equal("Ajustes", Translate(12, "Configurações"));
            Assert.Equal("Configuración", Translate(13, "Configurações"));
            Assert.Equal("Colors", Translate(3, "Cores"));
            Assert.Equal("Colours", Translate(4, "Cores"));
            Assert.Equal("Цвета", Translate(11, "Cores"));
            // A label with the arrow is looked up without it; an unknown text passes through.
            Assert.Equal("Open  ›", Translate(3, "Abrir  ›"));
            Assert.Equal("Texto sem linha", Translate(3, "Texto sem linha"));
            // pt-PT shares pt-BR's column, with its replacements on top.
            strings["Favorito"] = new[] { "Favorito", "Favorite color · Colors · licenses" }.Concat(Enumerable.Repeat("-", 11)).ToArray();
            Assert.Equal("Favorite color · Colors · licenses", Translate(1, "Favorito"));
            Assert.Equal("Favourite colour · Colours · licences", Translate(2, "Favorito"));
        }
        finally
        {
            strings.Remove("Favorito");
            R.SetStatic(LauncherRun.Launcher, "uiLanguage", 0);
        }
    }
}
