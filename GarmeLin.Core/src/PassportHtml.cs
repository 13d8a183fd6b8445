/*
 * Renders a printable HTML passport for one computer from a finished report. The page contains
 * embedded styles, the workshop header, a title and meta line, the report verdict, an optional
 * condition-class block from a purchase evaluation, the shared summary, the battery and disks
 * sections, and a history of part replacements built from the workshop's own check timeline.
 * Everything is appended in a single pass to one StringBuilder, so the order of the calls is the
 * order of the page. Text taken from the report or from the caller goes through HTML encoding
 * before it is appended.
 */
using System.Text;
using System.Text.Json;

namespace GarmeLin.Core;

/// <summary>HTML-паспорт компьютера для сохранения и печати.</summary>
public static class PassportHtml
{
    /// <summary>
    /// Null becomes an empty string, so optional report fields can be passed in directly without
    /// null checks.
    /// </summary>
    static string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Returns the whole document as a string. Serial and sale each add their part only when
    /// non-null, and an empty timeline produces a first-check notice instead of a history.
    /// </summary>
    public static string Build(Report r, string? serial, List<PartChanges> timeline,
        ReportHtml.Workshop shop, DateTime nowLocal, string code, PurchaseResult? sale = null)
    {
        var sb = new StringBuilder();
        // The summary of the "system" section is the subtitle in both the page title and the meta
        // line; with no such section the subtitle is empty.
        string head = r.Sections.FirstOrDefault(s => s.Id == "system")?.Summary ?? "";
        // The page language comes from the current localization, and the print media rule keeps
        // section headings from being left alone at the bottom of a page.
        sb.Append("<!doctype html><html lang=\"").Append(E(L.Lang)).Append("\"><head><meta charset=\"utf-8\">")
          .Append("<title>").Append(E(L.T("Паспорт компьютера") + " — " + head)).Append("</title><style>")
          .Append("body{font-family:\"Segoe UI Variable Text\",\"Segoe UI\",Arial,sans-serif;color:#141a26;background:#fff;margin:24px;font-size:14px;line-height:1.45}\r\n")
          .Append("h1{font-size:23px;font-weight:800;margin:0 0 4px}h2{font-size:17px;font-weight:800;margin:22px 0 8px;border-bottom:2px solid #141a26;padding-bottom:4px}\r\n")
          .Append("h3{font-size:15px;margin:14px 0 6px}.meta{color:#5a6478;margin-bottom:12px}\r\n")
          .Append("table{border-collapse:collapse;width:100%;margin:4px 0 10px}td,th{border-bottom:1px solid #dde3ed;padding:6px 8px;text-align:left;vertical-align:top}\r\n")
          .Append("th{background:#eef1f7;font-weight:700}.lbl{color:#5a6478;font-size:12px;white-space:nowrap}\r\n")
          .Append(".chip{display:inline-block;padding:1px 10px;border-radius:11px;font-size:12px;font-weight:700}\r\n")
          .Append(".good{background:#dcf5e3;color:#16723a}.warn{background:#fff0cf;color:#8a5a00}.bad{background:#ffe1dc;color:#b42318}.none{background:#eaeef5;color:#5a6478}\r\n")
          .Append(".adv{border:1px solid #dde3ed;border-radius:14px;padding:12px 14px;margin:8px 0;page-break-inside:avoid}\r\n")
          .Append(".adv b{font-size:15px}.small{color:#5a6478;font-size:12px}.warnbox{color:#8a5a00}a{color:#d9481f}\r\n")
          .Append(".foot{margin-top:28px;color:#5a6478;font-size:12px;border-top:1px solid #dde3ed;padding-top:8px}\r\n")
          .Append("@media print{body{margin:10mm}h2{page-break-after:avoid}}")
          .Append("</style></head><body>");

        ReportHtml.ShopHeader(sb, shop);

        sb.Append("<h1>").Append(E(L.T("Паспорт компьютера"))).Append("</h1>")
          .Append("<div class=\"meta\">").Append(E(head));
        // The serial number is joined to the subtitle on the same meta line only when one was
        // supplied.
        if (serial != null) sb.Append(" · ").Append(E(L.T("Серийный номер"))).Append(": ").Append(E(serial));
        sb.Append("<br>").Append(E(Text.Date(nowLocal)))
          .Append(" · ").Append(E(L.T("Код отчёта"))).Append(": <b>").Append(E(code)).Append("</b></div>");

        sb.Append("<p style=\"font-size:16px;font-weight:600\">").Append(E(r.Verdict)).Append("</p>");

        if (sale != null)
        {
            // When no class was assigned, the heading shows the localized "not assigned" text. The
            // ClassWhy reasons, joined by spaces, then explain the outcome in the order Purchase
            // added them.
            sb.Append("<h2>").Append(E(L.T("Класс состояния"))).Append(": ")
              .Append(sale.Class?.ToString() ?? E(L.T("не присвоен")))
              .Append("</h2><p>").Append(E(string.Join(" ", sale.ClassWhy))).Append("</p>");
            // Only Stop and Caution points are listed; with none of them, the heading and
            // explanation still appear without a table.
            var flagged = sale.Points.Where(x => x.Level is PurchaseLevel.Stop or PurchaseLevel.Caution).ToList();
            if (flagged.Count > 0)
            {
                sb.Append("<table>");
                foreach (var p in flagged)
                    sb.Append("<tr><td style=\"width:34%\">").Append(E(p.Title)).Append("</td><td>")
                      .Append(E(p.Text)).Append("</td></tr>");
                sb.Append("</table>");
            }
            // The class legend always follows, whether or not any points were listed, and ends
            // with the battery rule text from Purchase.
            sb.Append("<div class=\"small\">").Append(E(L.T("Класс: техника — по измерениям программы, внешний вид — по оценке мастера. A — как новый, B — лёгкие следы использования, C — заметные следы или оговорки по технике."))).Append(' ')
              .Append(E(Purchase.ClassSource)).Append("</div>");
        }

        ReportHtml.Summary(sb, r);

        // Only these two sections are repeated in detail, always battery first; a section missing
        // from the report is skipped. Each section gets one table of its own items, then one table
        // per group under a small bold caption.
        foreach (var id in new[] { "battery", "disks" })
        {
            var s = r.Sections.FirstOrDefault(x => x.Id == id);
            if (s == null) continue;
            sb.Append("<h2>").Append(E(s.Title)).Append("</h2><table>");
            foreach (var it in s.Items) ReportHtml.Row(sb, it);
            sb.Append("</table>");
            foreach (var g in s.Groups)
            {
                sb.Append("<div class=\"small\"><b>").Append(E(g.Title)).Append("</b></div><table>");
                foreach (var it in g.Items) ReportHtml.Row(sb, it);
                sb.Append("</table>");
            }
        }

        sb.Append("<h2>").Append(E(L.T("Детали и замены"))).Append("</h2>");
        var sys = r.Sections.FirstOrDefault(s => s.Id == "system");
        // The replacement-trace group is found by its localized title, so this lookup only matches
        // when the report was built in the same language. Without the group, only the timeline
        // text follows.
        var changes = sys?.Groups.FirstOrDefault(g => g.Title == L.T("Следы замены деталей"));
        if (changes != null)
        {
            sb.Append("<table>");
            foreach (var it in changes.Items) ReportHtml.Row(sb, it);
            sb.Append("</table>");
        }
        // Visits are sorted by UTC time so that index 0 is the first check, and dates are
        // converted to local time only for display. Example: three visits where only the last one
        // recorded changes give a count of 3, the date of the first visit, and a one-row table for
        // the last visit.
        var visits = timeline.OrderBy(t => t.TimeUtc).ToList();
        if (visits.Count > 0)
        {
            var changed = visits.Where(t => t.Changes.Count > 0).ToList();
            sb.Append("<p>").Append(E(L.F("Проверок этого компьютера в мастерской: {0}, первая — {1}.",
                visits.Count, Text.Date(visits[0].TimeUtc.ToLocalTime())))).Append(' ');
            // If no visit recorded changes, a single sentence says the serial numbers stayed the
            // same; otherwise an introductory line precedes the table.
            sb.Append(E(changed.Count == 0
                ? L.T("С первой проверки заводские номера диска, памяти, батареи, матрицы, платы и сетевых карт не менялись.")
                : L.T("Замены деталей между проверками:"))).Append("</p>");
            if (changed.Count > 0)
            {
                sb.Append("<table>");
                foreach (var t in changed)
                    sb.Append("<tr><td style=\"width:34%\">").Append(E(Text.Date(t.TimeUtc.ToLocalTime()))).Append("</td><td>")
                      .Append(E(string.Join("; ", t.Changes))).Append("</td></tr>");
                sb.Append("</table>");
            }
        }
        else
        {
            sb.Append("<p>").Append(E(L.T("Это первая проверка компьютера в мастерской: истории замен ещё нет."))).Append("</p>");
        }

        // The footer states the limits of the data and ends with the program name.
        sb.Append("<div class=\"foot\">")
          .Append(E(L.T("Сведения — по проверкам в этой мастерской; что происходило с компьютером до первой проверки, неизвестно. Значения с меткой «измерено» прочитаны с устройств компьютера. Личные файлы на компьютере программа не открывала."))).Append("<br>GarmeLin")
          .Append("</div></body></html>");
        return sb.ToString();
    }
}
