// Stand-in for the licence service, which can't be had here: a console program on 127.0.0.1 that
// answers every request (activate, refresh, deactivate, node) with ok: false and a refusal
// message. It always refuses; it never issues a token.
// Start: dotnet run --project stubs/LicenseServer -- [port]   (default 8787)
using System.Net;
using System.Text;

var port = args.Length > 0 ? int.Parse(args[0]) : 8787;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence service stand-in on http://127.0.0.1:{port}/ - refuses every request.");
var refusal = Encoding.UTF8.GetBytes("""{"ok":false,"token":null,"code":"refused","message":"授权服务拒绝了请求：这是本机的授权服务替身，不签发授权。"}""");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> refused");
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
