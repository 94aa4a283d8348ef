/*
 * Holds the license kinds, the state record derived from saved data and the clock, and the results
 * of code redemption and license checks. Entitlement.For maps a state to the check sets that may
 * run and to whether active checks are allowed.
 */
namespace Nwsc.Core.License;

/// <summary>ライセンスの状態の種類。</summary>
public enum LicenseKind { Trial, TrialExpired, Registered, OfflineExpired, Unregistered, Version }

/// <summary>ライセンスの状態（保存内容と時計から毎回求める）。</summary>
public sealed record LicenseState(LicenseKind Kind, int? TrialDaysLeft, string? Licensee, string? Lic, string? Reason,
    bool WarnSoon, int? DaysUntilCheckDue, bool HasPreviousVersionKey, string? PreviousVersionLicensee,
    string? PreviousVersionLic, bool NameChangeUsed, DateTimeOffset? NameChangeDeadline)
{
    /// <summary>新しい診断を始められるのはお試し期間中と登録済みのときだけ。</summary>
    public bool CanStartScan => Kind is LicenseKind.Trial or LicenseKind.Registered;
}

/// <summary>使える検査範囲と、能動的な確認の可否。</summary>
public sealed record Entitlement(IReadOnlyList<string> AllowedSets, bool ActiveTrialAllowed)
{
    /// <summary>
    /// Trial and Registered get both sets with active checks. Every other kind gets no sets, so no
    /// set name passes IsSetAllowed.
    /// </summary>
    public static Entitlement For(LicenseState s) =>
        s.CanStartScan ? new(["standard", "advanced"], true) : new([], false);
}

/// <summary>ライセンスコード登録の結果。RegisteredNames は台数上限のときの登録済み PC 名。</summary>
public sealed record RedeemOutcome(bool Ok, string Message, IReadOnlyList<string> RegisteredNames, bool ShowAccountButton);

/// <summary>ライセンス確認の結果。Reached はサーバーから応答があったか。</summary>
public sealed record RefreshResult(bool Reached, string? Message);
