// Stand-in for the vendor's licence and update server, which cannot be reached from here.
// It listens on a loopback port and answers the program's requests:
//   POST /license/register, POST /license/free  always refused, with the reason
//   GET  /update?version=..&userid=..&pro=..     the newest release of the releases file, by version
// Usage: dotnet run --project stubs/VendorServer -- <port> <releases.json>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: VendorServer <port> <releases.json>");
    return 2;
}
string releasesFile = args[1];

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Vendor server stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    string path = context.Request.Url!.AbsolutePath.TrimEnd('/');
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
    try
    {
        if (context.Request.HttpMethod == "POST" && path is "/license/register" or "/license/free")
        {
            using var reader = new StreamReader(context.Request.InputStream);
            JsonNode? request = JsonNode.Parse(reader.ReadToEnd());
            string? key = request?["key"]?.GetValue<string?>();
            string reason = key is null
                ? "This server registers no free licenses."
                : $"The license key '{key}' is not valid.";
            Reply(context, 403, new JsonObject { ["ok"] = false, ["message"] = reason }.ToJsonString());
        }
        else if (context.Request.HttpMethod == "GET" && path == "/update")
        {
            // The releases are read on each request, so the file can change while the server runs.
            JsonArray releases = JsonNode.Parse(File.ReadAllText(releasesFile))!.AsArray();
            JsonNode? newest = releases.MaxBy(release => Version.Parse(release!["Version"]!.GetValue<string>()));
            if (newest is null)
                Reply(context, 404, "{}");
            else
                Reply(context, 200, newest.ToJsonString());
        }
        else
        {
            Reply(context, 404, "{}");
        }
    }
    catch (Exception ex) when (ex is IOException or JsonException or FormatException)
    {
        Reply(context, 500, new JsonObject { ["ok"] = false, ["message"] = ex.Message }.ToJsonString());
    }
}

static void Reply(HttpListenerContext context, int status, string json)
{
    byte[] body = Encoding.UTF8.GetBytes(json);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
