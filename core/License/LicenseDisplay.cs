namespace Nwsc.Core.License;

/// <summary>ヘッダーのライセンス表示と購入ボタンの有無。</summary>
public static class LicenseDisplay
{
    public static string Chip(LicenseState s) => s.Kind switch
    {
        LicenseKind.Trial => $"お試し期間 残り{s.TrialDaysLeft ?? 0}日",
        LicenseKind.TrialExpired => "お試し期間終了",
        LicenseKind.Registered => "ライセンス登録済み",
        LicenseKind.OfflineExpired => "ライセンス要確認",
        LicenseKind.Unregistered => "登録解除済み",
        _ => "旧バージョンのライセンス",
    };

    public static bool ShowsBuy(LicenseState s) => s.Kind is not (LicenseKind.Registered or LicenseKind.OfflineExpired);
}

/// <summary>定義ファイル更新の案内文。どれも使用中の定義ファイルのバージョンを示す。</summary>
public static class LicenseMessages
{
    private static string Keep(int edition) => $"現在の定義ファイル（バージョン {edition}）のまま診断できます。";

    public static string CatalogSaveFailed(int? edition) => edition is { } e
        ? $"新しい定義ファイル（バージョン {e}）を保存できませんでした。再度実行してください。"
        : "新しい定義ファイルを保存できませんでした。再度実行してください。";

    public static string CatalogTrial(int edition) =>
        "お試し期間中は定義ファイルを更新できません。ライセンスを登録すると更新できます。" + Keep(edition);

    public static string CatalogTrialEnded(int edition) =>
        "定義ファイルの更新には、ライセンスコードの入力が必要です。" + Keep(edition);

    public static string CatalogPreviousVersion(int edition) =>
        "旧バージョン用のライセンスでは、2.0 の定義ファイルを更新できません。" + Keep(edition);

    public static string CatalogNotAllowed(int edition) =>
        "このライセンスでは定義ファイルを更新できません。" + Keep(edition);

    public static string CatalogUnreachable(int edition) =>
        "サーバーに接続できませんでした。インターネット接続を確認して、再度実行してください。" + Keep(edition);

    public static string CatalogUnverified(int edition) =>
        "新しい定義ファイルを確認できませんでした。" + Keep(edition);
}
