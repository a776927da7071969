using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EventLogTimesheet;

/// <summary>
/// Helpers that wrap Shell32 UI functions to open documents via the normal
/// file-association mechanism.
///
/// Some file types have no registered handler, so ShellExecute with the default
/// verb cannot open them; in that case the "Open with" dialog is shown instead.
/// </summary>
public static class ShellHelper
{
    /// <summary>
    /// Win32 codes matched against Win32Exception.NativeErrorCode; ERROR_CANCELLED is only used
    /// here as the source of the HRESULT compared after the dialog.
    /// </summary>
    private const int ERROR_NO_ASSOCIATION = 1155;
    private const int ERROR_CANCELLED      = 1223;

    /// <summary>
    /// OAIF flags combined below: allow registering a handler, register the extension, then run the
    /// file with the chosen app.
    /// </summary>
    private const int OAIF_ALLOW_REGISTRATION = 0x00000001;
    private const int OAIF_REGISTER_EXT      = 0x00000002;
    private const int OAIF_EXEC              = 0x00000004;

    /// <summary>
    /// Field order and Unicode strings must match the native OPENASINFO layout, since the struct is
    /// passed by reference to shell32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENASINFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pcszFile;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcszClass;
        public int oaifInFlags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(IntPtr hwndParent, ref OPENASINFO oOAI);

    /// <summary>
    /// Opens a file using its default (registered) application. If no application
    /// is registered for the file type, falls back to the Windows
    /// “Open with” dialog so the user can choose one.
    /// </summary>
    public static void OpenFile(string path, Window? owner)
    {
        // ShellExecute through Process.Start; only a missing association falls through to the
        // dialog, every other failure propagates to the caller.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
            when (ex.NativeErrorCode == ERROR_NO_ASSOCIATION && System.IO.File.Exists(path))
        {
            // A zero handle shows the dialog without an owner, so it is not modal to any window.
            var hwnd = owner is not null
                ? new WindowInteropHelper(owner).Handle
                : IntPtr.Zero;
            var oai = new OPENASINFO
            {
                pcszFile = path,
                pcszClass = null,
                oaifInFlags = OAIF_ALLOW_REGISTRATION | OAIF_REGISTER_EXT | OAIF_EXEC,
            };
            // Returns an HRESULT; a user cancel is treated as success, any other negative value is
            // rethrown as an exception.
            var hr = SHOpenWithDialog(hwnd, ref oai);
            // HRESULT_FROM_WIN32(ERROR_CANCELLED) = 0x800704C7 — user dismissed the dialog
            if (hr < 0 && hr != (unchecked((int)0x80070000) | ERROR_CANCELLED))
                Marshal.ThrowExceptionForHR(hr);
        }
    }
}
