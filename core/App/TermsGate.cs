using Nwsc.Core.License;

namespace Nwsc.Core.App;

/// <summary>利用規約について必要なこと。MustView は未同意、MustAgree は規約の変更後。</summary>
public enum TermsNeed { Ok, MustView, MustAgree, Offline, ServerBusy }

public sealed record TermsCheck(TermsNeed Need, string? Version);

public enum TermsConsentStatus { Ok, NeedReview, Offline, RateLimited, NoDeviceId, Failed }

/// <summary>同意の送信結果。NeedReview のとき Version は現在の規約の版。</summary>
public sealed record TermsConsentResult(TermsConsentStatus Status, string? Version, string? Message);

/// <summary>サーバーの現在の規約の版と、この PC で同意した版を比べる。</summary>
public sealed class TermsGate(LicenseManager license, TermsConsentStore store)
{
    public async Task<TermsCheck> CheckAsync(CancellationToken ct)
    {
        var r = await license.Api.TermsAsync(ct);
        if (r is { Status: 429 or 503 })
            return new(TermsNeed.ServerBusy, null);
        if (r is not { Status: 200 } || r.Text("version") is not { Length: > 0 } version)
            return new(TermsNeed.Offline, null);
        var agreed = store.ReadVersion();
        return new(agreed is null ? TermsNeed.MustView : agreed == version ? TermsNeed.Ok : TermsNeed.MustAgree, version);
    }

    public async Task<TermsConsentResult> AgreeAsync(string version, DateTimeOffset at, CancellationToken ct)
    {
        if (license.DeviceId() is not { } device)
            return new(TermsConsentStatus.NoDeviceId, null, null);
        var r = await license.Api.ConsentAsync(version, device, at, ct);
        switch (r?.Status)
        {
            case null:
                return new(TermsConsentStatus.Offline, null, null);
            case 200:
                store.Write(version, at);
                return new(TermsConsentStatus.Ok, version, null);
            case 409:
                return new(TermsConsentStatus.NeedReview, r.Text("version"), r.Text("message"));
            case 429:
                return new(TermsConsentStatus.RateLimited, null, r.Text("message"));
            default:
                return new(TermsConsentStatus.Failed, null, r.Text("message"));
        }
    }
}
