/*
 * Wraps the Store context for three calls: reading the current app license, running the purchase
 * flow and showing the rate-and-review dialog. Purchase and rating go through CreateContext, which
 * parents the Store UI to an owner window handle; the license query uses the default context
 * without a window. Each Store status is mapped to a small result (a nullable bool or RateResult),
 * so callers never handle the Store enums directly.
 */
using Windows.Services.Store;
using WinRT.Interop;

namespace EventLogTimesheet;

internal static class StoreApi
{
    private static StoreContext CreateContext(IntPtr hwnd)
    {
        var context = StoreContext.GetDefault();
        // A zero handle skips window initialization, so the context comes back without an owner
        // for its dialogs.
        if (hwnd != IntPtr.Zero) InitializeWithWindow.Initialize(context, hwnd);
        return context;
    }

    internal readonly record struct LicenseInfo(bool IsActive, bool IsTrial, TimeSpan TrialRemaining);

    /// <summary>Microsoft Store のライセンス。取得できなければ null。</summary>
    internal static async Task<LicenseInfo?> GetLicenseAsync()
    {
        var license = await StoreContext.GetDefault().GetAppLicenseAsync();
        if (license is null) return null;
        // A remaining trial time is reported only for trial licenses; a full license always gets
        // TimeSpan.Zero here.
        return new LicenseInfo(
            license.IsActive,
            license.IsTrial,
            license.IsTrial ? license.TrialTimeRemaining : TimeSpan.Zero);
    }

    /// <summary>
    /// ストアの購入 UI を出す。戻り値: null=ストア製品が取得できない/その他の失敗、
    /// true=購入完了または購入済、false=購入キャンセル。
    /// </summary>
    internal static async Task<bool?> PurchaseAsync(IntPtr hwnd)
    {
        var context = CreateContext(hwnd);
        var product = await context.GetStoreProductForCurrentAppAsync();
        var storeId = product?.Product?.StoreId;
        // A missing product or an empty store ID means there is nothing to buy, so the method
        // reports the null (failure) case without calling the purchase UI.
        if (string.IsNullOrEmpty(storeId)) return null;
        var result = await context.RequestPurchaseAsync(storeId);
        // Succeeded and AlreadyPurchased both count as owned; every other status except
        // NotPurchased, such as a network or server error, becomes null.
        return result.Status switch
        {
            StorePurchaseStatus.Succeeded => true,
            StorePurchaseStatus.AlreadyPurchased => true,
            StorePurchaseStatus.NotPurchased => false,
            _ => (bool?)null,
        };
    }

    internal enum RateResult { Rated, Canceled, Failed }

    /// <summary>ストアの評価・レビュー誘導ダイアログを出す。</summary>
    internal static async Task<RateResult> AskRatingAsync(IntPtr hwnd)
    {
        var result = await CreateContext(hwnd).RequestRateAndReviewAppAsync();
        return result.Status switch
        {
            StoreRateAndReviewStatus.Succeeded => RateResult.Rated,
            StoreRateAndReviewStatus.CanceledByUser => RateResult.Canceled,
            _ => RateResult.Failed,
        };
    }
}
