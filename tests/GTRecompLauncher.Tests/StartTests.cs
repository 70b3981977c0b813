using System.IO;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainOpensTheHomeAndThePreferencesRoundTrip()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            Assert.Equal(0, run["currentPage"]);
            Assert.True(run.Ui(() => ((Control)run["pictureHome"]).Visible && !((Control)run["tv"]).Visible));
            run.Ui(() => ((ComboBox)run["scale"]).SelectedIndex = 5);
            run.Call("SetDrawMode", 2);
        }
        Assert.Contains("scale=8", File.ReadAllLines(Path.Combine(LauncherRun.Data, "launcher", "settings.cfg")));
        Assert.Contains("draw_mode=2", File.ReadAllLines(Path.Combine(LauncherRun.Data, "launcher", "launcher-tv.txt")));
        using (var run = new LauncherRun())
        {
            Assert.Equal("8×", run.Ui(() => ((ComboBox)run["scale"]).Text));
            Assert.Equal(2, run["drawMode"]);
        }
    }
}
