namespace Nwsc.Core.App;

/// <summary>調べるネットワーク（アダプタ）の候補。</summary>
public sealed record AdapterChoice(string Name, string IpAddress, int PrefixLength, string? Gateway);
