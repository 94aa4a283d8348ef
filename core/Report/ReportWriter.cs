/*
 * Saves a ReportView as an HTML page or a plain-text file with the same content. Blocks first
 * flattens the view into an ordered list of (kind, text) pairs: headings '1' to '3', paragraphs
 * 'p' and bullets '-'. Save then renders each pair in the chosen format and writes the file in one
 * call. A new section means new pairs in Blocks. A new kind character needs a case in both
 * renderers, or it falls back to a plain paragraph.
 */
using System.Net;
using System.Text;
using Nwsc.Core.Catalog;

namespace Nwsc.Core.Report;

/// <summary>レポートをファイルに保存する（HTML かテキスト。中身は同じ）。</summary>
public static class ReportWriter
{
    public static void Save(ReportView view, string path, bool html)
    {
        var blocks = Blocks(view);
        var sb = new StringBuilder();
        if (html)
        {
            sb.Append("<!DOCTYPE html>\n<html lang=\"ja\"><head><meta charset=\"utf-8\"><title>ネットワーク診断レポート</title>")
              .Append("<style>body{font-family:sans-serif;max-width:860px;margin:24px auto;line-height:1.6}</style></head><body>\n");
            foreach (var (kind, text) in blocks)
            {
                // Encoding comes first, so characters such as < or & in catalog or finding text
                // show literally; newlines become <br> only afterwards, so those tags stay
                // unescaped.
                var t = WebUtility.HtmlEncode(text).Replace("\n", "<br>");
                sb.Append(kind switch
                {
                    '1' => $"<h1>{t}</h1>",
                    '2' => $"<h2>{t}</h2>",
                    '3' => $"<h3>{t}</h3>",
                    '-' => $"<p>・{t}</p>",
                    _ => $"<p>{t}</p>",
                }).Append('\n');
            }
            sb.Append("</body></html>\n");
        }
        else
        {
            // Level 1 gets a 40-character underline of =, level 2 a blank line and ■ before it,
            // and bullets a two-space indent.
            foreach (var (kind, text) in blocks)
                sb.Append(kind switch
                {
                    '1' => $"{text}\n{new string('=', 40)}",
                    '2' => $"\n■ {text}",
                    '3' => $"\n{text}",
                    '-' => $"  ・{text}",
                    _ => text,
                }).Append('\n');
        }
        // Overwrites any existing file, writing UTF-8 without a byte order mark, which matches the
        // charset the HTML declares.
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>見出し（'1' '2' '3'）、段落（'p'）、箇条（'-'）の並び。</summary>
    private static List<(char, string)> Blocks(ReportView v)
    {
        var b = new List<(char, string)>
        {
            ('1', "ネットワーク診断レポート"),
            ('p', $"診断日時: {v.At.LocalDateTime:yyyy/MM/dd HH:mm}"),
            ('p', $"ネットワーク: {v.Network}"),
            ('p', $"結果: 危険 {v.Summary.Danger} 件、注意 {v.Summary.Caution} 件、情報 {v.Summary.Info} 件、"
                + $"安全 {v.Summary.Safe} 件、不明 {v.Summary.Unknown} 件"),
            ('2', "ルーター・Wi-Fi のファームウェアを最新にしてください"),
        };
        b.AddRange(FirmwareNotice.Lead.Select(l => ('p', l)));
        foreach (var t in v.Firmware.Targets)
        {
            b.Add(('3', FirmwareNotice.Model(t)));
            b.AddRange(t.Links.Select(g => ('-', $"{g.Name}: {g.Url}")));
            b.Add(('p', FirmwareNotice.Search(t)));
        }
        // When no target has a model, and also when there are no targets, every firmware guide in
        // the catalog is listed.
        if (!v.Firmware.Identified)
        {
            b.Add(('p', "機種を読み取れませんでした。ルーター本体のラベルでメーカー名と機種名を確認してください。"));
            b.AddRange(v.Firmware.AllGuides.Select(g => ('-', $"{g.Name}: {g.Url}")));
        }

        b.Add(('2', "検査結果"));
        foreach (var c in v.Checks)
        {
            b.Add(('3', $"[{Signals.Name(c.Signal)}] {c.Title}"));
            if (!string.IsNullOrWhiteSpace(c.Plain)) b.Add(('p', c.Plain));
            if (!string.IsNullOrWhiteSpace(c.Summary)) b.Add(('p', "結果: " + c.Summary));
            if (c.UnknownReason is not null) b.Add(('p', "判定できなかった理由: " + c.UnknownReason));
            if (!string.IsNullOrWhiteSpace(c.Detail)) b.Add(('p', c.Detail));
            // Actions are listed only for Danger, Caution and Unknown results, and only when there
            // are any.
            if (c.Signal is Signal.Danger or Signal.Caution or Signal.Unknown && c.Actions.Count > 0)
            {
                b.Add(('p', "対処方法:"));
                b.AddRange(c.Actions.Select(a => ('-', (a.Vendor == "generic" ? "" : $"({VendorNames.Display(a.Vendor)}) ") + a.Text)));
            }
        }

        if (v.ShowsInventory)
        {
            b.Add(('2', InventoryRows.CardTitle(v.Inventory.Count)));
            foreach (var r in v.Inventory)
            {
                // When the name already is the category, only it is printed, so the category does
                // not appear twice.
                var head = (r.Worst is { } w ? $"[{Signals.Name(w)}] " : "") + (r.NameIsCategory ? r.Name : $"{r.CategoryName} {r.Name}");
                b.Add(('3', head));
                b.Add(('p', r.Note is null ? r.Address : $"{r.Address}  {r.Note}"));
                b.AddRange((r.ShowsNoProblem ? ["問題は検出されませんでした。"] : r.Findings).Select(f => ('-', f)));
            }
        }
        else
        {
            b.Add(('2', "検出した機器"));
            // A missing MAC or vendor and an empty port list each show as -.
            b.AddRange(v.Devices.Select(d => ('-', $"{d.Ip}  {d.Mac ?? "-"}  {d.Vendor ?? "-"} {d.Model}  {d.Kind}  "
                + $"ポート: {(d.OpenPorts.Count == 0 ? "-" : string.Join(",", d.OpenPorts))}")));
        }
        return b;
    }
}
