using Nwsc.Core.App;
using Nwsc.Core.Report;

namespace Nwsc.Core.Engine;

/// <summary>見つけた機器。Vendor は定義ファイルのメーカーID（推定）。Kind は router, nas, camera, printer, pc, other。</summary>
public sealed record Device(string Ip, string? Mac, string? Vendor, string? Model, string Kind,
    IReadOnlyList<int> OpenPorts, bool Self, bool Gateway);

/// <summary>ある機器についての指摘。</summary>
public sealed record Finding(string Ip, string Text);

/// <summary>1項目の検査結果。</summary>
public sealed record CheckOutcome(string Id, Signal Signal, string Summary, IReadOnlyList<Finding> Findings,
    string? UnknownReason, IReadOnlyDictionary<string, string> Raw);

/// <summary>1回の検査の結果。Firmware はルーターのメーカー（表示名）と機種（読めた時）。</summary>
public sealed record ScanResult(AdapterChoice Adapter, DateTimeOffset At, IReadOnlyList<Device> Devices,
    IReadOnlyList<CheckOutcome> Checks, IReadOnlyList<FirmwareTarget> Firmware);
