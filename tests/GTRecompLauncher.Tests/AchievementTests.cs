using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The RetroAchievements stand-in that tests/run built into <out>/ra; it listens on GTRECOMP_RA_SERVER's port.
public sealed class RaServer : IDisposable
{
    private Process server;

    public RaServer() { Start(); }

    public void Start()
    {
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(LauncherRun.Base, "ra", "RetroAchievementsServer.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // It prints its address once it listens.
        Assert.NotNull(server.StandardOutput.ReadLine());
    }

    public void Stop() { server.Kill(); server.WaitForExit(); }

    public void Dispose() { if (!server.HasExited) Stop(); }
}

public class AchievementTests : IClassFixture<RaServer>
{
    private static readonly string Account = Path.Combine(LauncherRun.Data, "retroachievements.account");
    private readonly RaServer server;

    public AchievementTests(RaServer server) { this.server = server; }

    [Fact]
    public void SignInThroughTheLoginListsBothSetsAndOutlivesARestart()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            object tv = run["tv"];
            // Home: Conquistas, then the "Entrar" row; the login's user box takes the typing.
            run.Keys("Down", "Return");
            Assert.Equal(5, run.Ui(() => R.Get(tv, "section")));
            run.Keys("Return");
            Assert.NotNull(run.Ui(() => R.Get(tv, "loginEditor")));
            LauncherRun.X("type", "piloto");
            run.Keys("Tab");
            LauncherRun.X("type", "volta-rapida");
            run.Keys("Return");
            run.WaitUi(() => R.Get(tv, "loginEditor") == null && Status(run, 1) == "2 de 5");
            Assert.Equal("piloto", R.GetStatic(LauncherRun.Launcher, "raUser"));
            Assert.Contains("Piloto aprendiz|Obtida · 5 pts", Rows(run));
            Assert.Contains("Garagem cheia|Bloqueada · 10 pts", Rows(run));
            Assert.DoesNotContain("Unsupported Emulator", string.Join("\n", Rows(run)));
            // Saved with DPAPI: neither the user nor the token is readable in the file.
            byte[] saved = File.ReadAllBytes(Account);
            Assert.DoesNotContain("piloto", Encoding.UTF8.GetString(saved));
            Assert.DoesNotContain((string)R.GetStatic(LauncherRun.Launcher, "raToken"), Encoding.UTF8.GetString(saved));
            Assert.EndsWith(Path.Combine("runtime", "GTRecompRA.exe"), (string)run.Call("SelectedRuntime"));
            // "2" shows GT2; focus leaves "Sair da conta" for "Atualizar".
            run.Keys("2", "Down", "Return");
            run.WaitUi(() => Status(run, 2) == "1 de 5");
            Assert.Contains("Aquecimento no Arcade|Obtida · 5 pts", Rows(run));
            Assert.Contains("Estrada de terra|Bloqueada · 10 pts", Rows(run));
            Assert.DoesNotContain("Piloto aprendiz|Obtida · 5 pts", Rows(run));
        }
        R.SetStatic(LauncherRun.Launcher, "raUser", null);
        R.SetStatic(LauncherRun.Launcher, "raToken", null);
        using (var run = new LauncherRun())
        {
            Assert.Equal("piloto", R.GetStatic(LauncherRun.Launcher, "raUser"));
            run.Call("ShowAchievements", 1);
            run.Call("FetchAchievements", 1);
            run.WaitUi(() => Status(run, 1) == "2 de 5");
        }
    }

    [Fact]
    public void SignOutHoldsOnTheNextStart()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            run.Call("ShowAchievements", 2);
            Assert.Null(LogIn(run, "piloto", "volta-rapida"));
            Assert.True(File.Exists(Account));
            // After the sign-in the focus is on "Sair da conta".
            run.Keys("Return");
            Assert.Null(R.GetStatic(LauncherRun.Launcher, "raToken"));
            Assert.False(File.Exists(Account));
            Assert.True(File.Exists(Account + ".signed-out"));
            Assert.Contains("Conta RetroAchievements|Entrar", Rows(run));
            Assert.EndsWith(Path.Combine("runtime", "GTRecomp.exe"), (string)run.Call("SelectedRuntime"));
        }
        using (var run = new LauncherRun())
        {
            Assert.Null(R.GetStatic(LauncherRun.Launcher, "raToken"));
            run.Call("ShowAchievements", 1);
            Assert.Contains("Conta RetroAchievements|Entrar", Rows(run));
        }
        // A saved account is ignored while the sign-out marker stays.
        using (var run = new LauncherRun())
        {
            run.Call("ShowAchievements", 1);
            Assert.Null(LogIn(run, "piloto", "volta-rapida"));
        }
        File.Create(Account + ".signed-out").Dispose();
        R.SetStatic(LauncherRun.Launcher, "raToken", null);
        using (var run = new LauncherRun())
            Assert.Null(R.GetStatic(LauncherRun.Launcher, "raToken"));
    }

    [Fact]
    public void RefusalsAndFailuresAreReportedAndKeepTheSession()
    {
        LauncherRun.Reset();
        using (var run = new LauncherRun())
        {
            run.Call("ShowAchievements", 1);
            Assert.Equal("Login recusado. Confira o usuário e a senha.", LogIn(run, "piloto", "errada"));
            Assert.Equal("Login recusado. Confira o usuário e a senha.", LogIn(run, "ninguem", "volta-rapida"));
            Assert.Null(R.GetStatic(LauncherRun.Launcher, "raToken"));
            Assert.False(File.Exists(Account));
            Assert.Null(LogIn(run, "piloto", "volta-rapida"));
            run.WaitUi(() => Status(run, 1) == "2 de 5");
            server.Stop();
            try
            {
                run.Call("FetchAchievements", 1);
                run.WaitUi(() => Status(run, 1) == "Falha na consulta · tente atualizar");
                Assert.Equal("piloto", R.GetStatic(LauncherRun.Launcher, "raUser"));
                Assert.Equal("Falha na conexão. Verifique a internet e tente de novo.", LogIn(run, "piloto", "volta-rapida"));
                // Empty fields are refused before any request: with the server down a request would fail as above.
                Assert.Equal("Preencha o usuário e a senha.", LogIn(run, "", "volta-rapida"));
                Assert.Equal("Preencha o usuário e a senha.", LogIn(run, "  ", "x"));
                Assert.Equal("Preencha o usuário e a senha.", LogIn(run, "piloto", ""));
                Assert.True(File.Exists(Account));
            }
            finally { server.Start(); }
        }
    }

    // Fills the login (opened when closed) and presses "Entrar" as the overlay does; gives the report
    // it ends on, or null when the login closed on a sign-in.
    private static string LogIn(LauncherRun run, string user, string password)
    {
        object tv = run["tv"];
        run.Ui(() =>
        {
            if (R.Get(tv, "loginEditor") == null) R.Call(tv, "OpenLogin", (int)R.Get(tv, "game"));
            ((TextBox)R.Get(tv, "loginUser")).Text = user;
            ((TextBox)R.Get(tv, "loginPassword")).Text = password;
            R.Call(tv, "LoginSelect", 3);
            R.Call(tv, "OnLoginButton");
        });
        run.WaitUi(() => R.Get(tv, "loginEditor") == null || !(bool)R.Get(tv, "loginBusy"));
        return run.Ui(() => R.Get(tv, "loginEditor") == null ? null : (string)R.Get(tv, "loginMessage"));
    }

    private static string Status(LauncherRun run, int game)
    {
        string status;
        return ((Dictionary<int, string>)R.Get(run.Form, "raStatus")).TryGetValue(game, out status) ? status : null;
    }

    // The settings rows on show, as "title|value".
    private static List<string> Rows(LauncherRun run)
    {
        return run.Ui(() => ((IEnumerable)R.Get(R.Get(run.Form, "tv"), "rows")).Cast<object>().Select(row => R.Get(row, "Title") + "|" + ((Func<string>)R.Get(row, "Value"))()).ToList());
    }
}
