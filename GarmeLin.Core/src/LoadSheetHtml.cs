/*
 * Builds a standalone printable HTML sheet for one load test out of a finished report and the
 * recorded samples. Build writes the page head with inline CSS, the workshop header, a meta line,
 * the verdict and the table from the report's cooling group, then the chart and a footer. The
 * footer's wording depends on the test mode. Chart filters and scales the samples into an inline
 * SVG, and its local polyline helper turns each nullable series into one line. Everything is
 * appended in order to a single StringBuilder that the methods pass along.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace GarmeLin.Core;

/// <summary>
/// Лист «Проверка под нагрузкой» — отдельный printable HTML с итогом, таблицей и графиком частот и температур.
/// </summary>
public static class LoadSheetHtml
{
    /// <summary>
    /// A null value becomes an empty string before HTML encoding, so every report or user string
    /// goes into the markup encoded.
    /// </summary>
    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Uses the invariant culture and at most one decimal, so SVG coordinates keep a dot separator
    /// in any locale; for example 123.456 gives "123.5" and 40.0 gives "40".
    /// </summary>
    static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    public static string Build(Report r, LoadTestResult lt, int? baseMhz, string? serial,
        ReportHtml.Workshop? shop, DateTime nowLocal)
    {
        // If there is no section with Id "system", the summary is empty and the title ends with
        // the dash.
        string summary = r.Sections.FirstOrDefault(s => s.Id == "system")?.Summary ?? "";
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"" + E(L.Lang) + "\"><head><meta charset=\"utf-8\">")
          .Append("<title>").Append(E(L.T("Проверка под нагрузкой") + " — " + summary)).Append("</title><style>")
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
          .Append(".chart{width:100%;height:auto;border:1px solid #dde3ed;border-radius:10px;margin:8px 0 4px}.lg{font-size:12px;color:#5a6478}.lg i{display:inline-block;width:14px;height:3px;vertical-align:middle;margin:0 4px 0 12px}")
          .Append("</style></head><body>");
        ReportHtml.ShopHeader(sb, shop);
        sb.Append("<h1>").Append(E(L.T("Проверка под нагрузкой"))).Append("</h1><div class=\"meta\">")
          .Append(E(summary));
        // The serial part is skipped only for null; an empty serial still prints its label.
        if (serial != null) sb.Append(" · ").Append(E(L.T("Серийный номер"))).Append(": ").Append(E(serial));
        // The start time is converted to local time and shown as a date plus HH:mm, while the
        // compile date comes from the nowLocal argument and has no time.
        sb.Append("<br>").Append(E(L.T("Проверка начата"))).Append(": ")
          .Append(E(Text.Date(lt.StartedUtc.ToLocalTime()) + " " + lt.StartedUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)))
          .Append(" · ").Append(E(L.T("Лист составлен"))).Append(": ").Append(E(Text.Date(nowLocal)))
          .Append("</div>");

        // The group is matched by its translated title, so it is found only when the report was
        // built with the same translation. If the section or the group is missing, the verdict and
        // the table are skipped, but the chart is still drawn.
        Group? g = r.Sections.FirstOrDefault(s => s.Id == "cooling")?.Groups.FirstOrDefault(x => x.Title == L.T("Проверка под нагрузкой"));
        if (g != null)
        {
            // The verdict is printed as a large paragraph and also stays in the table, because the
            // loop below writes every item.
            if (g.Items.FirstOrDefault(i => i.Title == L.T("Итог")) is { } verdict)
                sb.Append("<p style=\"font-size:16px;font-weight:600\">").Append(E(verdict.Value)).Append("</p>");
            sb.Append("<table>");
            foreach (Item i in g.Items) ReportHtml.Row(sb, i);
            sb.Append("</table>");
        }
        // Chart writes nothing, not even its heading, when fewer than two usable samples exist.
        Chart(sb, lt, baseMhz);

        sb.Append("<div class=\"foot\">")
          .Append(E(lt.Gentle
              ? L.T("Бережный режим: программа загружала процессор с самым низким приоритетом, нагрузка могла быть неполной.")
              : L.T("Во время проверки программа полностью загружала все потоки процессора вычислениями в памяти и по ходу проверки записывала частоты и температуры (примерно раз в секунду, при медленных датчиках реже)." )))
          .Append(' ').Append(E(lt.GpuLoaded != null
              ? L.T("Видеокарта нагружалась вычислениями на ней одновременно с процессором.")
              : L.T("Видеокарта отдельно не нагружалась.")))
          .Append(' ').Append(E(L.T("На диск компьютера ничего не записывалось. Нагрузка снимается сама при перегреве и по кнопке «Стоп».")))
          .Append("<br>GarmeLin</div></body></html>");
        return sb.ToString();
    }

    /// <summary>SVG-график: слева частота ГГц, справа температура °C, по времени. Если есть базовая частота — пунктиром.</summary>
    static void Chart(StringBuilder sb, LoadTestResult lt, int? baseMhz)
    {
        // Samples with negative T are dropped, which matches the T >= 0 rule in LoadSeconds, and
        // the rest are ordered by time.
        var s = lt.Samples.Where(x => x.T >= 0).OrderBy(x => x.T).ToList();
        if (s.Count < 2) return;
        // The plot spans x from 46 to 714 (668 wide) and y from 14 to 214, leaving room below for
        // the time labels at y = 232.
        double W = 760, H = 240, pad = 46, right = 46;
        // The last sample time sets the axis end and is clamped to at least 1 to avoid dividing by
        // zero.
        double tMax = System.Math.Max(1, s[s.Count - 1].T);
        // Null values count as 0, and 10% headroom is added with a floor of 1000 MHz; for example,
        // a P peak of 4200 with a base of 3000 gives 4620.
        double fMax = System.Math.Max(1000, new[] { s.Max(x => x.PMhz ?? 0), s.Max(x => x.EMhz ?? 0), baseMhz ?? 0 }.Max() * 1.1);
        // A zone peak of 85 gives 93.5; all-null or cool readings fall back to 60.
        double cMax = System.Math.Max(60, new[] { s.Max(x => x.ZoneC ?? 0), s.Max(x => x.GpuC ?? 0) }.Max() * 1.1);
        // Maps time linearly, so t = tMax/2 lands at 46 + 334 = 380.
        double X(double t) => pad + (W - pad - right) * t / tMax;
        // fMax maps to y = 14 and 0 MHz maps to y = 214, so higher values are drawn higher.
        double Y(double mhz) => 14 + (H - 40) * (1 - mhz / fMax);
        double Yc(double c) => 14 + (H - 40) * (1 - c / cMax);
        sb.Append("<h2>").Append(E(L.T("График"))).Append("</h2><svg class=\"chart\" viewBox=\"0 0 ")
          .Append(F(W)).Append(' ').Append(F(H)).Append("\" xmlns=\"http://www.w3.org/2000/svg\" font-family=\"Segoe UI, Arial\" font-size=\"11\">");
        // сетка и подписи осей
        for (int i = 0; i <= 4; i++)
        {
            // The five grid lines sit at y = 14, 64, 114, 164 and 214. The left labels show fMax
            // in GHz (4620 gives a top label of 4.6), and the right labels show the rounded
            // temperature.
            double yy = 14 + (H - 40) * i / 4;
            sb.Append("<line x1=\"").Append(F(pad)).Append("\" x2=\"").Append(F(W - right)).Append("\" y1=\"").Append(F(yy)).Append("\" y2=\"").Append(F(yy)).Append("\" stroke=\"#e6eaf2\"/>")
              .Append("<text x=\"").Append(F(pad - 6)).Append("\" y=\"").Append(F(yy + 4)).Append("\" text-anchor=\"end\" fill=\"#5a6478\">")
              .Append(F(fMax * (4 - i) / 4 / 1000)).Append("</text>")
              .Append("<text x=\"").Append(F(W - right + 6)).Append("\" y=\"").Append(F(yy + 4)).Append("\" fill=\"#7c3aed\">")
              .Append(F(System.Math.Round(cMax * (4 - i) / 4))).Append("</text>");
        }
        sb.Append("<text x=\"").Append(F(pad)).Append("\" y=\"").Append(F(H - 8)).Append("\" fill=\"#5a6478\">0 ").Append(E(L.T("с"))).Append("</text>")
          .Append("<text x=\"").Append(F(W - right)).Append("\" y=\"").Append(F(H - 8)).Append("\" text-anchor=\"end\" fill=\"#5a6478\">")
          .Append(F(tMax)).Append(' ').Append(E(L.T("с"))).Append("</text>");
        // The dashed base line is drawn only when a base frequency is given.
        if (baseMhz is { } b)
            sb.Append("<line x1=\"").Append(F(pad)).Append("\" x2=\"").Append(F(W - right)).Append("\" y1=\"").Append(F(Y(b))).Append("\" y2=\"").Append(F(Y(b)))
              .Append("\" stroke=\"#141a26\" stroke-dasharray=\"5 4\"/>");
        sb.Append(polyline(x => x.PMhz, Y, "#d9481f"));
        sb.Append(polyline(x => x.EMhz, Y, "#2f6fdf"));
        // Both temperature series use short dashes to set them apart from the solid frequency
        // lines.
        sb.Append(polyline(x => x.ZoneC, Yc, "#7c3aed", "stroke-dasharray=\"2 2\" "));
        sb.Append(polyline(x => x.GpuC, x => Yc(x), "#8a5a00", "stroke-dasharray=\"2 2\" "));
        sb.Append("</svg><div class=\"lg\">").Append(E(L.T("Слева — частота, ГГц; справа — температура, °C.")));
        // The P-core legend entry is written unconditionally, while the other entries appear only
        // when their series has at least one value.
        sb.Append("<i style=\"background:#d9481f\"></i>").Append(E(L.T("мощные ядра")));
        if (s.Any(x => x.EMhz != null)) sb.Append("<i style=\"background:#2f6fdf\"></i>").Append(E(L.T("экономичные ядра")));
        if (baseMhz != null) sb.Append("<i style=\"background:#141a26\"></i>").Append(E(L.T("базовая частота по данным производителя")));
        if (s.Any(x => x.ZoneC != null)) sb.Append("<i style=\"background:#7c3aed\"></i>").Append(E(L.T("датчик платы")));
        if (s.Any(x => x.GpuC != null)) sb.Append("<i style=\"background:#8a5a00\"></i>").Append(E(L.T("видеокарта")));
        sb.Append("</div>");

        // Uses the captured filtered list s and the X scale; y picks the frequency or temperature
        // scale.
        string polyline(System.Func<LoadSample, double?> get, System.Func<double, double> y, string color, string dash = "")
        {
            // Samples whose value is null are left out, so the remaining points are joined
            // directly across the gap; the Where filter guarantees that Value is present.
            var pts = s.Where(x => get(x) != null).Select(x => F(X(x.T)) + "," + F(y(get(x)!.Value))).ToList();
            // Returns an empty string for fewer than two points, so a single reading draws no
            // line.
            return pts.Count < 2 ? "" : $"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"2\" {dash}points=\"{string.Join(" ", pts)}\"/>";
        }
    }
}
