// Stands in for a hosting's deploy service (Service.svn): SvnDeployServer <port> <working copy> <repository url>
// serves SvnDeployService's commands on localhost, doing each with the svn command on that working copy.
using Elvavex.Helpers;
using Elvavex.ProjectsLib.Services;
using Newtonsoft.Json;
using SharpSvn;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// Handles requests in a loop. Info records an encrypted hash built from the response time, login
// trades a recorded hash for a new token, and every other command needs that token in x-auth-token
// before svn runs on the folder. Failures fill Error, svn info adds url and revision when it
// succeeds, and the result goes back as JSON.
var root = Path.GetFullPath(args[1]);
var version = SvnClient.Run("--version", "--quiet").Trim();
var loginHashes = new HashSet<string>();
var tokens = new HashSet<string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{args[0]}/Service.svn/");
listener.Start();
Console.WriteLine("Listening on " + listener.Prefixes.First());

while (true)
{
    var context = await listener.GetContextAsync();
    var query = context.Request.QueryString;
    var command = context.Request.Url!.Query.TrimStart('?').Split('&')[0];
    var path = Path.Combine(root, query["path"] ?? "");
    var result = new SvnResult<object?>() { Date = DateTime.UtcNow, RootPath = root, Version = version };

    try
    {
        if (command == "info")
            loginHashes.Add(SecurityHelper.Encrypt($"CLIENT_SvnDeployService_{result.Date.Ticks}", o => o.UseGlobalLibKeys()));
        else if (command == "login" && loginHashes.Contains(query["loginHash"] ?? ""))
            tokens.Add((string)(result.Data = Guid.NewGuid().ToString()));
        else if (!tokens.Contains(context.Request.Headers["x-auth-token"] ?? ""))
            throw new Exception("Not logged in.");
        else
            result.Data = command switch
            {
                "status" => XElement.Parse(SvnClient.Run("status", "--xml", root)).Descendants("entry").Select(statusItem).ToList(),
                "update" => update("update"),
                "switch" => update("switch", query["url"]!),
                "checkout" => SvnClient.Run("checkout", args[2], root),
                "commit" => SvnClient.Run("commit", "-m", "Commit from SvnDeployService", root),
                "cleanup" => SvnClient.Run("cleanup", root),
                "resolve" => SvnClient.Run("resolve", "-R", "--accept", query["using-mine"] == "true" ? "mine-full" : "theirs-full", root),
                "diff" => SvnClient.Run("diff", path),
                "revert" => SvnClient.Run("revert", path),
                "add" => SvnClient.Run("add", "--depth", bool.Parse(query["recursive"]!) ? "infinity" : "empty", path),
                _ => throw new Exception($"Unknown command {command}.")
            };
    }
    catch (Exception e)
    {
        result.Error = e.Message;
    }

    try
    {
        var entry = XElement.Parse(SvnClient.Run("info", "--xml", root)).Element("entry")!;
        result.SvnWorkingCopy = true;
        result.SvnUrl = entry.Element("url")!.Value;
        result.Revision = long.Parse(entry.Attribute("revision")!.Value);
    }
    catch (Exception)
    {
    }

    using (var writer = new StreamWriter(context.Response.OutputStream))
        writer.Write(JsonConvert.SerializeObject(result));
}

SvnStatusItem statusItem(XElement entry)
{
    var fullPath = entry.Attribute("path")!.Value;
    var item = entry.Element("wc-status")!.Attribute("item")!.Value;

    return new SvnStatusItem()
    {
        FullPath = fullPath,
        NodeKind = Directory.Exists(fullPath) ? SvnNodeKind.Directory : File.Exists(fullPath) ? SvnNodeKind.File : SvnNodeKind.None,
        LocalNodeStatus = Enum.Parse<SvnStatus>(item, true),
        Versioned = item != "unversioned" && item != "ignored",
        Modified = item == "modified",
        Conflicted = item == "conflicted"
    };
}

// Lines of svn's update or switch output: four columns of action letters, a space, then the path.
SvnUpdateData update(params string[] command)
{
    var output = SvnClient.Run([.. command, "--accept", "postpone", root]);
    var revision = long.Parse(Regex.Match(output, @"revision (\d+)").Groups[1].Value);
    var notify = output.Split('\n').Where(line => line.Length > 5 && Path.IsPathRooted(line[5..]))
        .Select(line => new SvnNotifyItem()
        {
            FullPath = line[5..],
            Action = line[..4].Contains('C') ? SvnNotifyAction.Conflicted : (SvnNotifyAction)"ADUCGER".IndexOf(line[..4].Trim()[0]),
            Revision = revision
        }).ToList();

    return new SvnUpdateData()
    {
        Notify = notify,
        Conflicts = notify.Where(it => it.Action == SvnNotifyAction.Conflicted).Select(it => (object)it.FullPath!).ToList()
    };
}
