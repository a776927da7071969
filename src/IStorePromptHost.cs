/*
 * Declares what a host must supply for a prompt: product ID, state folder, language, title, owner
 * window handle and readiness, plus a yes/no question.
 */
using System.Windows.Interop;

namespace EventLogTimesheet;

internal interface IStorePromptHost
{
    string? StoreProductId { get; }

    string StateFolder { get; }

    string? LanguageCode { get; }

    string AppTitle { get; }

    nint OwnerHandle { get; }

    bool IsOwnerReady { get; }

    bool AskYesNo(string message);
}
