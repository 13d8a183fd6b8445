/*
 * Builds standalone HTML pages for printing a repair order: an intake form, a handover form and a
 * European repair information form. Each public method starts with Start, which writes the head,
 * shared styles, workshop header and title line, then appends its sections and closes the body
 * itself. Label-value sections are two-column grids filled by Row, which drops empty values; all
 * order and shop text is HTML-encoded through E.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace GarmeLin.Core;

/// <summary>Print pages for a repair order. Plain HTML that any browser prints.</summary>
public static class OrderHtml
{
    /// <summary>
    /// Appended after the base styles in Start. Row always emits a label div followed by a value
    /// div, so the odd grid children are labels beside a fixed 190px column. Boxes are kept whole
    /// on a printed page; .cb draws the square Check ticks.
    /// </summary>
    const string FormCss =
        ".grid{display:grid;grid-template-columns:190px 1fr;gap:4px 14px;margin:6px 0 12px}.grid div:nth-child(odd){color:#4a5363}\r\n" +
        ".box{border:1px solid #cdd3db;border-radius:8px;padding:10px 12px;margin:10px 0;page-break-inside:avoid}\r\n" +
        ".cb{display:inline-block;width:12px;height:12px;border:1.5px solid #14181f;margin-right:7px;vertical-align:-1px;text-align:center;line-height:11px;font-size:11px}\r\n" +
        ".sign{display:flex;gap:40px;margin-top:46px}.sign div{flex:1;border-top:1px solid #14181f;padding-top:4px;color:#4a5363;font-size:12px}";

    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Whole amounts lose their decimals and others keep two, then the point becomes a comma unless
    /// the language is English: 150 gives 150, 150.5 gives 150,50. A blank currency adds nothing;
    /// otherwise it is trimmed and follows a space.
    /// </summary>
    public static string Money(decimal v, string currency)
    {
        var n = v.ToString(v == decimal.Truncate(v) ? "0" : "0.00", CultureInfo.InvariantCulture);
        if (L.Lang != "en") n = n.Replace('.', ',');
        return n + (string.IsNullOrWhiteSpace(currency) ? "" : " " + currency.Trim());
    }

    /// <summary>
    /// Returns the builder with the body open; callers append their sections and must close body
    /// and html themselves.
    /// </summary>
    static StringBuilder Start(string title, Order o, ReportHtml.Workshop? shop,
                               DateTime nowLocal)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"").Append(E(L.Lang)).Append("\"><head><meta charset=\"utf-8\">")
          .Append("<title>").Append(E(title + " " + o.Number)).Append("</title><style>")
          .Append("body{font-family:\"Segoe UI Variable Text\",\"Segoe UI\",Arial,sans-serif;color:#141a26;background:#fff;margin:24px;font-size:14px;line-height:1.45}\r\n" +
                  "h1{font-size:23px;font-weight:800;margin:0 0 4px}h2{font-size:17px;font-weight:800;margin:22px 0 8px;border-bottom:2px solid #141a26;padding-bottom:4px}\r\n" +
                  "h3{font-size:15px;margin:14px 0 6px}.meta{color:#5a6478;margin-bottom:12px}\r\n" +
                  "table{border-collapse:collapse;width:100%;margin:4px 0 10px}td,th{border-bottom:1px solid #dde3ed;padding:6px 8px;text-align:left;vertical-align:top}\r\n" +
                  "th{background:#eef1f7;font-weight:700}.lbl{color:#5a6478;font-size:12px;white-space:nowrap}\r\n" +
                  ".chip{display:inline-block;padding:1px 10px;border-radius:11px;font-size:12px;font-weight:700}\r\n" +
                  ".good{background:#dcf5e3;color:#16723a}.warn{background:#fff0cf;color:#8a5a00}.bad{background:#ffe1dc;color:#b42318}.none{background:#eaeef5;color:#5a6478}\r\n" +
                  ".adv{border:1px solid #dde3ed;border-radius:14px;padding:12px 14px;margin:8px 0;page-break-inside:avoid}\r\n" +
                  ".adv b{font-size:15px}.small{color:#5a6478;font-size:12px}.warnbox{color:#8a5a00}a{color:#d9481f}\r\n" +
                  ".foot{margin-top:28px;color:#5a6478;font-size:12px;border-top:1px solid #dde3ed;padding-top:8px}\r\n" +
                  "@media print{body{margin:10mm}h2{page-break-after:avoid}}")
          .Append(FormCss)
          .Append("</style></head><body>");
        // The workshop block goes above the title; shop may be null and is passed on as it is.
        ReportHtml.ShopHeader(sb, shop);
        // The meta line stamps the order number with the time the page is generated, not any of
        // the order's own dates.
        sb.Append("<h1>").Append(E(title)).Append("</h1>")
          .Append("<div class=\"meta\">").Append(E(L.T("Заказ"))).Append(" <b>")
          .Append(E(o.Number)).Append("</b> · ").Append(E(Text.Date(nowLocal)))
          .Append(' ').Append(nowLocal.ToString("HH:mm")).Append("</div>");
        return sb;
    }

    static void Row(StringBuilder sb, string label, string? value)
    {
        // A blank value skips both label and value, so the grid's pairs stay in step and no bare
        // label is left.
        if (string.IsNullOrWhiteSpace(value)) return;
        // Encoding runs before newlines become <br>, so the inserted tags stay markup while any
        // tags inside the value show as text.
        sb.Append("<div>").Append(E(label)).Append("</div><div>")
          .Append(E(value).Replace("\n", "<br>")).Append("</div>");
    }

    static void Client(StringBuilder sb, Order o)
    {
        sb.Append("<h2>").Append(E(L.T("Клиент и компьютер"))).Append("</h2><div class=\"grid\">");
        Row(sb, L.T("Клиент"), o.ClientName);
        Row(sb, L.T("Телефон"), o.ClientPhone);
        Row(sb, L.T("Электронная почта"), o.ClientEmail);
        Row(sb, L.T("Компьютер"), o.Device);
        Row(sb, L.T("Серийный номер"), o.Serial);
        sb.Append("</div>");
    }

    static void Check(StringBuilder sb, bool on, string text)
        => sb.Append("<div><span class=\"cb\">").Append(on ? "✓" : "").Append("</span>")
             .Append(E(text)).Append("</div>");

    /// <summary>
    /// Joins the non-blank Kind and Where with a dash; Kind alone gives just Kind, and null comes
    /// back only when both are blank, which callers use to tell unnamed defects.
    /// </summary>
    static string? DefectTitle(Defect d)
    {
        var parts = new[] { d.Kind, d.Where }.Where(s => !string.IsNullOrWhiteSpace(s));
        var t = string.Join(" — ", parts);
        return t.Length > 0 ? t : null;
    }

    /// <summary>Reception form with the customer's and the shop's signatures.</summary>
    public static string Intake(Order o, ReportHtml.Workshop? shop, string currency,
                                DateTime nowLocal,
                                Func<string, byte[]?>? photo = null)
    {
        var sb = Start(L.T("Приём компьютера в ремонт"), o, shop, nowLocal);
        Client(sb, o);

        sb.Append("<h2>").Append(E(L.T("Что сдано"))).Append("</h2><div class=\"grid\">");
        Row(sb, L.T("Неисправность со слов клиента"), o.Complaint);
        // Only null falls back to the computer-only label; an empty or blank string makes Row drop
        // the line.
        Row(sb, L.T("Сдано вместе с компьютером"), o.Accessories ?? L.T("только компьютер"));
        Row(sb, L.T("Внешний вид при приёме"), o.Condition);
        Row(sb, L.T("Проверки программой"),
            o.ReportCodes.Count > 0 ? string.Join(", ", o.ReportCodes) : null);
        sb.Append("</div>");

        // Defects marked at reception, with their JPEG photos embedded.
        var marked = o.Defects.Where(d => DefectTitle(d) is not null ||
                                          !string.IsNullOrWhiteSpace(d.Note) ||
                                          d.Photos.Count > 0).ToList();
        // A defect is listed if it has a title, a note or at least one photo; numbering starts at
        // 1 in stored order.
        if (marked.Count > 0)
        {
            sb.Append("<h2>").Append(E(L.T("Дефекты и особенности при приёме"))).Append("</h2>");
            for (var i = 0; i < marked.Count; i++)
            {
                var d = marked[i];
                sb.Append("<div class=\"box\"><b>").Append(i + 1).Append(". ")
                  .Append(E(DefectTitle(d) ?? L.T("Без названия"))).Append("</b>");
                if (!string.IsNullOrWhiteSpace(d.Note))
                    sb.Append("<br>").Append(E(d.Note).Replace("\n", "<br>"));
                // Ids are resolved through the optional loader; with no loader every result is
                // null. Only arrays over two bytes starting with the JPEG start-of-image marker
                // are kept, since the data URI declares image/jpeg.
                var pics = d.Photos.Select(id => photo?.Invoke(id))
                                   .Where(b => b is { Length: > 2 } && b[0] == 0xFF && b[1] == 0xD8).ToList();
                // When a defect has photos but none could be loaded, only their count is printed.
                if (pics.Count > 0)
                {
                    sb.Append("<div style=\"margin-top:8px\">");
                    // Each photo is inlined as base64, so the page prints without the photo
                    // folder; three fit on a line at 31% width.
                    foreach (var b in pics)
                        sb.Append("<img src=\"data:image/jpeg;base64,")
                          .Append(Convert.ToBase64String(b!))
                          .Append("\" style=\"max-width:31%;max-height:220px;margin:0 1% 6px 0;")
                          .Append("border:1px solid #cdd3db;border-radius:6px\" alt=\"\">");
                    sb.Append("</div>");
                }
                else if (d.Photos.Count > 0)
                    sb.Append("<div class=\"small\">")
                      .Append(E(L.F("фото: {0} (хранятся в мастерской)", d.Photos.Count)))
                      .Append("</div>");
                sb.Append("</div>");
            }
        }

        sb.Append("<div class=\"box\"><b>").Append(E(L.T("Данные на диске")))
          .Append("</b><br>").Append(E(L.T(
              "Клиенту объяснено: при ремонте данные на диске могут пропасть, поэтому до ремонта нужна их копия."))).Append("<div style=\"margin-top:6px\">");
        // Backup holds one answer, so at most one box is ticked; any other value leaves all three
        // empty.
        Check(sb, o.Backup == BackupAnswer.ClientHasCopy,
              L.T("Клиент сохранил копию своих данных"));
        Check(sb, o.Backup == BackupAnswer.NotNeeded,
              L.T("Копия данных клиенту не нужна"));
        Check(sb, o.Backup == BackupAnswer.CopyRequested,
              L.T("Клиент просит сделать копию данных (отдельная работа)"));
        sb.Append("</div></div>");

        sb.Append("<div class=\"box\"><b>").Append(E(L.T("Цена"))).Append("</b><br>");
        // With a price limit, work up to that amount is stated as pre-approved, formatted by
        // Money; without one, the text says the price is agreed before the repair.
        sb.Append(E(o.PriceLimit is { } limit
            ? L.F("Работы на сумму до {0} выполняются без дополнительного согласования. "
                + "Если ремонт обойдётся дороже, мастерская сначала свяжется с клиентом.",
                Money(limit, currency))
            : L.T("Перед ремонтом мастерская согласует цену с клиентом.")));
        sb.Append("</div>");

        sb.Append("<p class=\"small\">").Append(E(L.T(
            "Контактные данные клиента используются только для связи по этому ремонту.")))
          .Append("</p>");
        sb.Append("<div class=\"sign\"><div>").Append(E(L.T("Подпись клиента")))
          .Append("</div><div>").Append(E(L.T("Подпись мастерской"))).Append("</div></div>");
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>Handover form: the computer is returned after repair or without it.</summary>
    public static string Handover(Order o, ReportHtml.Workshop? shop, string currency,
                                  int claimMonths, DateTime nowLocal)
    {
        // Refused gets the return-without-repair title; every other status, not only Issued, gets
        // the after-repair title.
        var sb = Start(o.Status == OrderStatus.Refused
                           ? L.T("Возврат компьютера без ремонта")
                           : L.T("Выдача компьютера после ремонта"),
                       o, shop, nowLocal);
        Client(sb, o);

        sb.Append("<h2>").Append(E(L.T("Что сделано"))).Append("</h2><div class=\"grid\">");
        Row(sb, L.T("Принят"), Text.Date(o.CreatedUtc.ToLocalTime()));
        Row(sb, L.T("Неисправность со слов клиента"), o.Complaint);
        // Only defect titles are listed; notes, photos and unnamed defects from the intake are
        // left out.
        var defects = o.Defects.Select(DefectTitle).Where(t => t is not null).ToList();
        Row(sb, L.T("Отмечено при приёме"),
            defects.Count > 0 ? string.Join("; ", defects) : null);
        Row(sb, L.T("Выполненные работы"), o.Work);
        Row(sb, L.T("Цена"), o.Price is { } pr ? Money(pr, currency) : null);
        Row(sb, L.T("Проверки программой"),
            o.ReportCodes.Count > 0 ? string.Join(", ", o.ReportCodes) : null);
        Row(sb, L.T("Сдано вместе с компьютером"), o.Accessories ?? L.T("только компьютер"));
        // The deadline counts from the day the page is made, not from IssuedUtc; AddMonths clamps
        // to the month's end, so 31 January plus one month gives the last day of February. Refused
        // orders and a claimMonths of 0 or less print none.
        if (o.Status != OrderStatus.Refused && claimMonths > 0)
            Row(sb, L.T("Претензии по выполненной работе принимаются до"),
                Text.Date(nowLocal.Date.AddMonths(claimMonths)));
        sb.Append("</div>");

        sb.Append("<p>").Append(E(L.T(
            "Компьютер и сданные вместе с ним вещи получены.")))
          .Append("</p>");
        sb.Append("<div class=\"sign\"><div>").Append(E(L.T("Подпись клиента")))
          .Append("</div><div>").Append(E(L.T("Подпись мастерской"))).Append("</div></div>");
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>European Repair Information Form.</summary>
    public static string EuRepairForm(Order o, ReportHtml.Workshop? shop, string currency,
                                      DateTime nowLocal)
    {
        var sb = Start(L.T("Европейский бланк информации о ремонте"), o, shop, nowLocal);
        sb.Append("<h2>").Append(E(L.T("Часть I. Мастерская"))).Append("</h2><div class=\"grid\">");
        // Dashes keep these rows visible without a workshop, since Row drops only blank values.
        Row(sb, L.T("Мастерская"), shop?.Name ?? "—");
        Row(sb, L.T("Адрес"), shop?.Address ?? "—");
        Row(sb, L.T("Телефон, электронная почта"), shop?.Contact ?? "—");
        sb.Append("</div><h2>").Append(E(L.T("Часть II. Ремонт"))).Append("</h2><div class=\"grid\">");
        // Gives the device and the labelled serial separated by a comma, or a dash when both are
        // blank.
        Row(sb, L.T("Что ремонтируется"), Join(o.Device,
            !string.IsNullOrWhiteSpace(o.Serial) ? L.T("серийный номер") + " " + o.Serial : null));
        Row(sb, L.T("Неисправность"), o.Complaint ?? "—");
        Row(sb, L.T("Предлагаемый ремонт"), o.ProposedRepair ?? "—");
        // With QuoteIsMaximum the quote is a ceiling on the charge for work actually done;
        // otherwise a fixed price; no quote prints a dash.
        Row(sb, L.T("Цена ремонта"), o.QuotePrice is { } q
            ? o.QuoteIsMaximum ? L.F("по фактически выполненным работам, но не больше {0}", Money(q, currency))
                               : Money(q, currency)
            : "—");
        Row(sb, L.T("Срок ремонта"), o.RepairDays is { } days ? L.F("{0} дн.", days) : "—");
        // The replacement's cost is appended after a comma only when a replacement is offered.
        Row(sb, L.T("Замена на время ремонта"), o.ReplacementDevice
            ? L.T("да") + (o.ReplacementCost is { } rc ? ", " + Money(rc, currency) : "")
            : L.T("нет"));
        Row(sb, L.T("Где сдаётся компьютер"), shop?.Address ?? "—");
        Row(sb, L.T("Дополнительные услуги"), o.ExtraServices ?? L.T("нет"));
        // Today plus 30 days, matching the 30-day promise in the note below; the two must change
        // together.
        Row(sb, L.T("Бланк действует до"), Text.Date(nowLocal.Date.AddDays(30)));
        // No fallback, so a blank ExtraInfo leaves the row out.
        Row(sb, L.T("Дополнительно"), o.ExtraInfo);
        sb.Append("</div><p class=\"small\">").Append(E(L.T(
            "Мастерская не меняет указанные условия ремонта 30 дней со дня выдачи бланка. Бланк выдаётся бесплатно.")))
          .Append("</p>");
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Drops blank parts and falls back to a dash: ("Laptop", null) gives Laptop, (null, null)
    /// gives —.
    /// </summary>
    static string Join(params string?[] parts) =>
        string.Join(", ", parts.Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>().DefaultIfEmpty("—"));
}
