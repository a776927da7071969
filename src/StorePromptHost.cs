/*
 * Adapts a WPF window to IStorePromptHost. It carries the fixed store settings given at
 * construction, and uses the window as the owner for message boxes and as the native handle passed
 * to Store dialogs.
 */
using System.Windows;
using System.Windows.Interop;

namespace EventLogTimesheet;

internal sealed class StorePromptHost : IStorePromptHost
{
    private readonly Window _window;
    private readonly Func<string> _languageProvider;

    public StorePromptHost(
        Window window,
        string storeProductId,
        string stateFolder,
        string appTitle,
        Func<string> languageProvider)
    {
        _window = window;
        StoreProductId = storeProductId;
        StateFolder = stateFolder;
        AppTitle = appTitle;
        _languageProvider = languageProvider;
    }

    public string StoreProductId { get; }
    public string StateFolder { get; }
    public string AppTitle { get; }

    public string LanguageCode
    {
        get
        {
            // An exception or a null from the provider becomes an empty string, which
            // StorePromptStrings.Normalize then replaces with the current UI culture.
            try { return _languageProvider() ?? ""; } catch { return ""; }
        }
    }

    /// <summary>
    /// EnsureHandle creates the native handle if the window does not have one yet.
    /// </summary>
    public IntPtr OwnerHandle => new WindowInteropHelper(_window).EnsureHandle();
    public bool IsOwnerReady => _window.IsLoaded && _window.IsVisible;

    public bool AskYesNo(string message) =>
        MessageBox.Show(_window, message, AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
        == MessageBoxResult.Yes;
}
