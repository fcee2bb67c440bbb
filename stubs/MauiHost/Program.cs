// Stand-in for the MAUI app on this machine: MauiProgram's registrations (HostServices) and the
// real Home component, served to a browser. --data names the folder the vault lives in, --server
// the account server, written into the settings at start.
using TenkaPass.Core.Services;
using TenkaPass.Stubs.MauiHost;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5090");
// The UI's stylesheet and script and Blazor's own script are served from the build output.
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddTenkaPass(builder.Configuration["data"] ?? ".tenkapass-data");
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
var app = builder.Build();

if (builder.Configuration["server"] is { Length: > 0 } server)
{
    var vault = app.Services.GetRequiredService<VaultService>();
    await vault.InitializeAsync();
    vault.Settings.AccountServerUrl = server;
    await vault.SaveSettingsAsync();
}

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.Run();
