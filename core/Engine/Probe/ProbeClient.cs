using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace Nwsc.Core.Engine.Probe;

/// <summary>当社の確認用サーバー（外からの確認）。</summary>
public interface IProbeClient
{
    /// <summary>サーバーから見えるこの回線の送り元アドレス。</summary>
    Task<string?> SourceAsync(CancellationToken ct);

    /// <summary>サーバーからこの回線へ、ports に接続を試してもらう。答えがなければ null。</summary>
    Task<ProbeReach?> ReachAsync(IReadOnlyList<int> ports, CancellationToken ct);
}

/// <summary>外から試したアドレスと、接続できたポート。</summary>
public sealed record ProbeReach(string Address, IReadOnlyList<int> Open);

/// <summary>確認用サーバーの HTTP 窓口。IPv6 だけで接続する。</summary>
public sealed class ProbeClient : IProbeClient
{
    private readonly HttpClient _http;

    public ProbeClient(Uri baseUrl) =>
        _http = new HttpClient(new SocketsHttpHandler { ConnectCallback = ConnectV6Async })
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(30),
        };

    private static async ValueTask<Stream> ConnectV6Async(SocketsHttpConnectionContext c, CancellationToken ct)
    {
        var host = c.DnsEndPoint.Host.Trim('[', ']');
        var addrs = IPAddress.TryParse(host, out var ip) ? [ip]
            : await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetworkV6, ct);
        addrs = addrs.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToArray();
        if (addrs.Length == 0) throw new SocketException((int)SocketError.AddressFamilyNotSupported);
        var s = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await s.ConnectAsync(addrs, c.DnsEndPoint.Port, ct);
            return new NetworkStream(s, ownsSocket: true);
        }
        catch
        {
            s.Dispose();
            throw;
        }
    }

    public async Task<string?> SourceAsync(CancellationToken ct)
    {
        try
        {
            return (await _http.GetStringAsync("source", ct)).Trim();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<ProbeReach?> ReachAsync(IReadOnlyList<int> ports, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync("reach", new { ports }, ct);
            return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<ProbeReach>(ct) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
