using Nwsc.Core.App;

namespace Nwsc.Core.Engine;

/// <summary>検査がネットワークに問い合わせる窓口。実ネットワーク（LocalNetwork）とデモ（DemoNetwork）がある。</summary>
public interface INetwork
{
    /// <summary>調べられるネットワーク（稼働中、IPv4、ループバック以外）。</summary>
    IReadOnlyList<AdapterChoice> Adapters();

    Task<bool> PingAsync(string ip, CancellationToken ct);

    /// <summary>TCP で接続できれば true（ポートが開いている）。</summary>
    Task<bool> ConnectAsync(string ip, int port, CancellationToken ct);

    /// <summary>ARP 表（IP → MAC）。</summary>
    Task<IReadOnlyDictionary<string, string>> ArpAsync(CancellationToken ct);

    /// <summary>SSDP の探索に答えた機器の LOCATION（UPnP 説明書の URL）。</summary>
    Task<IReadOnlyList<string>> SsdpSearchAsync(AdapterChoice adapter, CancellationToken ct);

    /// <summary>HTTP GET。user があれば Basic 認証を付ける。つながらなければ null。</summary>
    Task<HttpAnswer?> GetAsync(Uri url, string? user, string? password, CancellationToken ct);

    /// <summary>パスワードなし（匿名・ゲスト）で開ける共有フォルダー。ログインできなければ null。</summary>
    Task<IReadOnlyList<string>?> GuestSharesAsync(string ip, CancellationToken ct);
}

/// <summary>HTTP の応答。Realm は Basic 認証を求められた時だけ（realm がなければ ""）。</summary>
public sealed record HttpAnswer(int Status, string? Realm, string? Server, string? Title, string Body);
