using System.Net.Http.Json;
using System.Reflection;
using LayoutKeeper.Core;
using LayoutKeeper.Core.Licensing;
using LayoutKeeper.Core.Sync;

namespace LayoutKeeper.App;

internal sealed class SyncRunner
{
    // ONE HttpClient shared by every sync instead of one per try. Thread-safe; never disposed.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private LayoutService _service;
    private ILicensing _licensing;

    // Syncs NEVER run at the same time: a call landing while another sync is running
    // returns instead of racing it.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SyncRunner(LayoutService service, ILicensing licensing)
    {
        _service = service;
        _licensing = licensing;
    }

    public DateTimeOffset? LastSync { get; private set; }
    public string? LastProblem { get; private set; }

    /// <summary>Something worth repainting changed.</summary>
    public event Action? Changed;

    public bool Licensed => _licensing.Status.Kind == LicenseKind.Licensed;
    public SyncMode Mode => _service.Settings.Load().EffectiveSyncMode(Licensed);
    public static string PcName => Environment.MachineName;

    /// <summary>
    /// The text after '+' (build metadata) is cut off, and a missing attribute gives an empty
    /// string.
    /// </summary>
    private static string AppVersion =>
        typeof(SyncRunner).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>
    /// The store for the current mode, or the reason there is none.
    /// </summary>
    public ISyncStore? CreateStore(out string? why)
    {
        var settings = _service.Settings.Load();
        why = null;

        switch (settings.EffectiveSyncMode(Licensed))
        {
            case SyncMode.Off:
            // An unknown mode is treated like Off, so the switch always returns and never falls
            // through without a store or a reason.
            default:
                why = L.T("Sync is off. Turn it on in Settings to see your other PCs here.");
                return null;

            // Cloud mode needs both a license and a sync identity; when either is missing the
            // next case explains why instead of building a store.
            case SyncMode.Cloud when Licensed && LicensingFactory.SyncIdentity() is var (accountId, key):
                return new CloudSyncStore(Http, Endpoint, accountId, key);

            case SyncMode.Cloud:
                why = L.T("LayoutKeeper sync comes with a license: your layouts travel to your other PCs, encrypted. Or sync through a folder of your own.");
                return null;

            // A blank or whitespace folder counts as unset; past this case the folder is
            // non-blank, which the null-forgiving operator below depends on.
            case SyncMode.Folder when string.IsNullOrWhiteSpace(settings.SyncFolder):
                why = L.T("Choose a folder to sync with in Settings.");
                return null;

            case SyncMode.Folder:
                return new FolderSyncStore(settings.SyncFolder!);
        }
    }

    private static Uri Endpoint => CloudSyncStore.DefaultEndpoint;

    /// <summary>
    /// Publishes this PC's layouts to the sync store. Known problems are recorded in
    /// <see cref="LastProblem"/>.
    /// </summary>
    public async Task SyncNowAsync(string trigger, CancellationToken cancellationToken = default)
    {
        // Only one sync at a time.
        if (!await _gate.WaitAsync(0, cancellationToken)) return;

        // Mode is read before the try so the catch blocks can still log it when creating the store
        // throws.
        var mode = Mode;
        try
        {
            var store = CreateStore(out var why);
            // With no store, LastSync is left as it was, so it keeps showing the last sync that
            // actually ran.
            if (store is null)
            {
                // Turning sync off is the user's choice, not a problem to report.
                LastProblem = mode == SyncMode.Off ? null : why;
                return;
            }

            // Reading the layouts runs off the UI thread.
            var layouts = await Task.Run(_service.LayoutsToSync, cancellationToken);
            var published = await LayoutSync.PublishAsync(store, _service.SyncPcId, PcName, layouts, AppVersion, cancellationToken);

            LastSync = DateTimeOffset.Now;
            LastProblem = null;

            // Only syncs that wrote a manifest or removed files are logged, so an unchanged sync
            // stays out of the log.
            if (published.ManifestWritten || published.Removed > 0)
            {
                AppLog.Info($"Sync ({mode}, {trigger}): {layouts.Count} layouts, {published.Sent} sent, {published.Removed} files removed");
            }
        }
        catch (SyncException e)
        {
            LastProblem = e.Message;
            AppLog.Info($"Sync ({mode}, {trigger}): not done ({e.Problem})");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or HttpRequestException)
        {
            LastProblem = L.T("Your layouts couldn't be synced. LayoutKeeper will try again later.");
            AppLog.Error($"Sync ({mode}, {trigger}) failed", e);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The gate is released on every path that got past the wait, including early returns,
            // so a failed or skipped sync cannot block later ones.
            _gate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Fetches the other PCs with their manifests.
    /// </summary>
    public async Task<IReadOnlyList<SyncPc>> OthersAsync(ISyncStore store, CancellationToken cancellationToken = default)
        => await LayoutSync.OthersAsync(store, _service.SyncPcId, PcName, cancellationToken);

    /// <summary>
    /// Brings in another PC's layout as a copy.
    /// </summary>
    public async Task<Layout?> CopyAsync(ISyncStore store, SyncPc pc, SyncedLayout entry, CancellationToken cancellationToken = default)
    {
        // A null result means the layout couldn't be fetched; nothing is imported or logged then.
        var local = await LayoutSync.FetchAsync(store, pc.Key, entry, cancellationToken);
        if (local is null) return null;

        var copy = _service.ImportLayout(local.Layout, local.Picture);
        AppLog.Info($"Sync: copied a layout from another PC as \"{copy.Name}\"");
        return copy;
    }

    // ----- Settings actions --------------------------------------------------------

    /// <summary>Removes one PC's layouts from sync.</summary>
    public async Task RemovePcAsync(ISyncStore store, string pcKey, CancellationToken cancellationToken = default)
    {
        await store.DeletePcAsync(pcKey, cancellationToken);
        AppLog.Info("Sync: removed a PC entry");
    }

    /// <summary>
    /// Removes everything LayoutKeeper sync holds for this license.
    /// </summary>
    public async Task RemoveEverythingAsync(CancellationToken cancellationToken = default)
    {
        // Without a sync identity there is nothing to address in the cloud store, so this returns
        // quietly.
        if (LicensingFactory.SyncIdentity() is not var (accountId, key)) return;

        await new CloudSyncStore(Http, Endpoint, accountId, key).DeleteEverythingAsync(cancellationToken);
        AppLog.Info("Sync: removed everything from LayoutKeeper sync");
    }
}
