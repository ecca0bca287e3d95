// Stand-in host: one small ASP.NET Core program that plays the two outside hosts GarneTo calls and
// that can't be had here - the product's cloud (CloudStandIn.cs) and the language model
// (LanguageModelStandIn.cs). It listens on loopback only; the port is a setting
// (--urls http://127.0.0.1:5300, or ASPNETCORE_URLS). It keeps everything in memory.
using System.Net;
using GarneTo.StandIns;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? builder.Configuration["ASPNETCORE_URLS"] ?? "http://127.0.0.1:5300");
builder.Services.AddSingleton<CloudState>();
var app = builder.Build();

// Loopback only: any other address in the configured URLs stops the start.
foreach (var url in (builder.Configuration["urls"] ?? builder.Configuration["ASPNETCORE_URLS"] ?? "http://127.0.0.1:5300").Split(';'))
{
    var host = new Uri(url.Replace("*", "invalid").Replace("+", "invalid")).Host;
    if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
        throw new InvalidOperationException($"The stand-ins listen on loopback only, not on {url}.");
}

CloudStandIn.Map(app);
LanguageModelStandIn.Map(app, app.Configuration["RulesFile"] ?? "rules.json");
app.Run();
