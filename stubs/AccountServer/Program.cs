// Stand-in for the TenkaPass account server on this machine: the routes the app's AccountApiClient
// calls, over the in-memory AccountStore. Verification mail is printed to the console, and billing
// always answers that payment is not available: no call makes an account Plus.
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Serialization;
using TenkaPass.Stubs.AccountServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton<AccountStore>();
var app = builder.Build();

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string Root(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";
static IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html");

void SendVerification(HttpRequest request, Account account)
{
    account.VerificationCode = AccountStore.NewCode();
    Console.WriteLine($"[mail to {account.Email}] Verify your TenkaPass email: {Root(request)}/api/accounts/verify?code={account.VerificationCode}");
}

IResult? CheckEnvelope(string? envelope)
{
    if (TenkaPassJson.DeserializeEnvelope(envelope) is null) return Error(400, "That is not a TenkaPass vault.");
    if (System.Text.Encoding.UTF8.GetByteCount(envelope!) > PlanLimits.Free.MaxEnvelopeBytes)
        return Error(413, $"The vault is larger than the free plan's {PlanLimits.Free.MaxEnvelopeBytes / 1024} KB.");
    return null;
}

void Store(Account account, string envelope)
{
    account.Envelope = envelope;
    account.Revision = TenkaPassJson.DeserializeEnvelope(envelope)!.Revision;
    account.ETag = AccountStore.NewCode();
}

var store = app.Services.GetRequiredService<AccountStore>();
var wrongLogin = Error(401, "The email or master password is not correct.");
var noSession = Error(401, "Your session has expired. Sign in again.");

app.MapGet("/api/accounts/kdf", (string email) =>
{
    lock (store.Sync)
    {
        var account = store.Find(email);
        return account is null ? Error(404, "No TenkaPass account uses this email.") : Results.Json(new KdfLookup { Kdf = account.Kdf });
    }
});

app.MapPost("/api/accounts/register", (RegisterRequest body, HttpRequest request) =>
{
    lock (store.Sync)
    {
        var email = body.Email.Trim().ToLowerInvariant();
        if (!email.Contains('@') || body.AuthVerifier.Length == 0) return Error(400, "Enter a valid email address.");
        if (store.Find(email) is not null) return Error(409, "An account with this email already exists.");
        if (CheckEnvelope(body.Envelope) is { } refused) return refused;
        var account = new Account { Email = email, Kdf = body.Kdf, VerifierHash = AccountStore.Hash(body.AuthVerifier) };
        Store(account, body.Envelope);
        store.Add(account);
        SendVerification(request, account);
        return Results.Json(store.IssueSession(account));
    }
});

app.MapPost("/api/accounts/login", (LoginBody body) =>
{
    lock (store.Sync)
    {
        var account = store.Find(body.Email ?? "");
        if (account is null) return wrongLogin;
        var now = DateTimeOffset.UtcNow;
        if (account.LockedUntil > now)
            return Error(423, $"Too many wrong master passwords. Sign-in is locked until {account.LockedUntil:HH:mm} UTC.");
        if (!AccountStore.Matches(account, body.AuthVerifier))
        {
            if (++account.FailedLogins < AccountStore.MaxFailedLogins) return wrongLogin;
            account.FailedLogins = 0;
            account.LockedUntil = now + AccountStore.LockTime;
            return Error(423, $"Too many wrong master passwords. Sign-in is locked for {AccountStore.LockTime.TotalMinutes} minutes.");
        }
        account.FailedLogins = 0;
        return Results.Json(store.IssueSession(account));
    }
});

app.MapPost("/api/accounts/logout", (HttpRequest request) =>
{
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is null) return noSession;
        store.EndSession(request.Headers.Authorization!);
        return Results.NoContent();
    }
});

app.MapPost("/api/accounts/verification", (HttpRequest request) =>
{
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is not { } account) return noSession;
        SendVerification(request, account);
        return Results.NoContent();
    }
});

app.MapGet("/api/accounts/verify", (string code) =>
{
    lock (store.Sync)
    {
        if (code.Length == 0 || store.FindByCode(code) is not { } account) return Page("Link expired", "<p>This verification link is not valid any more.</p>");
        account.EmailVerified = true;
        account.VerificationCode = "";
        return Page("Email verified", $"<p>{System.Net.WebUtility.HtmlEncode(account.Email)} is verified. You can close this page.</p>");
    }
});

app.MapPost("/api/accounts/password", (ChangePasswordRequest body, HttpRequest request) =>
{
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is not { } account) return noSession;
        if (!AccountStore.Matches(account, body.CurrentAuthVerifier)) return Error(403, "The current master password is not accepted by the server.");
        if (CheckEnvelope(body.Envelope) is { } refused) return refused;
        account.Kdf = body.Kdf;
        account.VerifierHash = AccountStore.Hash(body.AuthVerifier);
        Store(account, body.Envelope);
        return Results.Json(new VaultInfo { ETag = account.ETag, Revision = account.Revision });
    }
});

app.MapPost("/api/accounts/delete", (DeleteBody body, HttpRequest request) =>
{
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is not { } account) return noSession;
        if (!AccountStore.Matches(account, body.AuthVerifier)) return Error(403, "The master password is not accepted by the server.");
        store.Remove(account);
        return Results.NoContent();
    }
});

app.MapGet("/api/vault", (HttpRequest request) =>
{
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is not { } account) return noSession;
        return Results.Json(new VaultDownload { Content = account.Envelope ?? "", ETag = account.ETag });
    }
});

app.MapPut("/api/vault", async (HttpRequest request) =>
{
    var envelope = await new StreamReader(request.Body).ReadToEndAsync();
    lock (store.Sync)
    {
        if (store.FromToken(request.Headers.Authorization) is not { } account) return noSession;
        string? ifMatch = request.Headers.IfMatch;
        if (account.ETag is not null && ifMatch != account.ETag)
            return Error(412, "The vault changed on the server since this device last synced. Sync again to merge.");
        if (CheckEnvelope(envelope) is { } refused) return refused;
        Store(account, envelope);
        return Results.Json(new VaultInfo { ETag = account.ETag, Revision = account.Revision });
    }
});

app.MapPost("/api/billing/checkout", (HttpRequest request) => Billing(request));
app.MapPost("/api/billing/portal", (HttpRequest request) => Billing(request));

IResult Billing(HttpRequest request)
{
    lock (store.Sync)
    {
        return store.FromToken(request.Headers.Authorization) is null
            ? noSession
            : Results.Json(new BillingRedirect { Url = Root(request) + "/billing/unavailable" });
    }
}

app.MapGet("/billing/unavailable", () => Page("Payment is not available",
    "<p>This is the stand-in for the TenkaPass account server. It takes no payments, and the account stays on the free plan.</p>"));

app.MapGet("/pricing", () => Page("TenkaPass plans",
    "<p><strong>Free</strong>: up to 100 passwords and a 500 KB encrypted vault, folders and sync included.</p>"
    + "<p><strong>Plus</strong>: no limits. Upgrading is not available on this stand-in server.</p>"));

app.Run();

internal sealed record LoginBody(string? Email, string? AuthVerifier);

internal sealed record DeleteBody(string? AuthVerifier);
