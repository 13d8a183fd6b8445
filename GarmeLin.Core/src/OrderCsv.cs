/*
 * Turns orders and check histories into semicolon-separated spreadsheet text with CRLF line ends
 * and every cell in double quotes. Build and Checks each write a translated header, sort rows by
 * time ascending and pass each value through Q, or Phone for the client's phone, after D and M
 * format dates and amounts.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GarmeLin.Core;

public static class OrderCsv
{
    /// <summary>
    /// Null gives an empty cell. A value starting with =, +, -, @, tab or CR gets a leading
    /// apostrophe so a spreadsheet shows it as text rather than evaluating it; quotes are doubled
    /// and line breaks become spaces so each record stays on one line.
    /// </summary>
    static string Q(string? s)
    {
        s ??= "";
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
    }
    /// <summary>
    /// A phone-like value such as +49 (30) 123 is written as the text formula ="..." so the plus
    /// sign and leading zeros survive; the pattern admits no quotes, so nothing needs escaping.
    /// Anything else goes through Q.
    /// </summary>
    static string Phone(string? s)
        => s is not null && Regex.IsMatch(s, @"^\+?[0-9 ()/.\-]{3,30}\z") ? "\"=\"\"" + s + "\"\"\"" : Q(s);
    static string D(DateTime? utc)
        => utc?.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// German format without grouping: 1234.5 becomes 1234,50.
    /// </summary>
    static string M(decimal? v)
        => v?.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")) ?? "";

    /// <summary>Table of orders, oldest first.</summary>
    public static string Build(IEnumerable<Order> orders, bool withClient)
    {
        var cols = new List<string> { L.T("Номер"), L.T("Принят"), L.T("Состояние") };
        if (withClient) cols.AddRange(new[] { L.T("Клиент"), L.T("Телефон"), L.T("Почта") });
        cols.AddRange(new[] { L.T("Компьютер"), L.T("Серийный номер"), L.T("Жалоба"),
            L.T("Работа"), L.T("Цена"), L.T("Выдан") });

        var sb = new StringBuilder();
        sb.Append(string.Join(";", cols.Select(Q))).Append("\r\n");

        foreach (var o in orders.OrderBy(o => o.CreatedUtc))
        {
            var v = new List<string>
            {
                Q(o.Number), Q(D(o.CreatedUtc)), Q(OrderStore.StatusName(o.Status)),
            };
            if (withClient) v.AddRange(new[] { Q(o.ClientName), Phone(o.ClientPhone), Q(o.ClientEmail) });
            v.AddRange(new[] { o.Device, o.Serial, o.Complaint, o.Work, M(o.Price), D(o.IssuedUtc) }.Select(Q));
            sb.Append(string.Join(";", v)).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Log of checks. Checks with the same serial number are compared for part changes.</summary>
    public static string Checks(IEnumerable<Sighting> history)
    {
        var rows = history.OrderBy(h => h.TimeUtc).ToList();
        var sb = new StringBuilder();
        sb.Append(string.Join(";", new[]
        {
            L.T("Дата"), L.T("Время"), L.T("Компьютер"), L.T("Серийный номер"),
            L.T("Замены деталей с прошлой проверки"),
        }.Select(Q))).Append("\r\n");

        // Latest sighting per serial, so each row is compared with the previous check of the same
        // computer; a serial's first check, and any row without a serial, gets an empty hint.
        var last = new Dictionary<string, Sighting>();
        foreach (var h in rows)
        {
            var hint = "";
            if (h.Serial is not null)
            {
                if (last.TryGetValue(h.Serial, out var prev))
                    hint = string.Join("; ", PartPrints.Compare(prev.Parts, h.Parts));
                last[h.Serial] = h;
            }
            var t = h.TimeUtc.ToLocalTime();
            var values = new[]
            {
                t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                t.ToString("HH:mm", CultureInfo.InvariantCulture),
                h.Model ?? "", h.Serial ?? "", hint,
            };
            sb.Append(string.Join(";", values.Select(Q))).Append("\r\n");
        }
        return sb.ToString();
    }
}
