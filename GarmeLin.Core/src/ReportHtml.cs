/*
 * Builds one self-contained HTML page from a `Report` and an `Options` record by appending markup
 * to a single `StringBuilder` in a fixed order. The order is: workshop header, title and meta
 * line, optional QR block, verdict, section summary, optional before/after comparison and part
 * changes, then advice. After that come either the manual checks (client copy) or the full details
 * (technician copy), followed by photos and the footer. Each helper takes the shared builder and
 * appends its own block, so the call order in `Build` is the order on the page. Text values are
 * HTML-encoded through `E`, while image sources are appended unencoded and only after `IsImage`
 * accepts them.
 */
using System.Net;
using System.Text;

namespace GarmeLin.Core;

/// <summary>
/// HTML-версия отчёта. Отчёт одностраничный: все стили встроены, внешних файлов у него нет.
/// Логотип, QR-код и фото, если переданы, вкладываются как data-URI.
/// </summary>
public static class ReportHtml
{
    /// <summary>Печатная тема отчёта: светлая, без «кислотных» оттенков.</summary>
    internal const string Css = "body{font-family:\"Segoe UI Variable Text\",\"Segoe UI\",Arial,sans-serif;color:#141a26;background:#fff;margin:24px;font-size:14px;line-height:1.45}\r\nh1{font-size:23px;font-weight:800;margin:0 0 4px}h2{font-size:17px;font-weight:800;margin:22px 0 8px;border-bottom:2px solid #141a26;padding-bottom:4px}\r\nh3{font-size:15px;margin:14px 0 6px}.meta{color:#5a6478;margin-bottom:12px}\r\ntable{border-collapse:collapse;width:100%;margin:4px 0 10px}td,th{border-bottom:1px solid #dde3ed;padding:6px 8px;text-align:left;vertical-align:top}\r\nth{background:#eef1f7;font-weight:700}.lbl{color:#5a6478;font-size:12px;white-space:nowrap}\r\n.chip{display:inline-block;padding:1px 10px;border-radius:11px;font-size:12px;font-weight:700}\r\n.good{background:#dcf5e3;color:#16723a}.warn{background:#fff0cf;color:#8a5a00}.bad{background:#ffe1dc;color:#b42318}.none{background:#eaeef5;color:#5a6478}\r\n.adv{border:1px solid #dde3ed;border-radius:14px;padding:12px 14px;margin:8px 0;page-break-inside:avoid}\r\n.adv b{font-size:15px}.small{color:#5a6478;font-size:12px}.warnbox{color:#8a5a00}a{color:#d9481f}\r\n.foot{margin-top:28px;color:#5a6478;font-size:12px;border-top:1px solid #dde3ed;padding-top:8px}\r\n@media print{body{margin:10mm}h2{page-break-after:avoid}}";

    /// <summary>
    /// Null becomes an empty string, so nullable values can be passed straight in; every text value
    /// placed into markup goes through here.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Any stage value other than Intake and Handover gets the generic check label.
    /// </summary>
    public static string StageName(VisitStage s) => s switch
    {
        VisitStage.Intake => L.T("Приёмка в ремонт"),
        VisitStage.Handover => L.T("Выдача клиенту"),
        _ => L.T("Проверка"),
    };

    /// <summary>
    /// The returned names match the `.good`, `.warn`, `.bad` and `.none` rules in `Css`;
    /// `Grade.None` and any unlisted value fall to "none".
    /// </summary>
    private static string GradeClass(Grade g) => g switch
    {
        Grade.Good => "good",
        Grade.Warning => "warn",
        Grade.Bad => "bad",
        _ => "none",
    };

    private static string GradeWord(Grade g) => g switch
    {
        Grade.Good => L.T("в порядке"),
        Grade.Warning => L.T("внимание"),
        Grade.Bad => L.T("неисправно"),
        _ => L.T("сведения"),
    };

    /// <summary>
    /// Any confidence value not listed falls to the "check by hand" label, which is one of the
    /// words explained in the technician footer legend.
    /// </summary>
    private static string ConfWord(Confidence c) => c switch
    {
        Confidence.Measured => L.T("измерено"),
        Confidence.Vendor => L.T("по данным производителя"),
        Confidence.NotReported => L.T("не сообщается"),
        Confidence.NeedsAdmin => L.T("нужны права"),
        Confidence.Estimate => L.T("оценка"),
        _ => L.T("проверить руками"),
    };

