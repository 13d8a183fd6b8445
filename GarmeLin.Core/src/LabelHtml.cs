/*
 * Turns a Report and an optional sale result into a one-page printable HTML label. Lines collects
 * the rows from report sections, battery wear and the sale class, keyed by translated texts. Build
 * uses those rows twice: as the QR payload, with title, serial and date added, and as the visible
 * table. Page size and label frame follow LabelSize, and the title, rows, serial and workshop name
 * are HTML-encoded.
 */
using System.Net;
using System.Text;

namespace GarmeLin.Core;

/// <summary>
/// Printable label — CPU/RAM/disk/GPU/screen + QR with the same data.
/// </summary>
public static class LabelHtml
{
    /// <summary>
    /// Null becomes an empty string, so optional fields can be passed directly.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>The label's lines (key, value).</summary>
    public static List<(string Key, string Val)> Lines(Report r, PurchaseResult? sale)
    {
        List<(string, string)> list = new();
        string? Sec(string id) => r.Sections.FirstOrDefault(s => s.Id == id)?.Summary;
        // Rows whose value is null, empty or blank are dropped, so a missing section leaves no
        // row.
        void Add(string key, string? v)
        {
            if (!string.IsNullOrWhiteSpace(v))
                list.Add((key, v));
        }
        Add(L.T("Процессор"), Sec("cpu"));
        Add(L.T("Память"),    Sec("memory"));
        Section? disksSec = r.Sections.FirstOrDefault(s => s.Id == "disks");
        // Joins the capacity of each internal disk with " + ": groups whose title ends with the
        // translated external suffix, that have no capacity item, or whose capacity reads as not
        // reported are skipped. Capacities A and B give "A + B"; if none remain, Add drops the
        // empty string.
        if (disksSec is not null)
            Add(L.T("Диск"), string.Join(" + ",
                from g in disksSec.Groups
                where !g.Title.EndsWith(L.T(" — внешний"))
                let v = g.Items.FirstOrDefault(i => i.Title == L.T("Объём"))?.Value
                where v is not null && v != L.T("не сообщается")
                select v));
        Add(L.T("Видеокарта"), Sec("gpu"));
        Add(L.T("Экран"),      Sec("display"));
        // Battery: how much of the new capacity is left.
        if (r.BatteryWear is { } w)
            Add(L.T("Батарея"), L.F("{0} ёмкости новой", Text.Num((1 - w) * 100, "0") + " %"));
        // The class row is in the list for the QR text; Build leaves it out of the table and shows
        // it as a large badge instead.
        if (sale?.Class is { } c)
            Add(L.T("Класс"), c.ToString());
        return list;
    }

    public static string Build(Report r, PurchaseResult? sale, string? serial, ReportHtml.Workshop? shop, DateTime nowLocal, LabelSize size)
    {
        string title = r.Sections.FirstOrDefault(s => s.Id == "system")?.Summary ?? "";
        var lines = Lines(r, sale);
        const string Sep = "\n";
        // QR payload: the title, one "key: value" line per row including class, the serial if
        // given, then the date with " · " and the workshop name when it has one, all joined with
        // "\n".
        string qrText = string.Join(Sep, new[] { title }.Concat(lines.Select(l => l.Key + ": " + l.Val))
            .Concat(serial is null ? Array.Empty<string>() : new[] { L.T("Серийный номер") + ": " + serial })
            .Append(Text.Date(nowLocal) + (shop?.Name is { Length: > 0 } s ? " · " + s : "")));
        // Tape62 is a 62 × 90 mm label page with no margin. A4 prints a 100 mm dashed label with a
        // hint that is hidden when printing.
        string pageSize  = size == LabelSize.Tape62 ? "62mm 90mm" : "A4";
        string pageMargin = size == LabelSize.Tape62 ? "0" : "10mm";
        string lblWidth  = size == LabelSize.Tape62 ? "62mm;min-height:90mm" : "100mm;border:0.3mm dashed #888";
        var sb = new StringBuilder();
        sb.Append("<!doctype html>")
          .Append("<html lang=\"").Append(E(L.Lang)).Append("\"><head><meta charset=\"utf-8\">")
          .Append("<title>").Append(E(L.T("Наклейка") + " — " + title)).Append("</title>")
          .Append("<style>")
          .Append("@page{size:").Append(pageSize).Append(";margin:").Append(pageMargin).Append("}")
          .Append("*{box-sizing:border-box}body{margin:0;font-family:'Segoe UI',Arial,sans-serif;color:#000;background:#fff}")
          .Append(".l{width:").Append(lblWidth).Append(";padding:3mm}")
          .Append(".m{font-size:12pt;font-weight:700;line-height:1.15;margin-bottom:1.5mm}")
          .Append("table{border-collapse:collapse;width:100%}td{font-size:8pt;padding:0.4mm 0;vertical-align:top}td.k{color:#444;width:34%;padding-right:1.5mm}")
          .Append(".row{display:flex;gap:2.5mm;align-items:flex-end;margin-top:2mm}")
          .Append(".q{width:24mm;height:24mm}.c{font-size:30pt;font-weight:800;line-height:1;border:0.5mm solid #000;border-radius:2mm;padding:1mm 3mm}")
          .Append(".f{font-size:7pt;color:#333;margin-top:1.5mm}")
          .Append(".hint{font:10pt 'Segoe UI',Arial;color:#555;margin:0 0 4mm}@media print{.hint{display:none}}")
          .Append("</style></head><body>");
        // The hint paragraph appears only on A4 and is hidden by the print media rule.
        if (size == LabelSize.A4)
            sb.Append("<p class=\"hint\">").Append(E(L.T("Печать: Ctrl+P, масштаб 100 %. Вырежьте наклейку по пунктиру."))).Append("</p>");
        sb.Append("<div class=\"l\"><div class=\"m\">").Append(E(title)).Append("</div><table>");
        // Class is filtered by the same translated key Lines uses, so both must keep the same
        // source text.
        foreach (var (k, v) in lines.Where(l => l.Key != L.T("Класс")))
            sb.Append("<tr><td class=\"k\">").Append(E(k)).Append("</td><td>").Append(E(v)).Append("</td></tr>");
        // The QR image is embedded as a data URI built by ReportProof from qrText, so the page
        // needs no separate image file.
        sb.Append("</table><div class=\"row\"><img class=\"q\" alt=\"QR\" src=\"").Append(ReportProof.QrDataUri(qrText)).Append("\">");
        // The class badge appears only when the sale carries a class.
        if (sale?.Class is { } cls2)
            sb.Append("<div><div class=\"f\">").Append(E(L.T("Класс"))).Append("</div><div class=\"c\">").Append(cls2).Append("</div></div>");
        sb.Append("</div><div class=\"f\">");
        // The footer repeats the end of the QR text: serial if given, then check date and workshop
        // name.
        if (serial is not null) sb.Append(E(L.T("Серийный номер"))).Append(": ").Append(E(serial)).Append("<br>");
        sb.Append(E(L.T("Проверено"))).Append(": ").Append(E(Text.Date(nowLocal)));
        if (shop?.Name is { Length: > 0 } shopName)
            sb.Append(" · ").Append(E(shopName));
        sb.Append("</div></div></body></html>");
        return sb.ToString();
    }
}
