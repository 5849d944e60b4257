// Stand-in for the game's login server, to try the launcher on this machine: not the real server.
// It answers POST /login for the accounts in accounts.json, on 127.0.0.1 at the port given as its
// first argument (8171 by default).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8171;
JsonArray accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")))!.AsArray();

using HttpListener listener = new();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Login stand-in on http://127.0.0.1:{port}/login");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    JsonObject reply;
    if (context.Request.HttpMethod != "POST" || context.Request.Url!.AbsolutePath != "/login")
    {
        context.Response.StatusCode = 404;
        reply = new JsonObject { ["errorCode"] = 1, ["errorMessage"] = "Not found." };
    }
    else
    {
        using StreamReader reader = new(context.Request.InputStream, Encoding.UTF8);
        JsonNode? request = JsonNode.Parse(reader.ReadToEnd());
        string? name = (string?)request?["accountname"];
        string? password = (string?)request?["password"];
        JsonNode? account = accounts.FirstOrDefault(entry => string.Equals((string?)entry!["accountname"], name, StringComparison.OrdinalIgnoreCase));
        reply = account is null || (string?)account["password"] != password
            ? new JsonObject { ["errorCode"] = 3, ["errorMessage"] = "Account name or password is not correct." }
            : new JsonObject
            {
                ["session"] = new JsonObject { ["sessionkey"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) },
                ["playdata"] = new JsonObject { ["worlds"] = account["worlds"]!.DeepClone(), ["characters"] = account["characters"]!.DeepClone() }
            };
    }
    byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
