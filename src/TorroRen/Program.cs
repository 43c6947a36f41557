/*
 * Queries the Store for pending updates to the current app package and its optional packages, and
 * reports each outcome as one JSON object per line on standard output. Main runs the async Run
 * synchronously and turns any escaped exception into a failed result line with exit code 1. Run
 * reads the command and flags, optionally gives Store dialogs an owner window, then fetches
 * updates. It either reports availability (check) or starts a download or download-and-install
 * that emits progress events. The Wait overloads bridge WinRT async operations to Tasks, and Json
 * and Bool build the JSON text by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Services.Store;

internal static class Program
{
    private const string AppId = "Synonex";

    static int Main(string[] args)
    {
        // A UTF-8 encoding without a byte-order mark keeps the first JSON line free of a leading
        // BOM for whatever parses the output.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            // Exit codes are 0 for success, 1 for an exception, 2 for an unknown command and 3
            // when the update did not reach Completed.
            return Run(args).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Emit("{\"event\":\"result\",\"ok\":false,\"error\":" + Json(e.GetType().Name + ": " + e.Message) + ",\"hresult\":" + e.HResult.ToString(CultureInfo.InvariantCulture) + "}");
            return 1;
        }
    }

    private static async Task<int> Run(string[] args)
    {
        // With no arguments the command is check, and flags are read only from index 1, so the
        // command must come first.
        string cmd = args.Length > 0 ? args[0] : "check";
        nint hwnd = IntPtr.Zero;
        bool relaunch = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--hwnd" && i + 1 < args.Length)
            {
                // A non-numeric value is still consumed by i++, leaving hwnd zero so no owner
                // window is set.
                if (long.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long h)) hwnd = new IntPtr(h);
                i++;
            }
            else if (args[i] == "--relaunch")
            {
                relaunch = true;
            }
        }

        StoreContext ctx = StoreContext.GetDefault();
        if (hwnd != IntPtr.Zero) ((IInitializeWithWindow)(object)ctx).Initialize(hwnd); // Store UI dialoglarının ana pencere modalı

        IReadOnlyList<StorePackageUpdate> updates = await Wait(ctx.GetAppAndOptionalStorePackageUpdatesAsync());
        bool mandatory = false;
        // One mandatory entry is enough: two updates with only the second mandatory still report
        // true.
        foreach (StorePackageUpdate u in updates) if (u.Mandatory) mandatory = true;

        if (cmd == "check")
        {
            string ver = "";
            if (updates.Count > 0)
            {
                Windows.ApplicationModel.PackageVersion v = updates[0].Package.Id.Version;
                ver = v.Major + "." + v.Minor + "." + v.Build + (v.Revision != 0 ? "." + v.Revision : "");
            }
            Emit("{\"event\":\"result\",\"ok\":true,\"available\":" + Bool(updates.Count > 0) + ",\"mandatory\":" + Bool(mandatory) + ",\"version\":" + Json(ver) + ",\"count\":" + updates.Count.ToString(CultureInfo.InvariantCulture) + "}");
            return 0;
        }

        // This runs before the command switch, so with no updates an unknown command still returns
        // state None and exit 0.
        if (updates.Count == 0)
        {
            Emit("{\"event\":\"result\",\"ok\":true,\"state\":\"None\"}");
            return 0;
        }

        // The Try methods are used only when silent download is allowed; otherwise the Request
        // methods run, which may show Store UI.
        bool silent = ctx.CanSilentlyDownloadStorePackageUpdates;
        Windows.Foundation.IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> op;
        switch (cmd)
        {
            case "download":
                op = silent ? ctx.TrySilentDownloadStorePackageUpdatesAsync(updates) : ctx.RequestDownloadStorePackageUpdatesAsync(updates);
                break;
            case "install":
                // The watcher is started before the install call so it is already running while
                // the install proceeds.
                if (relaunch) StartRelauncher();
                op = silent ? ctx.TrySilentDownloadAndInstallStorePackageUpdatesAsync(updates) : ctx.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
                break;
            default:
                Emit("{\"event\":\"result\",\"ok\":false,\"error\":" + Json("bilinmeyen komut: " + cmd) + "}");
                return 2;
        }

        Emit("{\"event\":\"started\",\"silent\":" + Bool(silent) + "}");
        op.Progress = (info, p) => Emit("{\"event\":\"progress\",\"value\":" + p.PackageDownloadProgress.ToString("0.###", CultureInfo.InvariantCulture) + ",\"state\":" + Json(p.PackageUpdateState.ToString()) + "}");
        StorePackageUpdateResult result = await Wait(op);
        // Any overall state other than Completed counts as failure and gives exit code 3.
        bool ok = result.OverallState == StorePackageUpdateState.Completed;
        Emit("{\"event\":\"result\",\"ok\":" + Bool(ok) + ",\"state\":" + Json(result.OverallState.ToString()) + ",\"silent\":" + Bool(silent) + "}");
        return ok ? 0 : 3;
    }

    private static void StartRelauncher()
    {
        try
        {
            Windows.ApplicationModel.PackageId id = Windows.ApplicationModel.Package.Current.Id;
            Windows.ApplicationModel.PackageVersion curVer = id.Version;
            // All four parts are kept, unlike the check output, so the string can be compared to
            // the installed package version.
            string baseline = curVer.Major + "." + curVer.Minor + "." + curVer.Build + "." + curVer.Revision;
            // The script polls every 2 seconds for up to 180 rounds (about 6 minutes), and on a
            // version change waits 3 seconds. It then starts the app from its AppsFolder entry
            // only if no process of that name is running.
            string script =
                "$n='" + PsQuote(id.Name) + "';$o='" + baseline + "';$a='shell:AppsFolder\\" + PsQuote(id.FamilyName) + "!" + AppId + "';" +
                "for($i=0;$i -lt 180;$i++){Start-Sleep -Seconds 2;" +
                "$p=Get-AppxPackage -Name $n -ErrorAction SilentlyContinue|Select-Object -First 1;" +
                "if($p -and $p.Version.ToString() -ne $o){Start-Sleep -Seconds 3;" +
                "if(-not (Get-Process -Name Synonex -ErrorAction SilentlyContinue)){Start-Process $a};break}}";
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            Emit("{\"event\":\"relauncher\",\"ok\":true,\"from\":" + Json(baseline) + "}");
        }
        catch (Exception e)
        {
            Emit("{\"event\":\"relauncher\",\"ok\":false,\"error\":" + Json(e.Message) + "}");
        }
    }

    /// <summary>
    /// Doubling single quotes keeps values inside PowerShell single-quoted literals, and double
    /// quotes are dropped because the script sits inside a double-quoted -Command argument.
    /// </summary>
    private static string PsQuote(string s) => (s ?? "").Replace("'", "''").Replace("\"", "");

    private static Task<T> Wait<T>(Windows.Foundation.IAsyncOperation<T> op)
    {
        var tcs = new TaskCompletionSource<T>();
        // Completed yields the result, Error becomes an exception built from ErrorCode, and any
        // other status cancels the task.
        op.Completed = (info, status) =>
        {
            if (status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(info.GetResults());
            else if (status == Windows.Foundation.AsyncStatus.Error) tcs.TrySetException(info.ErrorCode);
            else tcs.TrySetCanceled();
        };
        return tcs.Task;
    }

    private static Task<T> Wait<T, P>(Windows.Foundation.IAsyncOperationWithProgress<T, P> op)
    {
        var tcs = new TaskCompletionSource<T>();
        op.Completed = (info, status) =>
        {
            if (status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(info.GetResults());
            else if (status == Windows.Foundation.AsyncStatus.Error) tcs.TrySetException(info.ErrorCode);
            else tcs.TrySetCanceled();
        };
        return tcs.Task;
    }

    /// <summary>
    /// Flushing after each line lets a reader see events as they happen rather than at exit.
    /// </summary>
    private static void Emit(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    private static string Bool(bool b) => b ? "true" : "false";

    private static string Json(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s ?? "")
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}

/// <summary>
/// Lets a desktop process give the StoreContext an owner window through a cast of the runtime
/// object.
/// </summary>
[ComImport]
[Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IInitializeWithWindow
{
    void Initialize(nint hwnd);
}