    /// <summary>
    /// Изображение можно встраивать только из data-URI PNG или JPEG без кавычек, угловых
    /// скобок и пробелов. Всё остальное отклоняется.
    /// </summary>
    internal static bool IsImage(string? uri) =>
        uri is not null && (uri.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
            || uri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
        && uri.IndexOfAny(['"', '<', '>', '\'', ' ']) < 0;

    /// <summary>Шапка отчёта для сервиса: название, адрес, контакт и логотип.</summary>
    internal static void ShopHeader(StringBuilder sb, Workshop? shop)
    {
        // No workshop means no header block at all.
        if (shop is null)
            return;
        // Whitespace-only names count as unnamed, so a name of "  " prints no bold line.
        var named = !string.IsNullOrWhiteSpace(shop.Name);
        // The header needs either a name or an acceptable logo. A shop with only an address and
        // contact, for example, produces nothing, because the address alone does not open the
        // block.
        if (!named && !IsImage(shop.LogoDataUri))
            return;
        // Flex row with `space-between`: the text column sits on the left and the logo, if any, is
        // pushed to the right edge.
        sb.Append("<div style=\"display:flex;justify-content:space-between;align-items:flex-start;gap:16px;border-bottom:1px solid #e3e8ef;padding-bottom:10px;margin-bottom:12px\"><div>");
        if (named)
            sb.Append("<b style=\"font-size:16px\">").Append(E(shop.Name)).Append("</b><br>");
        if (!string.IsNullOrWhiteSpace(shop.Address))
            sb.Append(E(shop.Address)).Append("<br>");
        if (!string.IsNullOrWhiteSpace(shop.Contact))
            sb.Append(E(shop.Contact));
        sb.Append("</div>");
        // The logo goes into the `src` attribute unencoded, so this check is what keeps double
        // quotes and angle brackets out of the attribute value.
        if (IsImage(shop.LogoDataUri))
            sb.Append("<img src=\"").Append(shop.LogoDataUri)
              .Append("\" style=\"max-height:70px;max-width:220px\" alt=\"\">");
        sb.Append("</div>");
    }

    /// <summary>Данные сервиса для отчёта: название мастерской, адрес, контакт и логотип.</summary>
    public sealed record Workshop(string Name, string Address, string Contact, string LogoDataUri);

    /// <summary>
    /// `Diff` and `PartChanges` distinguish null from empty: null omits the block, while an empty
    /// list prints a "no changes" sentence. `Photos` that are null or empty omit the section.
    /// </summary>
    public sealed record Options(bool ForClient, VisitStage Stage, string? Technician,
        string? Serial, DateTime TimeLocal, List<DiffRow>? Diff = null,
        DateTime? DiffSinceLocal = null, Workshop? Shop = null, string? Code = null,
        List<string>? Photos = null, List<string>? PartChanges = null,
        string? VerifyUrl = null, string? Edition = null);

    public static string Build(Report r, Options o)
    {
        var sb = new StringBuilder();
        // The machine description is the `Summary` of the section whose `Id` is "system". If that
        // section is missing, the title ends with the dash and nothing after it.
        var machine = r.Sections.FirstOrDefault(s => s.Id == "system")?.Summary ?? "";
        // `Css` is inserted unencoded inside the `style` element; only the language code and title
        // text are encoded.
        sb.Append("<!doctype html><html lang=\"").Append(E(L.Lang)).Append("\"><head><meta charset=\"utf-8\"><title>").Append(E(L.T("Отчёт о проверке компьютера") + " — " + machine)).Append("</title><style>").Append(Css).Append("</style></head><body>");

        ShopHeader(sb, o.Shop);
        sb.Append("<h1>").Append(E(L.T("Отчёт о проверке компьютера"))).Append("</h1>");
        sb.Append("<div class=\"meta\">").Append(E(machine));
        // `Serial` is checked only for null, so an empty serial still prints the label, unlike
        // `Technician` and `Edition`, which skip blank values.
        if (o.Serial is not null)
            sb.Append(" · ").Append(E(L.T("Серийный номер"))).Append(": ").Append(E(o.Serial));
        // The time uses the fixed pattern `HH:mm`, for example 14:05 for five past two in the
        // afternoon.
        sb.Append("<br>").Append(E(StageName(o.Stage))).Append(" · ")
          .Append(E(Text.Date(o.TimeLocal))).Append(' ').Append(o.TimeLocal.ToString("HH:mm"));
        if (!string.IsNullOrWhiteSpace(o.Technician))
            sb.Append(" · ").Append(E(L.T("Мастер"))).Append(": ").Append(E(o.Technician));
        if (!string.IsNullOrWhiteSpace(o.Edition))
            sb.Append(" · ").Append(E(o.Edition));
        // `Code` is checked only for null and is shown in bold on its own line.
        if (o.Code is not null)
            sb.Append("<br>").Append(E(L.T("Код отчёта"))).Append(": <b>")
              .Append(E(o.Code)).Append("</b>");
        sb.Append("</div>");

        // QR отчёта: клиент наводит камеру телефона и открывает адрес проверки. Адрес
        // указан рядом — его же можно ввести вручную.
        if (o.VerifyUrl is not null)
        {
            // The QR result must also pass `IsImage`; if it does not, the whole block is skipped,
            // including the printed verification address.
            var qr = ReportProof.QrDataUri(o.VerifyUrl);
            if (IsImage(qr))
                sb.Append("<div style=\"display:flex;gap:12px;align-items:center;margin:0 0 12px\">")
                  .Append("<img src=\"").Append(qr)
                  .Append("\" alt=\"\" style=\"width:96px;height:96px\"><div class=\"small\">")
                  .Append(E(L.T("Проверить подлинность отчёта: наведите камеру телефона на код или откройте ссылку")))
                  .Append("<br><b>").Append(E(o.VerifyUrl))
                  .Append("</b></div></div>");
        }
        // The verdict follows the header and QR block and comes before any section content.
        sb.Append("<p style=\"font-size:16px;font-weight:600\">").Append(E(r.Verdict)).Append("</p>");

        // The summary table always appears, even when the report has no sections (then it is an
        // empty table under the heading).
        Summary(sb, r);
        // The comparison block sits between the summary and the part changes, and only when a diff
        // list was supplied.
        if (o.Diff is not null) Compare(sb, o.Diff, o.DiffSinceLocal);
        if (o.PartChanges is not null)
        {
            // Детали с прошлого визита: замена дисков, памяти, батареи или матрицы.
            sb.Append("<h2>").Append(E(L.T("Детали с прошлого визита"))).Append("</h2>");
            // An empty list still prints the heading, followed by a sentence saying the parts are
            // unchanged.
            if (o.PartChanges.Count == 0)
                sb.Append("<p>").Append(E(L.T(
                    "Диски, планки памяти, батарея и матрица — те же, что при прошлом визите."))).Append("</p>");
            else
            {
                sb.Append("<ul>");
                foreach (var c in o.PartChanges)
                    sb.Append("<li>").Append(E(c)).Append("</li>");
                sb.Append("</ul>");
            }
        }
        // Advice is shown on both copies; `ForClient` only hides the technical line inside each
        // card.
        Advice(sb, r, o.ForClient);
        // The client copy gets just the graded manual checks, while the technician copy gets every
        // section's items and groups, which includes the manual section.
        if (o.ForClient) ManualChecksBlock(sb, r);
        else Details(sb, r);

        // Фото состояния: встраиваются только допустимые data-URI изображений.
        if (o.Photos is { Count: > 0 })
        {
            sb.Append("<h2>").Append(E(L.T("Фото состояния"))).Append("</h2><div>");
            // Rejected photos are dropped silently; if all of them fail, the heading and an empty
            // `div` still appear.
            foreach (var uri in o.Photos.Where(IsImage))
                sb.Append("<img src=\"").Append(uri)
                  .Append("\" style=\"max-width:48%;margin:0 1% 8px 0;border:1px solid #cdd3db;border-radius:6px\" alt=\"\">");
            sb.Append("</div>");
        }

        sb.Append("<p class=\"small\" style=\"margin-top:20px\">")
          .Append(E(L.T("Программа GarmeLin читает только сведения об оборудовании и журналы Windows. Личные файлы, фотографии, документы, пароли и переписку она не открывает.")))
          .Append("</p>");
        // The client footer carries a disclaimer, while the technician footer explains the
        // confidence labels produced by `ConfWord`.
        sb.Append("<div class=\"foot\">")
          .Append(E(o.ForClient
              ? L.T("Отчёт составлен программой диагностики GarmeLin по сведениям, которые сообщает сам компьютер, и по проверкам мастера. Физические повреждения, которые не видны снаружи, программа не определяет.")
              : L.T("Метки: «измерено» — прочитано с устройства; «по данным производителя» — из справочника с источником; «не сообщается» — устройство не даёт значения; «нужны права» — Windows отдаёт только с правами администратора; «проверить руками» — программно узнать нельзя."))).Append("<br>GarmeLin</div></body></html>");
        return sb.ToString();
    }

    internal static void Summary(StringBuilder sb, Report r)
    {
        // One row per section: title, summary text and a coloured chip with the grade word.
        sb.Append("<h2>").Append(E(L.T("Итог по разделам"))).Append("</h2><table>");
        foreach (var sec in r.Sections)
            sb.Append("<tr><td>").Append(E(sec.Title)).Append("</td><td>").Append(E(sec.Summary))
              .Append("</td><td><span class=\"chip ").Append(GradeClass(sec.Grade)).Append("\">")
              .Append(E(GradeWord(sec.Grade))).Append("</span></td></tr>");
        sb.Append("</table>");
    }

    private static void Compare(StringBuilder sb, List<DiffRow> diff, DateTime? since)
    {
        sb.Append("<h2>").Append(E(L.T("Было / стало"))).Append("</h2>");
        // The date of the earlier intake is printed only when one is supplied; the heading is
        // printed regardless.
        if (since is { } d)
            sb.Append("<div class=\"small\">").Append(E(L.T("Сравнение с приёмкой от ")))
              .Append(E(Text.Date(d))).Append("</div>");
        // With no differences, a single sentence follows the heading and no table is opened.
        if (diff.Count == 0)
        {
            sb.Append("<p>").Append(E(L.T("Изменений по сравнению с приёмкой нет."))).Append("</p>");
            return;
        }
        sb.Append("<table><tr><th>").Append(E(L.T("Раздел"))).Append("</th><th>").Append(E(L.T("Что"))).Append("</th><th>").Append(E(L.T("Было"))).Append("</th><th>").Append(E(L.T("Стало"))).Append("</th></tr>");
        foreach (var c in diff)
            sb.Append("<tr><td>").Append(E(c.Section)).Append("</td><td>").Append(E(c.Title))
              .Append("</td><td>").Append(E(c.Before)).Append("</td><td>").Append(E(c.After)).Append("</td></tr>");
        sb.Append("</table>");
    }

    private static void Advice(StringBuilder sb, Report r, bool forClient)
    {
        // Advice is split by level, keeping the original order within each list. Everything except
        // NotNeeded is shown first; NotNeeded items follow under their own heading.
        var recommended = r.Advice.Where(a => a.Level != AdviceLevel.NotNeeded).ToList();
        sb.Append("<h2>").Append(E(L.T("Что сделать"))).Append("</h2>");
        // The "nothing to advise" sentence appears only when there are no advice items other than
        // NotNeeded ones; the NotNeeded list can still follow it.
        if (recommended.Count == 0)
            sb.Append("<p>").Append(E(L.T("Замен и улучшений, которые программа может обоснованно посоветовать, нет."))).Append("</p>");
        foreach (var a in recommended)
            AdviceCard(sb, a, forClient);

        var extra = r.Advice.Where(a => a.Level == AdviceLevel.NotNeeded).ToList();
        // The second heading is omitted entirely when there are no NotNeeded items.
        if (extra.Count == 0) return;
        sb.Append("<h2>").Append(E(L.T("Менять не нужно или нельзя"))).Append("</h2>");
        foreach (var a in extra)
            AdviceCard(sb, a, forClient);
    }

    private static void AdviceCard(StringBuilder sb, Advice a, bool forClient)
    {
        // Required is shown red, Recommended amber and Optional green; NotNeeded and any other
        // level get the neutral chip.
        var cls = a.Level switch { AdviceLevel.Required => "bad", AdviceLevel.Recommended => "warn", AdviceLevel.Optional => "good", _ => "none" };
        sb.Append("<div class=\"adv\"><span class=\"chip ").Append(cls).Append("\">")
          .Append(E(ReportText.LevelName(a.Level))).Append("</span> <b>").Append(E(a.Title)).Append("</b><br>")
          .Append(E(a.Suggestion)).Append("<br><span class=\"small\">").Append(E(L.T("Почему"))).Append(": ").Append(E(a.Why)).Append("</span>");
        // The current value, confidence label and optional source go only into the technician
        // copy.
        if (!forClient)
        {
            sb.Append("<br><span class=\"small\">").Append(E(L.T("Сейчас"))).Append(": ").Append(E(a.Now))
              .Append(" · ").Append(E(ConfWord(a.Confidence)));
            if (a.Source is not null) sb.Append(" · ").Append(E(L.T("Источник: "))).Append(E(a.Source));
            sb.Append("</span>");
        }
        // A warning, when present, is shown on both copies.
        if (a.Warning is not null)
            sb.Append("<br><span class=\"warnbox\">").Append(E(a.Warning)).Append("</span>");
        sb.Append("</div>");
    }

    private static void ManualChecksBlock(StringBuilder sb, Report r)
    {
        // Only items of the section whose `Id` is "manual" and whose grade is not None are listed.
        // A missing section yields an empty list, and the block is skipped.
        var manual = r.Sections.FirstOrDefault(s => s.Id == "manual")?.Items
            .Where(i => i.Grade != Grade.None).ToList() ?? new List<Item>();
        if (manual.Count == 0) return;
        sb.Append("<h2>").Append(E(L.T("Ручные проверки"))).Append("</h2><table>");
        foreach (var i in manual)
            sb.Append("<tr><td>").Append(E(i.Title)).Append("</td><td><span class=\"chip ")
              .Append(GradeClass(i.Grade)).Append("\">").Append(E(i.Value)).Append("</span></td></tr>");
        sb.Append("</table>");
    }

    private static void Details(StringBuilder sb, Report r)
    {
        sb.Append("<h2>").Append(E(L.T("Подробно"))).Append("</h2>");
        foreach (var sec in r.Sections)
        {
            // Each section opens a table of its items, then a caption and table per group;
            // sections without items still emit an empty table.
            sb.Append("<h3>").Append(E(sec.Title)).Append("</h3><table>");
            foreach (var it in sec.Items) Row(sb, it);
            sb.Append("</table>");
            foreach (var grp in sec.Groups)
            {
                sb.Append("<div class=\"small\"><b>").Append(E(grp.Title)).Append("</b></div><table>");
                foreach (var it in grp.Items) Row(sb, it);
                sb.Append("</table>");
            }
        }
    }

    internal static void Row(StringBuilder sb, Item i)
    {
        // The title column is fixed at 34% width so values line up across tables.
        sb.Append("<tr><td style=\"width:34%\">").Append(E(i.Title)).Append("</td><td>");
        // Graded values are wrapped in a coloured chip; items with `Grade.None` are printed as
        // plain text.
        if (i.Grade != Grade.None)
            sb.Append("<span class=\"chip ").Append(GradeClass(i.Grade)).Append("\">").Append(E(i.Value)).Append("</span>");
        else sb.Append(E(i.Value));
        if (i.Source is not null) sb.Append("<br><span class=\"small\">").Append(E(L.T("Источник: "))).Append(E(i.Source)).Append("</span>");
        // The third column always carries the confidence label, styled as a non-wrapping grey
        // label.
        sb.Append("</td><td class=\"lbl\">").Append(E(ConfWord(i.Confidence))).Append("</td></tr>");
    }
}
