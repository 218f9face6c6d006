using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace RenteMex.App;

/// <summary>The WinUI application.</summary>
public partial class App : Application
{
    /// <summary>The one hub (accounts) that every window shares.</summary>
    public static RenteMex.Session.MailboxHub Hub { get; } = new RenteMex.Session.MailboxHub();

    private Window? _window;

    public App()
    {
        // Runs before InitializeComponent so that the runtime is set up before any XAML is loaded;
        // a failure does not stop startup.
        TryBootstrapRuntime();
        InitializeComponent();
        // The process's explicit AppUserModel ID.
        NativeMethods.SetCurrentProcessExplicitAppUserModelID("SELTANIA.Mail");
    }

    /// <summary>
    /// Attempts to initialize the Windows App SDK runtime through the bootstrap DLL;
    /// a non-zero result or an exception is only logged.
    /// </summary>
    private static void TryBootstrapRuntime()
    {
        try
        {
            var hr = MddBootstrapTestInitialize("Microsoft.WindowsAppRuntime", null);
            // Zero means success; any other HRESULT is written in hex to the log and startup goes
            // on.
            if (hr != 0)
            {
                LogBootstrap($"test-init hr=0x{hr:X}");
            }
        }
        catch (Exception ex)
        {
            LogBootstrap($"bootstrap exception: {ex.Message}");
        }
    }

    private static void LogBootstrap(string msg)
    {
        try
        {
            // Appends, so the log grows over successive launches; each line starts with the local
            // time.
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "seltania-bootstrap.log"),
                DateTime.Now.ToString() + " " + msg + Environment.NewLine);
        }
        catch { /* logging is optional */ }
    }

    /// <summary>
    /// Declared but never called here; only the test entry point is used.
    /// </summary>
    [System.Runtime.InteropServices.DllImport(
        "Microsoft.WindowsAppRuntime.Bootstrap.dll",
        SetLastError = true, EntryPoint = "mdd_bootstrap_initialize")]
    private static extern int MddBootstrapInitialize(uint majorMinorVersion, string? versionTag, Guid packageMinVersion);

    [System.Runtime.InteropServices.DllImport(
        "Microsoft.WindowsAppRuntime.Bootstrap.dll",
        SetLastError = true, EntryPoint = "mdd_bootstrap_test_initialize")]
    private static extern int MddBootstrapTestInitialize(string? packagePrefix, string? versionTag);

    /// <summary>
    /// Creates and activates the main window, then restores the accounts.
    /// </summary>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();

        // The accounts open after the window is activated, at low priority.
        _window.DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () =>
            {
                // Runs at low priority after Activate, so the window is drawn before accounts are
                // restored; Hub is static, so it exists before any window does.
                Hub.RestoreUnlocked();
                // The pattern test also skips the call if _window was not a MainWindow.
                if (_window is MainWindow mw)
                {
                    mw.AfterAccountsRestored();
                }
            });
    }

    private static class NativeMethods
    {
        /// <summary>
        /// The returned HRESULT is ignored, so a failure leaves the default process identity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "shell32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            EntryPoint = "SetCurrentProcessExplicitAppUserModelID")]
        public static extern int SetCurrentProcessExplicitAppUserModelID(string appID);
    }
}
