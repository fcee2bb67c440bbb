namespace TenkaPass.Core.Accounts;

/// <summary>The signed-in account of this app, if any. With no session the plan is free with the free limits.</summary>
public sealed class AccountSession
{
    private volatile AuthResponse? _current;

    public bool IsAuthenticated => TryGetToken(out _);
    public string? Email => _current?.Email;
    public string Plan => _current?.Plan ?? "free";
    public bool EmailVerified => _current?.EmailVerified ?? false;
    public PlanLimits Limits => _current?.Limits ?? PlanLimits.Free;
    public string? SubscriptionStatus => _current?.SubscriptionStatus;
    public string? SubscriptionInterval => _current?.SubscriptionInterval;
    public DateTimeOffset? SubscriptionEndsAt => _current?.SubscriptionEndsAt;

    public void Set(AuthResponse response) => _current = response;

    public void Clear() => _current = null;

    /// <summary>False when there is no session or it has expired.</summary>
    public bool TryGetToken(out string token)
    {
        var current = _current;
        token = current?.Token ?? "";
        return current is not null && token.Length > 0 && current.ExpiresAt > DateTimeOffset.UtcNow;
    }
}
