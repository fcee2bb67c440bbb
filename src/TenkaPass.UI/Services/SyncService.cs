/*
 * Keeps the vault in step with a remote backend. Two triggers call SyncNowAsync: a periodic loop
 * started by Start, and a 2-second debounce fired by local changes or vault events. A one-slot
 * semaphore lets a single pass run, and overlapping requests return null instead of queueing. Each
 * pass reports progress through State and Detail and raises Changed. DisposeAsync stops both
 * triggers before it disposes the semaphore.
 */
using TenkaPass.Core.Services;
using TenkaPass.Core.Sync;

namespace TenkaPass.UI.Services;

/// <summary>
/// Coordinates sync with the vault's backend. State changes are pushed via
/// <see cref="Changed"/> so the UI can re-render without polling.
/// </summary>
public sealed class SyncService : IAsyncDisposable
{
    private readonly VaultService _vault;
    private readonly IRemoteFactory _factory;
    private readonly AccountService _account;
    /// <summary>
    /// The single permit is taken with a zero timeout, so a concurrent request skips its sync
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancels the periodic loop on disposal.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced on every NotifyLocalChange, so only the newest pending delayed sync survives.
    /// </summary>
    private CancellationTokenSource? _debounce;
    private Task? _loop;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// MinValue lets the first eligible tick sync at once. Any successful pass, manual ones
    /// included, resets it and postpones the next automatic sync.
    /// </summary>
    private DateTimeOffset _lastAutoCheck = DateTimeOffset.MinValue;

    public event Action? Changed;

    public SyncState State { get; private set; } = SyncState.Idle;
    public string? Detail { get; private set; }
    public DateTimeOffset? LastSyncedAt => _vault.Settings.LastSyncAt;
    /// <summary>True when a sync backend has been linked in Settings.</summary>
    public bool IsConfigured => _vault.Settings.SyncProvider == "account";
    /// <summary>
    /// Shows the stored account email when there is one. Any provider value other than "account"
    /// reads as not linked.
    /// </summary>
    public string ProviderLabel => _vault.Settings.SyncProvider == "account"
        ? (string.IsNullOrWhiteSpace(_vault.Settings.AccountEmail)
            ? "TenkaPass account"
            : $"TenkaPass · {_vault.Settings.AccountEmail}")
        : "Not linked";

    public SyncService(VaultService vault, IRemoteFactory factory, AccountService account)
    {
        _vault = vault;
        _factory = factory;
        _account = account;
        // Removed again in DisposeAsync.
        _vault.StateChanged += OnVaultChanged;
    }

    public void Start()
    {
        // Repeat calls are ignored, so at most one loop runs.
        if (_started) return;
        _started = true;
        _loop = RunLoopAsync(_lifetime.Token);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (!_vault.IsUnlocked || !_vault.Settings.AutoSync || !IsConfigured) continue;
                // The interval is clamped to 15–600 seconds and checked only on 15-second ticks. A
                // setting of 40 therefore syncs on about every third tick, roughly every 45
                // seconds.
                var interval = TimeSpan.FromSeconds(Math.Clamp(
                    _vault.Settings.SyncIntervalSeconds, 15, 600));
                if (DateTimeOffset.UtcNow - _lastAutoCheck < interval) continue;
                _lastAutoCheck = DateTimeOffset.UtcNow;
                await SyncNowAsync(auto: true, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnVaultChanged()
    {
        // Picks up an unsynced flag set outside this service, but
        // never syncs merely because the UI re-rendered.
        if (_vault.IsUnlocked && _vault.HasUnsyncedChanges && IsConfigured)
            NotifyLocalChange();
    }

    public void NotifyLocalChange()
    {
        if (!IsConfigured || !_vault.Settings.AutoSync) return;
        // Cancelling the previous token restarts the wait, so a burst of edits yields one sync two
        // seconds after the last edit.
        _debounce?.Cancel();
        _debounce?.Dispose();
        _debounce = new CancellationTokenSource();
        var token = _debounce.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                // The debounce token also flows into the pass. A newer local change can cancel a
                // pass already under way, which leaves State at Idle.
                await SyncNowAsync(auto: true, token);
            }
            catch (OperationCanceledException) { }
        }, CancellationToken.None);
    }

    /// <summary>Runs one sync pass. Returns null if already in progress.</summary>
    public async Task<SyncOutcome?> SyncNowAsync(bool auto = false, CancellationToken ct = default)
    {
        // A locked vault returns null without touching State.
        if (!_vault.IsUnlocked) return null;
        if (!IsConfigured)
        {
            SetState(SyncState.NotConfigured, "Choose a sync target in Settings.");
            return null;
        }
        // Returns null at once if another pass holds the gate.
        if (!await _gate.WaitAsync(0, ct)) return null;
        try
        {
            SetState(SyncState.Syncing, null);
            // Signs in only when no session exists. An authentication message ends the pass with
            // Error.
            if (_vault.Settings.SyncProvider == "account" && !_account.IsSignedIn)
            {
                var authError = await _account.AuthenticateAsync(ct);
                if (authError is not null)
                {
                    SetState(SyncState.Error, authError);
                    return null;
                }
            }
            // A null remote is reported as NotConfigured rather than Error.
            var remote = await _factory.CreateAsync(_vault.Settings, ct);
            if (remote is null)
            {
                SetState(SyncState.NotConfigured, "Sync target is not ready. Check Settings.");
                return null;
            }
            var outcome = await new SyncEngine(_vault).SyncAsync(remote, ct);
            _lastAutoCheck = DateTimeOffset.UtcNow;
            // Any action besides the three listed reads as up to date.
            Detail = outcome.Action switch
            {
                SyncAction.Uploaded => "Uploaded changes",
                SyncAction.Downloaded => "Downloaded changes",
                SyncAction.Merged => "Merged changes from another device",
                _ => "Up to date",
            };
            SetState(SyncState.Success, Detail);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from disposal or a newer debounce is not treated as an error. State
            // returns to Idle and nothing is recorded.
            SetState(SyncState.Idle, null);
            return null;
        }
        catch (Exception ex)
        {
            Detail = ex.Message;
            SetState(SyncState.Error, ex.Message);
            // A failure while recording is swallowed, so the original error stays the reported
            // state.
            try { await _vault.RecordSyncErrorAsync(ex.Message, ct); } catch { }
            return null;
        }
        finally
        {
            // Runs on every path after the gate was acquired, including the early returns inside
            // the try.
            _gate.Release();
        }
    }

    /// <summary>
    /// Both properties are updated before Changed fires, so handlers always read a consistent pair.
    /// </summary>
    private void SetState(SyncState state, string? detail)
    {
        State = state;
        Detail = detail;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unsubscribes first so vault events during shutdown cannot start a new debounce, then cancels
    /// and awaits the loop before disposing the semaphore it uses. AppState and the container both
    /// dispose this service, so a second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _vault.StateChanged -= OnVaultChanged;
        _lifetime.Cancel();
        _debounce?.Cancel();
        _debounce?.Dispose();
        if (_loop is not null)
        {
            // The loop's exceptions are ignored. Only its completion matters before the gate it
            // uses is disposed.
            try { await _loop; } catch { }
        }
        _lifetime.Dispose();
        _gate.Dispose();
    }
}
