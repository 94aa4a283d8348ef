using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Nwsc.Core.App;
using SMBLibrary;
using SMBLibrary.Client;

[assembly: InternalsVisibleTo("Nwsc.Core.Tests")]

namespace Nwsc.Core.Engine;

/// <summary>このパソコンの実ネットワーク。送るのは選んだアダプタのサブネット内の機器だけ。</summary>
public sealed partial class LocalNetwork : INetwork
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan SsdpWait = TimeSpan.FromMilliseconds(1500);
    private readonly IPEndPoint _ssdpTarget;

    // プロキシは使わない（要求を家の外へ出さない）。転送先へも追わない。
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(2),
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
    })
    { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 1 << 20 };

    public LocalNetwork() : this(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900)) { }

    /// <summary>ssdpTarget: M-SEARCH の宛先（通常は SSDP のマルチキャスト）。</summary>
    public LocalNetwork(IPEndPoint ssdpTarget) => _ssdpTarget = ssdpTarget;

    public IReadOnlyList<AdapterChoice> Adapters()
    {
        var list = new List<AdapterChoice>();
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var p = n.GetIPProperties();
            var v4 = p.UnicastAddresses.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
            if (v4 is null) continue;
            var gw = p.GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            list.Add(new AdapterChoice(n.Name, v4.Address.ToString(), v4.PrefixLength, gw?.ToString()));
        }
        return list;
    }

    public async Task<bool> PingAsync(string ip, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var r = await ping.SendPingAsync(IPAddress.Parse(ip), TimeSpan.FromMilliseconds(800), null, null, ct);
            return r.Status == IPStatus.Success;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<bool> ConnectAsync(string ip, int port, CancellationToken ct)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(ConnectTimeout);
        try
        {
            await s.ConnectAsync(IPAddress.Parse(ip), port, t.Token);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<IReadOnlyDictionary<string, string>> ArpAsync(CancellationToken ct)
    {
        try
        {
            // net-tools の arp は -n がないと名前を DNS に問い合わせる（Windows の arp -a は問い合わせない）。
            using var p = Process.Start(new ProcessStartInfo("arp", OperatingSystem.IsWindows() ? "-a" : "-an")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            var text = await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            return ParseArp(text);
        }
        catch (Win32Exception)
        {
            // arp コマンドがない。
            return new Dictionary<string, string>();
        }
    }

    /// <summary>`arp -a` の出力を読む。Windows（「192.168.1.1  aa-bb-…  動的」）と
    /// net-tools（「? (192.168.1.1) at aa:bb:… [ether] on eth0」）の両方の形。</summary>
    internal static Dictionary<string, string> ParseArp(string text)
    {
        var map = new Dictionary<string, string>();
        foreach (Match m in ArpLine().Matches(text))
            map.TryAdd(m.Groups[1].Value, m.Groups[2].Value.Replace('-', ':').ToUpperInvariant());
        return map;
    }

    [GeneratedRegex(@"(\d{1,3}(?:\.\d{1,3}){3})\)?\s+(?:at\s+)?([0-9A-Fa-f]{2}(?:[-:][0-9A-Fa-f]{2}){5})\b")]
    private static partial Regex ArpLine();

    public async Task<IReadOnlyList<string>> SsdpSearchAsync(AdapterChoice adapter, CancellationToken ct)
    {
        // 選んだアダプタのアドレスから送り、ルーターの先へは出さない（TTL 1）。
        var local = IPAddress.Parse(adapter.IpAddress);
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(local, 0));
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
        s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        var msg = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\n"
            + "MAN: \"ssdp:discover\"\r\nMX: 1\r\nST: ssdp:all\r\n\r\n");
        await s.SendToAsync(msg, _ssdpTarget, ct);
        await s.SendToAsync(msg, _ssdpTarget, ct);

        var found = new List<string>();
        var buf = new byte[4096];
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(SsdpWait);
        try
        {
            while (true)
            {
                var r = await s.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), t.Token);
                var m = Location().Match(Encoding.ASCII.GetString(buf, 0, r.ReceivedBytes));
                if (m.Success && !found.Contains(m.Groups[1].Value)) found.Add(m.Groups[1].Value);
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is OperationCanceledException or SocketException)
        {
            // 待ち時間の終わり。
        }
        return found;
    }

    [GeneratedRegex(@"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex Location();

    public async Task<HttpAnswer?> GetAsync(Uri url, string? user, string? password, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (user is not null)
            req.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        try
        {
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            var basic = res.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase));
            var realm = basic is null ? null : Realm().Match(basic.Parameter ?? "").Groups[1].Value;
            var server = res.Headers.Server.Count > 0 ? res.Headers.Server.ToString() : null;
            return new HttpAnswer((int)res.StatusCode, realm, server, TitleOf(body), body);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static string? TitleOf(string html)
    {
        var m = Title().Match(html);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : null;
    }

    [GeneratedRegex("realm=\"?([^\"]*)", RegexOptions.IgnoreCase)]
    private static partial Regex Realm();

    [GeneratedRegex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Title();

    public Task<IReadOnlyList<string>?> GuestSharesAsync(string ip, CancellationToken ct) => Task.Run(() =>
    {
        // 匿名、だめならゲストで入り、一覧の各共有の最上位を開いてみる。
        foreach (var user in new[] { "", "guest" })
        {
            ct.ThrowIfCancellationRequested();
            var c = new SMB2Client();
            try
            {
                if (!c.Connect(IPAddress.Parse(ip), SMBTransportType.DirectTCPTransport)) return null;
                if (c.Login("", user, "") != NTStatus.STATUS_SUCCESS) continue;
                var shares = c.ListShares(out var status);
                if (status != NTStatus.STATUS_SUCCESS) return null;
                var readable = new List<string>();
                foreach (var name in shares)
                {
                    var store = c.TreeConnect(name, out status);
                    if (status != NTStatus.STATUS_SUCCESS) continue;
                    if (store.CreateFile(out var handle, out _, "", AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Directory,
                            ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN,
                            CreateOptions.FILE_DIRECTORY_FILE, null) == NTStatus.STATUS_SUCCESS)
                    {
                        readable.Add(name);
                        store.CloseFile(handle);
                    }
                    store.Disconnect();
                }
                c.Logoff();
                return readable;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return null;
            }
            finally
            {
                c.Disconnect();
            }
        }
        return (IReadOnlyList<string>?)null;
    }, ct);
}
