// Stand-in for the FindWise API (licence, ping and update feed), for running the app and trying it
// on one machine. It is not the real service: activation and logout always refuse.
//
//   dotnet run --project stubs/FindWiseApiStub -- <port> <latest-version>
//
// Listens on 127.0.0.1:<port>; point the app at it with FINDWISE_API_URL=http://127.0.0.1:<port>.
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: FindWiseApiStub <port> <latest-version>");
    return 2;
}
var version = args[1];
var prefix = $"http://127.0.0.1:{port}/";

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"FindWise API stand-in listening on {prefix} (latest version {version})");

while (true)
{
    var ctx = await listener.GetContextAsync();
    var route = $"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath}";
    object? answer = route switch
    {
        "POST /prod/activate" or "POST /prod/logout" => new { status = "DENY" },
        "GET /prod/ping" => new { status = "OK" },
        "GET /prod/version" => new { version, downloadUrl = $"{prefix}download/FindWise-{version}.exe" },
        _ => null,
    };
    Console.WriteLine($"{route} -> {(answer is null ? "404" : "200")}");
    ctx.Response.StatusCode = answer is null ? 404 : 200;
    var bytes = Encoding.UTF8.GetBytes(answer is null ? "" : JsonSerializer.Serialize(answer));
    ctx.Response.ContentType = "application/json";
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}
