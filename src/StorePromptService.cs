/*
 * Runs the once-per-launch store check. It counts the launch in a JSON state file, waits, then
 * reads the license and either offers a purchase during the last trial days or asks for a rating
 * on a full license. Policy decisions come from StorePromptPolicy, texts from StorePromptStrings
 * and Store calls from StoreApi; the host supplies the window, language and state folder. State is
 * saved before each dialog, and any exception is only written to debug output.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EventLogTimesheet;

/// <summary>ストア誘導の起動時チェック。起動を妨げないよう全体を try/catch で握り潰す。</summary>
internal static class StorePromptService
{
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(45);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static async Task RunAsync(IStorePromptHost host)
    {
        try
        {
            var statePath = Path.Combine(host.StateFolder, "store-prompt.json");
            var state = LoadState(statePath);
            // The launch is counted and saved before the delay, so it is recorded even when the
            // prompt is later skipped.
            state.FirstRunUtc ??= DateTime.UtcNow;
            state.LaunchCount++;
            SaveState(statePath, state);

            // The 45-second wait keeps the prompt away from startup; if the window has been closed
            // or hidden in the meantime, nothing is shown.
            await Task.Delay(StartDelay);
            if (!host.IsOwnerReady) return;

            var license = await StoreApi.GetLicenseAsync();
            // A null or inactive license ends the check, and trial licenses return below without
            // ever reaching the rating request.
            if (license is not { IsActive: true } info) return;

            if (info.IsTrial)
            {
                if (StorePromptPolicy.ShouldRemindTrial(
                        info.TrialRemaining, state, DateTime.Now))
                    await RemindTrialAsync(host, statePath, state, info.TrialRemaining);
                return;
            }

            if (StorePromptPolicy.ShouldAskRating(state, DateTime.UtcNow))
                await AskRatingAsync(host, statePath, state);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"StorePrompt: {ex.Message}");
        }
    }

    private static async Task RemindTrialAsync(
        IStorePromptHost host,
        string statePath,
        StorePromptPolicy.State state,
        TimeSpan remaining)
    {
        // The date is saved before the message box, so today's reminder is used up even if the
        // user answers No.
        state.LastTrialReminderDate = DateTime.Now.ToString("yyyy-MM-dd");
        SaveState(statePath, state);

        var text = StorePromptStrings.Format(
            host.LanguageCode, StorePromptPolicy.RemainingDays(remaining));
        if (!host.AskYesNo(text)) return;

        bool? purchased = null;
        try { purchased = await StoreApi.PurchaseAsync(host.OwnerHandle); }
        catch (Exception ex) { Debug.WriteLine($"StorePrompt purchase: {ex.Message}"); }

        // Only a null result (no product, another Store failure, or an exception) opens the
        // product page; a cancelled purchase does nothing more.
        if (purchased is null) OpenStorePage(host.StoreProductId);
    }

    private static async Task AskRatingAsync(
        IStorePromptHost host,
        string statePath,
        StorePromptPolicy.State state)
    {
        // The ask is counted and saved before the dialog, so an app closed while it is open still
        // counts the attempt.
        state.RateAskCount++;
        state.LastRateAskUtc = DateTime.UtcNow;
        SaveState(statePath, state);

        var result = await StoreApi.AskRatingAsync(host.OwnerHandle);
        if (result == StoreApi.RateResult.Rated)
            state.RateDone = true;
        else if (result == StoreApi.RateResult.Failed)
        {
            // 表示失敗は回数に数えない（どうせユーザーは誘導を見ていない）
            state.RateAskCount = Math.Max(0, state.RateAskCount - 1);
            // Clearing the time as well removes the 60-day wait that the failed attempt would
            // otherwise have started.
            state.LastRateAskUtc = null;
        }
        SaveState(statePath, state);
    }

    private static void OpenStorePage(string productId)
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                "ms-windows-store://pdp/?productid=" + productId)
            { UseShellExecute = true });
        }
        catch (Exception ex) { Debug.WriteLine($"StorePrompt open page: {ex.Message}"); }
    }

    private static StorePromptPolicy.State LoadState(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<StorePromptPolicy.State>(
                    File.ReadAllText(path), JsonOptions) ?? new StorePromptPolicy.State();
        }
        catch { }
        // A missing or unreadable file, or JSON that deserializes to null, yields fresh defaults,
        // which restarts all counters.
        return new StorePromptPolicy.State();
    }

    private static void SaveState(string path, StorePromptPolicy.State state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
        }
        catch { }
    }
}
