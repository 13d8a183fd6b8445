/*
 * Parses typed amounts and claim months, checks links and currency codes, turns exceptions into a
 * sentence for the user, weeds out firmware placeholder values, and formats sizes, numbers, dates
 * and counted words. Number formatting and plural rules are picked from L.Lang on each call, so a
 * language change takes effect at once without any cached state.
 */
namespace GarmeLin.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// String handling the rest of the app shares.
/// </summary>
public static class Text
{
    /// <summary>
    /// Group 1 is the sign, group 2 the whole part (dot-grouped thousands tried first, then plain
    /// digits), group 3 a comma or dot with one or two decimals; so "12.995" reads as 12995 while
    /// "12.99" reads as 12.99.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex MoneyRx = new(@"^(-?)(\d{1,3}(?:\.\d{3})+|\d+)([.,]\d{1,2})?$");

    /// <summary>Accepts "12 995,55", "12.995,55", "12 995" and so on. Nothing else.</summary>
    public static bool TryMoney(string? text, out decimal value)
    {
        value = 0;
        // Null becomes empty and fails the match; ordinary, no-break and narrow no-break spaces
        // go, so "12 995,55" becomes "12995,55".
        string s = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
        var m = MoneyRx.Match(s);
        if (!m.Success) return false;
        string whole = m.Groups[2].Value.Replace(".", "");
        string frac  = m.Groups[3].Success ? "." + m.Groups[3].Value[1..] : "";
        // Rebuilt in invariant form, e.g. "-12.995,55" becomes "-12995.55"; on any failure value
        // is left at 0.
        return decimal.TryParse(m.Groups[1].Value + whole + frac, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// What went wrong, in a sentence meant for a person asking why something did not happen.
    /// </summary>
    public static string ErrorReason(this Exception ex) => ex switch
    {
        Problem e => e.Message,
        InvalidOperationException e when e.Message is "orders are locked" or "locked"   => L.T("заказы закрыты паролем — введите пароль в разделе «Заказы»"),
        InvalidOperationException e when e.Message == "cabinet locked"                  => L.T("кабинет закрыт — введите пароль кабинета"),
        ArgumentException e         when e.Message == "password too short"              => L.T("пароль короче 8 знаков"),
        IOException e               when e.Message.EndsWith("already exists", StringComparison.Ordinal) => L.T("такой заказ уже есть в списке"),
        IOException e                => e is DirectoryNotFoundException or FileNotFoundException or DriveNotFoundException ? L.T("файл или папка не найдены — носитель отключён?")
                                      : e is PathTooLongException                                                         ? L.T("слишком длинный путь к файлу — выберите папку ближе к корню диска")
                                      : (e.HResult & 0xFFFF) is 39 or 112 ? L.T("на носителе не осталось места")
                                      : (e.HResult & 0xFFFF) is 32 or 33  ? L.T("файл занят другой программой — закройте её и попробуйте ещё раз")
                                      : L.T("ошибка Windows") + " (" + ex.GetType().Name + ")",
        UnauthorizedAccessException  => L.T("нет доступа: носитель защищён от записи или файл только для чтения"),
        InvalidDataException         => L.T("файл повреждён или не того вида"),
        System.Net.Http.HttpRequestException or TaskCanceledException => L.T("нет связи с сервером — проверьте интернет"),
        _                            => L.T("ошибка Windows") + " (" + ex.GetType().Name + ")",
    };

    /// <summary>Months as written on a claim. Only whole numbers from 0 to 120.</summary>
    public static bool TryClaimMonths(string? text, out int months)
        => int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out months) && months <= 120;

    /// <summary>
    /// Only absolute http or https links pass; relative paths, file links and other schemes are
    /// refused.
    /// </summary>
    public static bool IsWebLink(string? link) => Uri.TryCreate(link, UriKind.Absolute, out Uri? u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) && !u.IsUnc;

    /// <summary>
    /// True only for http or https on a loopback host, such as localhost or 127.0.0.1.
    /// </summary>
    public static bool IsLocalServer(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.IsLoopback;

    /// <summary>A duration as a whole (hours, minutes) pair, rounded to the minute.</summary>
    public static (int Hours, int Minutes) HoursMinutes(double hours)
    {
        // Rounding total minutes first keeps 1.999 hours as (2, 0) rather than (1, 60).
        int all = (int)Math.Round(hours * 60);
        return (all / 60, all % 60);
    }

    /// <summary>
    /// Exactly three ASCII letters after trimming; case is not checked.
    /// </summary>
    public static bool IsCurrencyCode(string? s) => s?.Trim() is { Length: 3 } c && c.All(char.IsAsciiLetter);

    // Number formatting follows the interface language.
    static CultureInfo NumberCulture => CultureInfo.GetCultureInfo(L.Lang switch { "en" => "en-US", "de" => "de-DE", "ff" => "fr-SN", _ => "ru-RU" });

    // Values firmware leaves in place of a real one; all-zero values are caught below as well.
    static readonly string[] Placeholders = {
        "to be filled by o.e.m.", "to be filled by oem", "default string",
        "system product name", "system manufacturer", "system version", "system serial number",
        "not applicable", "not specified", "none", "unknown", "o.e.m.", "oem", "invalid", "123456789",
        "base board product name", "chassis manufacture", "undefined", "n/a", "na", "x.x",
        "type1productconfigid", "sku" };

    public static bool IsPlaceholder(string? s)
    {
        // Null, empty and blank count as placeholders, so callers can treat them alike.
        if (string.IsNullOrWhiteSpace(s)) return true;
        string t = s.Trim().ToLowerInvariant();
        // Matched whole after trimming and lowercasing, so "Default String" hits but "Default
        // String 2" does not.
        if (Array.Exists(Placeholders, p => p == t)) return true;
        // Also catches values made only of dashes or dots, such as "---".
        return t.All(c => c is '0' or ' ' or '.' or '-');   // "00000000", "0000 0000", "..."
    }

    /// <summary>
    /// The ! holds because IsPlaceholder returns true for null, so s is never null here.
    /// </summary>
    public static string? Clean(string? s) => IsPlaceholder(s) ? null : s!.Trim();

    public static long? Long(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;
    public static int? Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;
    /// <summary>
    /// Only "true" or "false" in any letter case; anything else, including "1", gives null.
    /// </summary>
    public static bool? Bool(string? s) => s?.ToLowerInvariant() switch { "true" => true, "false" => false, _ => null };

    // GiB counts in binary units, DiskSize in decimal ones.
    public static string GiB(long bytes)
    {
        // Binary units: 17179869184 bytes is exactly 16; a value within 0.05 of a whole number
        // prints without decimals, otherwise one decimal, e.g. 7.5.
        double v = bytes / 1024.0 / 1024 / 1024;
        return (Math.Abs(v - Math.Round(v)) < 0.05 ? Math.Round(v).ToString(NumberCulture) : v.ToString("0.#", NumberCulture)) + L.T(" ГБ");
    }

    public static string DiskSize(long bytes)
    {
        // Decimal units, as drive makers label them: 512110190592 bytes shows as 512 ГБ, and from
        // 1000 GB on it switches to terabytes with up to two decimals.
        double v = bytes / 1e9;
        return v >= 1000 ? (v / 1000).ToString("0.##", NumberCulture) + L.T(" ТБ") : Math.Round(v).ToString(NumberCulture) + L.T(" ГБ");
    }

    public static string Num(double v, string format = "0.#") => v.ToString(format, NumberCulture);

    /// <summary>A four-digit year taken out of a date string.</summary>
    public static int? Year(string? s)
    {
        if (s == null) return null;
        // The lookarounds stop a year being taken from inside a longer digit run, so "20231" gives
        // nothing.
        var m = Regex.Match(s, @"(?<!\d)(19[89]\d|20\d\d)(?!\d)");   // 1980–2099, not 1234
        return m.Success ? int.Parse(m.Value, CultureInfo.InvariantCulture) : null;
    }

    public static DateTime? WmiDate(string? s)
    {
        if (s == null || s.Length < 8) return null;
        // Only the leading year, month and day are read; any time and offset after them are
        // ignored, and an impossible date gives null.
        return DateTime.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>"3 заказа" / "3 свободных" / "11 свободных" — the number and the word, with the word right.</summary>
    public static string Plural(long n, string one, string few, string many)
    {
        // Outside Russian only one and few are used: 1 takes one, everything else few.
        if (L.Lang != "ru") return n + " " + (Math.Abs(n) == 1 ? one : few);
        long a = Math.Abs(n) % 100, m = a % 10;
        // Russian rules: 11 to 14 take many, then the last digit decides, so 21 takes one, 3 takes
        // few, 25 takes many.
        string word = a is >= 11 and <= 14 ? many : m == 1 ? one : m is >= 2 and <= 4 ? few : many;
        return n + " " + word;
    }

    /// <summary>
    /// Invariant culture keeps the separators exactly as written in each pattern.
    /// </summary>
    public static string Date(DateTime d) => d.ToString(L.Lang switch { "en" => "yyyy-MM-dd", "ff" => "dd/MM/yyyy", _ => "dd.MM.yyyy" }, CultureInfo.InvariantCulture);

    /// <summary>The value under the key, or null when the row has none.</summary>
    public static string? Get(this Dictionary<string, string> row, string key)
        => row.TryGetValue(key, out string? v) ? v : null;
}
