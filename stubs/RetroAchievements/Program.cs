// Stands in for RetroAchievements' server: POST /dorequest.php (r = login2, achievementsets, unlocks) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

static class Program {
    static Dictionary<string, object> users, games;
    // Tokens issued by login2 (user → token), kept in "<data>.tokens" so a restart keeps the sessions.
    static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
    static string tokenFile;

    // Port: the first argument, else GTRECOMP_RA_SERVER's port, else 8087.
    // Data: the second argument, else data.json beside the exe.
    static void Main(string[] args) {
        string server = Environment.GetEnvironmentVariable("GTRECOMP_RA_SERVER");
        string port = args.Length > 0 ? args[0] : server != null ? new Uri(server).Port.ToString() : "8087";
        JavaScriptSerializer json = new JavaScriptSerializer();
        string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
        Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        tokenFile = Path.ChangeExtension(file, ".tokens");
        if (File.Exists(tokenFile)) { foreach (string line in File.ReadAllLines(tokenFile)) { string[] pair = line.Split('\t'); tokens[pair[0]] = pair[1]; } }
        users = (Dictionary<string, object>)data["Users"];
        games = (Dictionary<string, object>)data["Games"];
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("http://127.0.0.1:" + port + "/dorequest.php");
        while (true) {
            HttpListenerContext context = listener.GetContext();
            int status = 404;
            Dictionary<string, object> reply = Fail("Not found.");
            if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/dorequest.php") {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) { reply = Answer(HttpUtility.ParseQueryString(reader.ReadToEnd()), out status); }
            }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    static Dictionary<string, object> Answer(NameValueCollection form, out int status) {
        string user = form["u"] ?? "", request = form["r"], token;
        object account, game;
        status = 401;
        if (request == "login2") {
            if (!users.TryGetValue(user, out account) || !Equals(((Dictionary<string, object>)account)["Password"], form["p"])) { return Fail("Invalid User/Password combination. Please try again"); }
            // One token per user, kept across logins.
            if (!tokens.TryGetValue(user, out token)) {
                byte[] random = new byte[16];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) { generator.GetBytes(random); }
                tokens[user] = token = BitConverter.ToString(random).Replace("-", "");
                File.AppendAllText(tokenFile, user + "\t" + token + "\n");
            }
            status = 200;
            return new Dictionary<string, object> { { "Success", true }, { "User", user }, { "Token", token } };
        }
        if (!tokens.TryGetValue(user, out token) || token != form["t"]) { return Fail("Invalid user/token combination."); }
        status = 404;
        if (!games.TryGetValue(form["g"] ?? "", out game)) { return Fail("Unknown game."); }
        status = 200;
        if (request == "achievementsets") { return new Dictionary<string, object>((Dictionary<string, object>)game) { { "Success", true }, { "GameId", int.Parse(form["g"]) } }; }
        if (request == "unlocks") {
            object unlocked;
            ((Dictionary<string, object>)((Dictionary<string, object>)users[user])["Unlocks"]).TryGetValue(form["g"], out unlocked);
            return new Dictionary<string, object> { { "Success", true }, { "UserUnlocks", unlocked ?? new object[0] } };
        }
        status = 400;
        return Fail("Unknown request.");
    }

    static Dictionary<string, object> Fail(string error) {
        return new Dictionary<string, object> { { "Success", false }, { "Error", error } };
    }
}
