// Stand-in for the Windows Runtime's Windows.Services.Store (the Microsoft Store), which exists only on Windows.
// STORE_UPDATES lists the offered versions (a trailing ! marks a mandatory one); STORE_SILENT=1 allows silent downloads.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Foundation;
using UpdateOperation = Windows.Foundation.IAsyncOperationWithProgress<Windows.Services.Store.StorePackageUpdateResult, Windows.Services.Store.StorePackageUpdateStatus>;

namespace Windows.Services.Store;

public enum StorePackageUpdateState
{
    Downloading,
    Deploying,
    Completed
}

public struct StorePackageUpdateStatus
{
    public double PackageDownloadProgress;
    public StorePackageUpdateState PackageUpdateState;
}

public sealed class StorePackageUpdateResult
{
    public StorePackageUpdateState OverallState { get; init; }
}

public sealed class StorePackageUpdate
{
    public Package Package { get; init; }
    public bool Mandatory { get; init; }
}

public sealed class StoreContext : IInitializeWithWindow
{
    private nint window;

    public static StoreContext GetDefault() => new StoreContext();

    public bool CanSilentlyDownloadStorePackageUpdates => Environment.GetEnvironmentVariable("STORE_SILENT") == "1";

    void IInitializeWithWindow.Initialize(nint hwnd) => window = hwnd;

    public IAsyncOperation<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync() =>
        new AsyncOperation<IReadOnlyList<StorePackageUpdate>, double>(_ => ReadUpdates());

    public UpdateOperation TrySilentDownloadStorePackageUpdatesAsync(IReadOnlyList<StorePackageUpdate> updates) => Update(updates, false, false);
    public UpdateOperation RequestDownloadStorePackageUpdatesAsync(IReadOnlyList<StorePackageUpdate> updates) => Update(updates, false, true);
    public UpdateOperation TrySilentDownloadAndInstallStorePackageUpdatesAsync(IReadOnlyList<StorePackageUpdate> updates) => Update(updates, true, false);
    public UpdateOperation RequestDownloadAndInstallStorePackageUpdatesAsync(IReadOnlyList<StorePackageUpdate> updates) => Update(updates, true, true);

    private static IReadOnlyList<StorePackageUpdate> ReadUpdates()
    {
        var updates = new List<StorePackageUpdate>();
        foreach (string entry in (Environment.GetEnvironmentVariable("STORE_UPDATES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Offered packages carry only a Version here, so their Name and FamilyName stay null,
            // unlike the Store, which returns the full package identity.
            var id = new PackageId { Version = PackageVersion.Parse(entry.TrimEnd('!')) };
            updates.Add(new StorePackageUpdate { Package = new Package { Id = id }, Mandatory = entry.EndsWith('!') });
        }
        return updates;
    }

    // The Store's dialog needs an owner window in a desktop app; given one, it accepts.
    private AsyncOperation<StorePackageUpdateResult, StorePackageUpdateStatus> Update(IReadOnlyList<StorePackageUpdate> updates, bool install, bool dialog) =>
        new(progress =>
        {
            if (dialog && window == 0) throw new COMException("Invalid window handle.", unchecked((int)0x80070578));
            for (int i = 1; i <= updates.Count; i++)
                progress(new StorePackageUpdateStatus { PackageDownloadProgress = (double)i / updates.Count, PackageUpdateState = StorePackageUpdateState.Downloading });
            if (install) progress(new StorePackageUpdateStatus { PackageDownloadProgress = 1, PackageUpdateState = StorePackageUpdateState.Deploying });
            // Nothing is fetched or deployed and the overall state is always Completed, while the
            // Store's enum also has Pending, Canceled and several error states.
            return new StorePackageUpdateResult { OverallState = StorePackageUpdateState.Completed };
        });
}
