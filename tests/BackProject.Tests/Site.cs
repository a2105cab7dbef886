/*
 * Site copies src and starts it, then waits until the login page answers. Once it does, Site saves
 * the database so Reset can restore it between tests. Sql reads that database through the sqlite3
 * tool, Mails reads the mail folder's files, and Browser and Page drive the site and pick fields
 * out of its HTML with regular expressions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The site started by start.sh on a copy of src/ with its own ports, database and mail folder;
/// each test puts the sample database back and empties the mail folder.
/// </summary>
public sealed class Site : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("backproject-").FullName;
    private readonly Process process;
    public readonly int Port = FreePort();

    public Site()
    {
        // Walks up from the test output folder to the first folder that holds start.sh.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "start.sh"))) repo = Path.GetDirectoryName(repo);
        foreach (string file in Directory.GetFiles(Path.Combine(repo, "src"), "*", SearchOption.AllDirectories))
        {
            // Database and log files are skipped, so the copy ends up with its own database and
            // error log.
            if (file.EndsWith(".db") || file.EndsWith(".log")) continue;
            string copy = Path.Combine(root, "src", Path.GetRelativePath(Path.Combine(repo, "src"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        int smtp = FreePort();
        string config = Path.Combine(root, "src", "web.config");
        // Points the copy's mail settings at this fixture's SMTP port. If web.config lacks that
        // exact text, the replace changes nothing.
        File.WriteAllText(config, File.ReadAllText(config).Replace("port=\"2525\"", $"port=\"{smtp}\""));
        var start = new ProcessStartInfo("bash", [Path.Combine(repo, "start.sh"), Path.Combine(root, "src")]);
        start.Environment["PORT"] = Port.ToString();
        start.Environment["SMTP_PORT"] = smtp.ToString();
        process = Process.Start(start);
        using var client = new HttpClient();
        // Polls every half second for up to three minutes. A refused connection surfaces from
        // .Result as an AggregateException and only means the site is not up yet.
        for (var until = DateTime.Now.AddMinutes(3); ; Thread.Sleep(500))
        {
            try
            {
                if (client.GetAsync($"http://127.0.0.1:{Port}/Account/Login.aspx").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) { }
            if (process.HasExited || DateTime.Now > until)
            {
                Dispose();
                throw new TimeoutException("start.sh did not bring the site up");
            }
        }
        // Saved only once the site is up, so the sample is the database exactly as the tests first
        // find it.
        File.Copy(Db, Db + ".sample");
    }

    private string Db => Path.Combine(root, "src", "App_Data", "WA.db");

    public void Reset()
    {
        // The database is overwritten while the site runs. This works because DbHelper opens a
        // fresh connection for every call.
        File.Copy(Db + ".sample", Db, true);
        foreach (string mail in Directory.GetFiles(Path.Combine(root, "mail", "new"))) File.Delete(mail);
    }

    /// <summary>Rows of the query, a line each, columns joined by '|'.</summary>
    public string Sql(string query)
    {
        var sqlite = Process.Start(new ProcessStartInfo("sqlite3", [Db, query]) { RedirectStandardOutput = true });
        // The sqlite3 tool's default output already gives that line and '|' layout. Trim removes
        // the final line break, and a query with no rows gives an empty string.
        string rows = sqlite.StandardOutput.ReadToEnd().Trim();
        sqlite.WaitForExit();
        return rows;
    }

    public string Snapshot() => Sql("SELECT * FROM ProjectBack; SELECT * FROM UserTransaction; SELECT * FROM \"User\";"
        + " SELECT * FROM Message; SELECT * FROM Active; SELECT * FROM ProjectNoticeSubscribe;");

    /// <summary>Each stored mail as its To header and its decoded body.</summary>
    public List<string> Mails() => Directory.GetFiles(Path.Combine(root, "mail", "new")).Select(file =>
    {
        // The headers end at the first blank line. The body is decoded as base64 UTF-8, and the
        // whole To line is kept, prefix included.
        string[] parts = File.ReadAllText(file).Split("\n\n", 2);
        string to = Regex.Match(parts[0], @"^To: (.*)$", RegexOptions.Multiline).Value;
        return to + "\n" + Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
    }).ToList();

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(root, true);
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system pick an unused port, which is released at once so the
        // site can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>A member's browser: keeps the session cookie, follows no redirect, posts the page's form back.</summary>
public sealed class Browser(int port)
{
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
    {
        BaseAddress = new Uri($"http://127.0.0.1:{port}"),
        Timeout = TimeSpan.FromMinutes(3)
    };

    public Task<Page> SignIn(int userId) => Get("/Account/Login.aspx?UserID=" + userId);

    public async Task<Page> Get(string path) => await Page.Read(await client.GetAsync(path));

    /// <summary>Posts the page's hidden and text fields back, with the given ones changed.</summary>
    public async Task<Page> PostBack(string path, Page page, params (string Name, string Value)[] changed)
    {
        // Only inputs whose tag begins with a hidden or text type are collected, so radios are
        // never posted and the reward travels in its hidden field. A repeated name makes
        // ToDictionary throw.
        var fields = Regex.Matches(page.Html, @"<input type=""(?:hidden|text)""[^>]*>").ToDictionary(
            m => Attribute(m.Value, "name"), m => WebUtility.HtmlDecode(Attribute(m.Value, "value")));
        foreach (var (name, value) in changed) fields[name] = value;
        return await Page.Read(await client.PostAsync(path, new FormUrlEncodedContent(fields)));
    }

    private static string Attribute(string tag, string name) => Regex.Match(tag, $@"\b{name}=""([^""]*)""").Groups[1].Value;
}

public sealed record Page(HttpStatusCode Status, string Location, string Html)
{
    public static async Task<Page> Read(HttpResponseMessage response) =>
        new(response.StatusCode, response.Headers.Location?.OriginalString, await response.Content.ReadAsStringAsync());

    /// <summary>The value of the input, or the text of the element, with this id.</summary>
    public string Text(string id)
    {
        // Matches the first element whose id is exactly this one. An input returns its value
        // attribute, and any other element returns its text up to the next tag. So <span
        // id="x">7</span> gives 7, and a missing id gives an empty string.
        Match tag = Regex.Match(Html, $@"<(\w+)[^>]*\bid=""{id}""[^>]*>([^<]*)");
        string text = tag.Groups[1].Value == "input"
            ? Regex.Match(tag.Value, @"value=""([^""]*)""").Groups[1].Value : tag.Groups[2].Value;
        return WebUtility.HtmlDecode(text).Trim();
    }
}
