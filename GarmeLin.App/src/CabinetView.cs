/*
 * Builds the license cabinet screen as a tree of WPF controls, rebuilt from scratch each time the
 * host calls `Build`. All screen state lives in static fields, so values typed or chosen survive
 * each rebuild. Every handler changes those fields and then calls `refresh`, which rebuilds the
 * tree. Offline actions (issue, renew, payment, note, revoke, seats) go through the lazily opened
 * `Cab`, and a successful one starts `SyncAsync` through `Act`. Server-backed sections go through
 * `Remote` and `Fetch`, which cache each answer in memory and on disk. Changing server actions go
 * through `Post`, after which `Invalidate` forces the section to fetch again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// Кабинет выдачи лицензий: выдаёт и продлевает лицензии мастерам, отмечает оплаты и заметки,
/// отзывает — в том числе БЕЗ интернета. Всё, что сделано, уходит на сервер при связи.
/// </summary>
internal static class CabinetView
{
    /// <summary>
    /// Last invite link returned by the server, either for a new agent or as a new login link for
    /// an existing one. The add-agent card shows it with a copy button.
    /// </summary>
    private static string? _invite;
    /// <summary>
    /// Id of the license picked in the left-hand list. A successful issue also sets it, so the new
    /// license opens selected on the licenses tab.
    /// </summary>
    private static string? _selected;
    /// <summary>
    /// Shared result line, shown in green or red under the status bar depending on `_resultBad`.
    /// Switching tabs or picking another license clears it.
    /// </summary>
    private static string? _result;
    private static bool _resultBad;
    /// <summary>
    /// Text of the latest exchange with the server. When set, the status bar shows it instead of
    /// the saved last-sync time.
    /// </summary>
    private static string? _syncText;
    /// <summary>
    /// Lets `Build` start one automatic exchange per run. Pairing resets it to false, so the first
    /// render after pairing exchanges again.
    /// </summary>
    private static bool _syncedOnce;
    /// <summary>
    /// Folder on the master's drive chosen in the issue form. It is used for writing only if it
    /// still reads as the medium typed in the form.
    /// </summary>
    private static string? _masterFolder;
    /// <summary>
    /// An issue that is already recorded but whose files could not be written. While it is set, the
    /// issue page offers to write the files again without issuing a second time.
    /// </summary>
    private static (CabinetIssued Issued, string Name, string? Folder)? _unsaved;
    /// <summary>
    /// Search text for the licenses list, kept here so a rebuild restores the box and its filter.
    /// </summary>
    private static string? _query = "";
    /// <summary>
    /// Issue form values keyed by field name. The text boxes and term buttons write into it, and a
    /// rebuild reads it back. Country and term start with defaults, and the other keys appear as
    /// the user types.
    /// </summary>
    private static readonly Dictionary<string, string> _form = new()
    {
        ["country"] = "DE",
        ["term"] = "12",
    };
    // Срок лицензии — только из этих пресетов, от сегодня. Кабинет повторяет
    // правило сервера (не больше 24 месяцев).
    private static readonly (string Key, Func<string> Name, Func<DateTime, DateTime> Add)[] Terms =
    {
        ("w1", () => L.T("1 неделя"), d => d.AddDays(7)),
        ("1", () => L.T("1 месяц"), d => d.AddMonths(1)),
        ("3", () => L.T("3 месяца"), d => d.AddMonths(3)),
        ("6", () => L.T("6 месяцев"), d => d.AddMonths(6)),
        ("12", () => L.T("12 месяцев"), d => d.AddMonths(12)),
        ("24", () => L.T("24 месяца"), d => d.AddMonths(24)),
    };
    /// <summary>
    /// Id of the open tab. `Build` resets it to "lic" when the current role has no tab with this
    /// id.
    /// </summary>
    private static string _tab = "lic";

    /// <summary>
    /// Serializes the object to a UTF-8 body with the JSON media type. `LoginUrl` uses it for both
    /// of its requests.
    /// </summary>
    internal static StringContent JsonBody(JsonObject o) => new(o.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>Данные с сервера для одного раздела: когда получены и тело ответа. Храним и при ошибке сети.</summary>
    private sealed record RemoteData(DateTime AtUtc, JsonNode Data, bool Fresh);
    /// <summary>
    /// Latest answer per section name, either fetched in this run or loaded from the saved copy on
    /// disk.
    /// </summary>
    private static readonly Dictionary<string, RemoteData> _remote = new();
    /// <summary>
    /// Section names with a request in flight. `Fetch` adds the name on entry and stops if it is
    /// already there, so at most one request per section runs at a time.
    /// </summary>
    private static readonly HashSet<string> _loading = new();
    /// <summary>
    /// Last failure per section: "offline" when no reply arrived at all, otherwise the error code
    /// the server sent. A successful fetch removes the entry.
    /// </summary>
    private static readonly Dictionary<string, string> _remoteError = new();
    /// <summary>
    /// Sections that already started their automatic first fetch in this run. `Invalidate` removes
    /// the name, so the next render fetches again.
    /// </summary>
    private static readonly HashSet<string> _attempted = new();

    /// <summary>
    /// Раздел, данные которого берутся с сервера. Интернета может не быть — тогда показывается
    /// последняя сохранённая загрузка и рядом написано, когда она была получена.
    /// </summary>
    private static FrameworkElement Remote(string name, string path, string title, string help,
        Action refresh, Func<JsonNode, FrameworkElement> render)
    {
        // The card is rebuilt on every render from the static dictionaries. The same call
        // therefore starts the first fetch and, once `Fetch` calls `refresh`, shows its outcome.
        var c = Card();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        bar.Children.Add(Label(title, help));
        // The refresh button is disabled while this section is loading. It is built enabled again
        // on the render that follows the fetch.
        var refreshButton = new Button
        {
            Content = L.T("Обновить"), Style = S("BtnGhost"), Margin = new Thickness(12, 0, 0, 8),
            IsEnabled = !_loading.Contains(name)
        };
        refreshButton.Click += (_, _) =>
        {
            // `Fetch` returns a task that is not awaited here. Its outcome reaches the screen
            // through the `refresh` it invokes at the end.
            if (!_loading.Contains(name)) Fetch(name, path, refresh);     // пока идёт загрузка, повтор бесполезен
        };
        bar.Children.Add(refreshButton);
        // The header bar sits above the status note and the rendered data.
        c.Children.Add(bar);
        // Последняя сохранённая загрузка пережила рестарт — её и показываем, пока интернета нет.
        if (!_remote.ContainsKey(name))
        {
            // A saved answer is loaded only while no copy is in memory, and always as stale
            // (Fresh = false). An unparsable saved body is ignored.
            var saved = CabinetApi.Load(Online.AppDir, Cab, name);
            // No saved copy means nothing is shown until the fetch finishes.
            if (saved != null)
            {
                // The saved body is parsed again, because only text is stored on disk.
                var saved_data = TryParse(saved.Body);
                if (saved_data != null) _remote[name] = new RemoteData(saved.AtUtc, saved_data, false);
            }
        }
        // В каждый раздел данные подтягиваются сами при первом открытии.
        if (_attempted.Add(name)) Fetch(name, path, refresh);
        // `have` is null when neither memory nor disk holds an answer for this section.
        _remote.TryGetValue(name, out var have);
        // The note is chosen in order. While loading it says so. With no data it shows a
        // no-connection hint if a fetch failed, or nothing. With stale data it gives the local
        // date and time of that data. With fresh data it gives the update time.
        string note;
        // `Fetch` adds the name to `_loading` before its first await, so right after the automatic
        // fetch starts this branch is the one taken.
        if (_loading.Contains(name)) note = L.T("Загружаю с сервера…");
        else if (have == null || !have.Fresh)
            note = have == null ? (_remoteError.ContainsKey(name)
                ? L.T("Нет связи с сервером, а сохранённых данных ещё нет. Подключитесь к интернету и нажмите «Обновить».")
                : "")
                : L.F("Нет связи с сервером — показаны данные от {0} {1}.", Text.Date(have.AtUtc.ToLocalTime()), have.AtUtc.ToLocalTime().ToString("HH:mm"));
        else note = L.F("Обновлено в {0}.", have.AtUtc.ToLocalTime().ToString("HH:mm"));
        // A real server refusal (anything but "offline") replaces the note with a readable reason.
        // If data is on screen, its timestamp is appended. For example, "limit" with data fetched
        // at 14:05 gives the wait-a-minute text followed by the data's date and 14:05.
        if (!_loading.Contains(name) && _remoteError.TryGetValue(name, out var why) && why != "offline")
            note = Refusal(why) + (have == null ? "" : " " + L.F("Показаны данные от {0} {1}.",
                Text.Date(have.AtUtc.ToLocalTime()), have.AtUtc.ToLocalTime().ToString("HH:mm")));
        // An empty note adds no text block, so no blank line appears.
        if (note.Length > 0)
            c.Children.Add(new TextBlock { Text = note, FontSize = 13, Foreground = B("Muted"), Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap });

        // With no data nothing is rendered below the note.
        if (have != null)
        {
            // The render functions read fields with `GetValue` and casts, which throw when the
            // JSON has another shape. The catch swaps the whole section for one message instead of
            // failing the page.
            try { c.Children.Add(render(have.Data)); }
            catch { c.Children.Add(new TextBlock { Text = L.T("Сервер прислал сведения в неожиданном виде — обновите программу."), Foreground = B("Bad"), TextWrapping = TextWrapping.Wrap }); }
        }
        // `Wrap` puts the card in the common bordered panel.
        return Wrap(c);
    }

    /// <summary>
    /// Returns null for text that is not valid JSON. `JsonNode.Parse` also yields null for the
    /// literal `null`, which callers treat as no data.
    /// </summary>
    private static JsonNode? TryParse(string s) { try { return JsonNode.Parse(s); } catch { return null; } }

    /// <summary>После действия, которое сервер принял, чтобы вкладка перезаполнилась свежими данными.</summary>
    private static void Invalidate(string name)
    {
        // Dropping the memory copy makes the next render load the saved disk copy, if any, as
        // stale data while the new fetch runs.
        _remote.Remove(name);
        // Clearing the attempt flag lets the next render of the section start that fetch on its
        // own.
        _attempted.Remove(name);
    }

    /// <summary>Понятная причина отказа сервера раздела — не протокольный код.</summary>
    private static string Refusal(string why) => why switch
    {
        "key" => L.T("Сервер не принял ключ этого кабинета: он отозван или ещё не подключён («Связь»)."),
        "time" => L.T("Часы этого компьютера расходятся с сервером больше чем на 10 минут — исправьте дату и время Windows."),
        "limit" => L.T("Слишком много запросов подряд — подождите минуту."),
        "account" => L.T("Учётная запись этого кабинета на сервере отключена."),
        "403" or "forbidden" => L.T("У этого кабинета нет прав на этот раздел."),
        _ => L.F("Сервер ответил ошибкой ({0}). Попробуйте позже.", why),
    };

    /// <summary>
    /// Runs a signed GET through `CabinetApi` for one section. On success it stores the result in
    /// memory and on disk. On failure it keeps what is shown but marks it stale. Then it asks the
    /// UI to rebuild.
    /// </summary>
    private static async Task Fetch(string name, string path, Action refresh)
    {
        // A second call for a section that is already loading returns at once, without another
        // request or refresh.
        if (!_loading.Add(name)) return;
        CabinetApi.Reply? reply;
        // A new `HttpClient` is made and disposed for each call. Any exception, such as no network
        // or a DNS failure, ends up as a null reply, which counts as offline.
        try { using var http = new HttpClient(); reply = await new CabinetApi(Base, http).CallAsync(Cab, "GET", path, null, DateTime.UtcNow); }
        catch { reply = null; }
        // Success needs both status 200 and a body that parses. A 200 with an unreadable body
        // falls through to the error branch.
        if (reply != null && reply.Status == 200 && TryParse(reply.Body) is { } data)
        {
            // The time stored is the current UTC time, so the note shows when the data arrived.
            _remote[name] = new RemoteData(DateTime.UtcNow, data, true);
            // A successful fetch clears the previous error, so the refusal note goes away.
            _remoteError.Remove(name);
            // Запомнить ответ: откроешь вкладку без сети — увидишь последнее, а не пустоту.
            CabinetApi.Save(Online.AppDir, Cab, name, reply.Body, DateTime.UtcNow);
        }
        else
        {
            // A reply with another status keeps the server's error code, which `Refusal` later
            // turns into text.
            _remoteError[name] = reply == null ? "offline" : CabinetApi.ErrorOf(reply);
            // Показанное остаётся, но честно помечается устаревшим.
            if (_remote.TryGetValue(name, out var old)) _remote[name] = old with { Fresh = false };
        }
        // The name is removed before `refresh`, so the rebuilt card no longer says it is loading
        // and the button is enabled again.
        _loading.Remove(name);
        // `Dispatcher.Invoke` runs `refresh` on the UI thread, because the code after the await
        // may resume elsewhere. If `Application.Current` is null, as during shutdown, the rebuild
        // is skipped.
        Application.Current?.Dispatcher.Invoke(refresh);
    }

    /// <summary>
    /// Меняющее действие на сервере. Итог пишется в строку результата; при успехе возвращается ответ сервера, иначе <c>null</c>.
    /// </summary>
    private static async Task<JsonNode?> Post(string path, JsonNode body, Action refresh, string done)
    {
        // Sends a signed POST, writes the outcome into the shared result line and rebuilds the
        // screen. The parsed reply is returned only for status 200, and callers use that to decide
        // whether to invalidate and show the new data.
        CabinetApi.Reply? reply;
        try { using var http = new HttpClient(); reply = await new CabinetApi(Base, http).CallAsync(Cab, "POST", path, body, DateTime.UtcNow); }
        catch { reply = null; }
        // The body is parsed whatever the status, but a failed call never returns it.
        var data = reply != null ? TryParse(reply.Body) : null;
        // Any outcome other than a 200 reply, including no reply at all, colours the result line
        // red.
        _resultBad = reply is not { Status: 200 };
        // Order of checks: no reply gives the no-connection text; 200 gives the caller's success
        // text; 403 and 400 get fixed texts; any other status goes through `Refusal` with the
        // server's error code.
        _result = reply == null ? L.T("Нет связи с сервером — действие не выполнено. Подключитесь к интернету и повторите.")
            : reply.Status == 200 ? done
            : reply.Status == 403 ? L.T("Сервер отказал: у этого кабинета нет прав на это действие.")
            : reply.Status == 400 ? L.T("Сервер не принял действие. Проверьте введённые данные.")
            : Refusal(CabinetApi.ErrorOf(reply));
        // The rebuild runs before the caller gets the result, and callers that invalidate a
        // section call `refresh` once more.
        Application.Current?.Dispatcher.Invoke(refresh);
        // `null` here means the action failed, even when the server sent a readable body.
        return reply is { Status: 200 } ? data : null;
    }

    /// <summary>Простая таблица: шапка и строки одинаковой длины. Длинные строки переносятся.</summary>
    private static FrameworkElement Table(string[] head, IEnumerable<string[]> rows, double[] widths)
    {
        // The rows are materialized once so they can be counted and then iterated. With no rows
        // the caller gets a note instead of a grid with only headings.
        var list = rows.ToList();
        if (list.Count == 0) return Note(L.T("Пока нет записей."));
        var g = new Grid();
        // A positive width is fixed pixels and 0 means a star column. With widths 140, 0, 110, 90
        // and 120, the second column takes whatever space the other four leave.
        foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        // Adds one grid row and fills its cells. Header and body cells differ only in font size,
        // colour and weight.
        void Row(string[] cells, bool header)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The new row's index is the last one, because the definition was added just before.
            int r = g.RowDefinitions.Count - 1;
            // Cells beyond the number of widths are dropped. A shorter row simply leaves the last
            // columns empty.
            for (int k = 0; k < cells.Length && k < widths.Length; k++)
            {
                var t = new TextBlock
                {
                    Text = cells[k], FontSize = header ? 12.5 : 13.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 10, 3), Foreground = B(header ? "Muted" : "Fg"),
                    FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal
                };
                // Each text block is placed by explicit row and column, since a `Grid` does not
                // place its children on its own.
                Grid.SetRow(t, r); Grid.SetColumn(t, k);
                g.Children.Add(t);
            }
        }
        // The header goes first so it takes row 0.
        Row(head, true);
        foreach (var cells in list) Row(cells, false);
        return g;
    }

    /// <summary>JSON-поле как текст: строку — без кавычек, число — как есть, логическое — «да»/«нет», остальное — пусто.</summary>
    private static string AsText(JsonNode? n) => n?.GetValueKind() switch
    {
        JsonValueKind.String => n.GetValue<string>(),
        JsonValueKind.Number => n.ToJsonString(),
        JsonValueKind.True => L.T("да"),
        JsonValueKind.False => L.T("нет"),
        _ => "",
    };

    /// <summary>Дата-время из ответа сервера в местном времени.</summary>
    private static string When(JsonNode? n)
    {
        // The node is read as text and parsed with the invariant culture, then shown in local
        // time. A value of exactly 10 characters, a bare yyyy-MM-dd, shows the date only. A longer
        // timestamp also gets HH:mm. Text that does not parse is returned unchanged.
        var s = AsText(n);
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var when)
            ? Text.Date(when.ToLocalTime()) + (s.Length > 10 ? " " + when.ToLocalTime().ToString("HH:mm") : "")
            : s;
    }

    /// <summary>
    /// The cents value is divided by 100, so 4990 becomes 49.90 before `Text.Num` formats it with
    /// two decimals, and the currency text is appended. Missing cents count as 0. A non-numeric
    /// cents node throws from `GetValue`, which the render catch in `Remote` handles.
    /// </summary>
    static string Money(JsonNode? cents, JsonNode? currency)
        => Text.Num((cents?.GetValue<double>() ?? 0) / 100.0, "0.00") + " " + AsText(currency);

    /// <summary>Строка пояснения под таблицей или списком.</summary>
    private static TextBlock Note(string text) =>
        new() { Text = text, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>Сводка за текущий месяц, оплаты и выгрузка таблиц.</summary>
    private static FrameworkElement MoneyPage(Action refresh)
    {
        // The money tab stacks two server sections and a card for downloading exported tables.
        var sp = new StackPanel();
        // The summary holds counts for the current month plus a revenue array with one entry per
        // currency.
        sp.Children.Add(Remote("summary", "/kabinet/api/summary", L.T("Сводка"),
            L.T("Сколько лицензий действует, сколько кончается в ближайшие дни, выручка и проверки текущего месяца — по вашим лицензиям (правообладатель и разработчик видят все)."), refresh, d =>
        {
            var p = new StackPanel();
            // Every count goes through `AsText`, so a missing field shows as an empty place in the
            // line rather than failing.
            p.Children.Add(Note(L.F("Действуют: {0} · кончаются скоро: {1} · закончились: {2} · проверок за месяц: {3}",
                AsText(d["active"]), AsText(d["ending"]), AsText(d["ended"]), AsText(d["checksMonth"]))));
            // A missing or non-array "revenue" is read as an empty array.
            var revenue = (d["revenue"] as JsonArray ?? new()).Select(x => Money(x?["sumCents"], x?["currency"])).ToList();
            // With no revenue entries the line shows "0" instead of an empty list.
            p.Children.Add(Note(L.T("Выручка за месяц: ") + (revenue.Count > 0 ? string.Join(" · ", revenue) : "0")));
            return p;
        }));
        // The payments section shows monthly totals first, then individual payments.
        sp.Children.Add(Remote("payments", "/kabinet/api/payments", L.T("Оплаты"),
            L.T("Все записанные оплаты по лицензиям: по месяцам и по одной. Исправление — только записью с минусом, удалить нельзя."), refresh, d =>
        {
            var p = new StackPanel();
            // Each month row holds the month, its total and the number of payments.
            var months = (d["months"] as JsonArray ?? new()).Select(x => new[] { AsText(x?["month"]), Money(x?["sumCents"], x?["currency"]), AsText(x?["count"]) });
            // The third column is the star column, so the count column stretches.
            p.Children.Add(Table(new[] { L.T("Месяц"), L.T("Сумма"), L.T("Оплат") }, months, new[] { 120d, 160d, 0 }));
            // At most the first 200 payments from the server's list are shown.
            var rows = (d["payments"] as JsonArray ?? new()).Take(200).Select(x => new[]
            {
                When(x?["at"]), AsText(x?["licensee"]), Money(x?["amountCents"], x?["currency"]), AsText(x?["method"]), AsText(x?["period"])
            });
            // An empty border of fixed height works as a spacer between the two tables.
            p.Children.Add(new Border { Height = 10 });
            p.Children.Add(Table(new[] { L.T("Когда"), L.T("Лицензиат"), L.T("Сумма"), L.T("Способ"), L.T("За что") }, rows, new[] { 140d, 0, 110d, 90d, 120d }));
            return p;
        }));
        // Exports are fetched on demand, not through `Remote`, so nothing about them is cached.
        var export = Card();
        export.Children.Add(Label(L.T("Выгрузка таблиц"), L.T("Таблица для налогового консультанта или своей копии (файл CSV открывается в Excel). Программа спросит, куда сохранить. Нужен интернет.")));
        var row = new WrapPanel();
        // The key is the last path segment of the export request and also goes into the suggested
        // file name.
        foreach (var (what, name) in new[] { ("payments", L.T("Оплаты")), ("licenses", L.T("Лицензии")), ("checks", L.T("Проверки")) })
        {
            var b = new Button { Content = name + "…", Style = S("BtnGhost"), Margin = new Thickness(0, 0, 8, 6) };
            // Each button handles its own request, so different exports can run at the same time.
            b.Click += async (_, _) =>
            {
                // The button is disabled while its request runs, so a second click cannot start it
                // twice.
                b.IsEnabled = false;
                CabinetApi.Reply? reply;
                // The export comes back as CSV text in the reply body.
                try { using var http = new HttpClient(); reply = await new CabinetApi(Base, http).CallAsync(Cab, "GET", "/kabinet/api/export/" + what, null, DateTime.UtcNow); }
                catch { reply = null; }
                // The button is enabled again before the result is looked at, whether the request
                // succeeded or not.
                b.IsEnabled = true;
                // Any non-200 reply is reported with the same no-connection text, including
                // refusals from the server.
                if (reply is not { Status: 200 })
                {
                    _result = L.T("Нет связи с сервером — выгрузка не получена."); _resultBad = true; refresh(); return;
                }
                // UTF-8 с меткой: так Excel открывает файл как есть.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"garmelin_{what}_{DateTime.Now:yyyy-MM-dd}.csv",
                    Filter = "CSV (*.csv)|*.csv",
                };
                // `ShowDialog` returns true only when the user confirms. Cancelling changes
                // neither the result line nor the screen.
                if (dlg.ShowDialog() == true)
                {
                    // A byte order mark already in the body is stripped before writing with a
                    // BOM-emitting encoding, so the file ends up with exactly one mark.
                    try { SafeFile.WriteText(dlg.FileName, reply.Body.TrimStart('\uFEFF'), new UTF8Encoding(true)); }
                    catch (IOException) { _result = L.T("Файл не сохранён: он открыт в другой программе (например, в Excel). Закройте его и повторите."); _resultBad = true; refresh(); return; }
                    // The full path is shown so the user can find the file.
                    _result = L.F("Сохранено: {0}", dlg.FileName); _resultBad = false; refresh();
                }
            };
            row.Children.Add(b);
        }
        export.Children.Add(row);
        sp.Children.Add(Wrap(export));
        return sp;
    }

    /// <summary>Проверки по месяцам, частые модели, последние проверки. Без клиентских данных.</summary>
    private static FrameworkElement ChecksPage(Action refresh) =>
        Remote("checks", "/kabinet/api/checks", L.T("Проверки мастеров"), L.T("Сколько проверок присылали программы ваших лицензий (только те мастера, которые согласились отправлять сведения): по месяцам, частые модели и последние проверки. Личных данных клиентов здесь нет."), refresh, d =>
        {
            // The checks section shows monthly counts, frequent models and the latest checks.
            var p = new StackPanel();
            // Each month becomes "month: count", and they are joined into one line.
            var months = (d["months"] as JsonArray ?? new()).Select(x => AsText(x?["month"]) + ": " + AsText(x?["count"]));
            p.Children.Add(Note(L.T("По месяцам: ") + string.Join(" · ", months)));
            // Each model becomes "model (count)".
            var models = (d["models"] as JsonArray ?? new()).Select(x => AsText(x?["model"]) + " (" + AsText(x?["count"]) + ")");
            p.Children.Add(Note(L.T("Частые модели: ") + string.Join(", ", models)));
            // At most the first 100 checks are listed.
            var rows = (d["checks"] as JsonArray ?? new()).Take(100).Select(x => new[] { When(x?["at"]), AsText(x?["licensee"]), AsText(x?["kind"]), AsText(x?["model"]) });
            p.Children.Add(Table(new[] { L.T("Когда"), L.T("Лицензиат"), L.T("Вид"), L.T("Модель") }, rows, new[] { 140d, 0, 90d, 220d }));
            return p;
        });

    /// <summary>
    /// Maps the server's audit action codes to readable labels. An unknown code is shown as it
    /// came.
    /// </summary>
    static string ActionName(string a) => a switch
    {
        "license_issued" => L.T("выдана лицензия"), "license_offline_issued" => L.T("выдана без интернета"),
        "license_revoked" => L.T("лицензия отозвана"), "license_restored" => L.T("лицензия восстановлена"),
        "license_term" => L.T("срок изменён"), "license_extended" => L.T("продлена файлом"),
        "license_transfer" => L.T("перенос или сброс мест"), "code_issued" => L.T("выдан код активации"),
        "activate" => L.T("активация кодом"), "payment" => L.T("оплата"), "agent_created" => L.T("добавлен агент"),
        "cabinet_key_added" => L.T("подключён кабинет в программе"), "cabinet_key_revoked" => L.T("ключ кабинета отозван"),
        "cabinet_sync" => L.T("обмен кабинета в программе"), "seat_bound" => L.T("закреплено место личной лицензии"),
        "seat_replaced" => L.T("места личной лицензии изменены"), "seats_rejected" => L.T("список мест не принят"),
        "checkin_other_medium" => L.T("связь с носителя, который не место лицензии"),
        "not_seat" => L.T("копия личной лицензии на чужом носителе"), "copy_suspect" => L.T("возможна копия носителя"),
        "medium_bound" => L.T("привязана к носителю"), "login" => L.T("вход"),
        _ => a
    };

    /// <summary>Журнал сервера: кто и когда выдавал, продлевал, оплачивал, подключал кабинеты.</summary>
    private static FrameworkElement AuditPage(Action refresh) =>
        Remote("audit", "/kabinet/api/audit", L.T("Журнал сервера"), L.T("Последние 300 действий на сервере по вашим лицензиям: кто, когда и что сделал (выдачи, отзывы, оплаты, подключения кабинетов, смена мест). Журнал только дописывается — изменить или удалить запись нельзя."), refresh, d =>
        {
            // The audit log is one table, and the details column takes the remaining width.
            var head = new[] { L.T("Когда"), L.T("Кто"), L.T("Что"), L.T("Подробности") };
            // The action code is translated through `ActionName`, while actor and details are
            // shown as sent.
            var rows = (d["audit"] as JsonArray ?? new()).Select(x => new[] { When(x?["at"]), AsText(x?["actorName"]), ActionName(AsText(x?["action"])), AsText(x?["details"]) });
            return Table(head, rows, new[] { 140d, 150d, 230d, 0 });
        });

    /// <summary>Добавление агента на сервере и список агентов. Ключ агента — на его телефоне, не здесь.</summary>
    private static FrameworkElement AgentsPage(Action refresh)
    {
        // The agents tab has an add card, which also shows the latest invite, above the server
        // list of agents.
        var sp = new StackPanel();
        var add = Card();
        add.Children.Add(Label(L.T("Добавить агента"), L.T("Агент — представитель, который сам выдаёт и продлевает лицензии мастерам (только свои, с квотой). После добавления появится ссылка-приглашение: отправьте её агенту, он откроет её на телефоне и создаст ключ входа. Ссылка действует несколько дней.")));
        // `Box` sets the field's automation name from its last argument.
        var name = Box("", 260, L.T("Имя агента"));
        var quota = Box("", 80, L.T("Квота"));
        add.Children.Add(Labeled(L.T("Имя"), name));
        var quotaRow = new StackPanel { Orientation = Orientation.Horizontal };
        quotaRow.Children.Add(quota);
        // The help text states that an empty quota means no limit. The field is sent as typed.
        quotaRow.Children.Add(Ui.Help(L.T("Сколько действующих лицензий агент может держать одновременно. Пусто — без ограничения.")));
        add.Children.Add(Labeled(L.T("Квота"), quotaRow));
        // The button is left-aligned so it lines up with the fields above.
        var go = new Button { Content = L.T("Добавить агента"), Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        go.Click += async (_, _) =>
        {
            // An empty name is rejected locally, without a request.
            if (name.Text.Trim().Length == 0) { _result = L.T("Введите имя агента."); _resultBad = true; refresh(); return; }
            // The quota goes to the server as trimmed text, empty included, so checking it is up
            // to the server.
            var body = new JsonObject { ["name"] = name.Text.Trim(), ["quota"] = quota.Text.Trim() };
            // `Post` has already set the result line and rebuilt the screen by the time it
            // returns.
            var data = await Post("/kabinet/api/agents", body, refresh, L.T("Агент добавлен. Отправьте ему ссылку-приглашение ниже."));
            // On success the invite from the reply is kept for display and the agents list is
            // dropped so it fetches again with the new agent.
            if (data != null) { _invite = AsText(data["invite"]); Invalidate("agents"); refresh(); }
        };
        add.Children.Add(go);
        // The invite block is added only after the server has returned a link in this run.
        if (_invite != null)
        {
            var show = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // A read-only text box keeps the link selectable, so it can also be copied by hand.
            show.Children.Add(new TextBox { Text = _invite, IsReadOnly = true, Width = 520, FontSize = 13, Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border") });
            var copy = new Button { Content = L.T("Скопировать"), Style = S("BtnGhost"), Margin = new Thickness(8, 0, 0, 0) };
            // Clipboard access can throw when another process holds the clipboard. The error is
            // ignored and the button label stays as it was.
            copy.Click += (_, _) => { try { Clipboard.SetText(_invite); copy.Content = L.T("Скопировано"); } catch { } };
            show.Children.Add(copy);
            add.Children.Add(show);
        }
        sp.Children.Add(Wrap(add));
        // The list section renders one row per agent, each with its own quota field and buttons.
        sp.Children.Add(Remote("agents", "/kabinet/api/agents", L.T("Агенты"),
            L.T("Все агенты: квота, сколько лицензий у них действует сейчас, включён ли вход. «Ссылка входа» — новая ссылка-приглашение (если агент потерял телефон). «Отключить» — агент больше не войдёт и не сможет выдавать; выданные им лицензии продолжают действовать."), refresh, d =>
        {
            var box = new StackPanel();
            // A missing "agents" array renders as the empty-list note.
            foreach (var a in d["agents"] as JsonArray ?? new JsonArray())
            {
                var id = AsText(a?["id"]);
                // Only an explicit true marks an agent as disabled, and a missing field counts as
                // enabled.
                var off = a?["disabled"]?.GetValue<bool>() == true;
                var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
                row.Children.Add(new TextBlock { Text = AsText(a?["name"]), FontWeight = FontWeights.SemiBold, FontSize = 14, Width = 220, VerticalAlignment = VerticalAlignment.Center });
                // A missing quota is shown as the infinity sign. The row turns the error colour
                // when the agent is disabled.
                row.Children.Add(new TextBlock { Text = L.F("квота {0} · действуют {1}", a?["quota"] == null ? "∞" : AsText(a["quota"]), AsText(a?["active"])) + (off ? " · " + L.T("отключён") : ""), Foreground = B(off ? "Bad" : "Muted"), Width = 240, VerticalAlignment = VerticalAlignment.Center });
                // The quota field starts with the current quota, or empty when there is none.
                var qbox = Box(a?["quota"] == null ? "" : AsText(a["quota"]), 60, L.T("Квота"));
                row.Children.Add(qbox);
                var setq = new Button { Content = L.T("Сохранить квоту"), Style = S("BtnGhost"), Margin = new Thickness(6, 0, 6, 0) };
                // The agent id goes into the path as received. The list is invalidated only when
                // the server accepted the change.
                setq.Click += async (_, _) => { if (await Post($"/kabinet/api/agents/{id}/quota", new JsonObject { ["quota"] = qbox.Text.Trim() }, refresh, L.T("Квота сохранена.")) != null) { Invalidate("agents"); refresh(); } };
                row.Children.Add(setq);
                var invite = new Button { Content = L.T("Ссылка входа"), Style = S("BtnGhost"), Margin = new Thickness(0, 0, 6, 0) };
                // A new invite replaces `_invite`, and the add card above shows it after the
                // rebuild.
                invite.Click += async (_, _) =>
                {
                    var data = await Post($"/kabinet/api/agents/{id}/invite", new JsonObject(), refresh, L.T("Новая ссылка-приглашение — ниже, в блоке «Добавить агента»."));
                    if (data != null) { _invite = AsText(data["invite"]); refresh(); }
                };
                row.Children.Add(invite);
                // The button label follows the current state: enabling a disabled agent or
                // disabling an active one.
                var toggle = new Button { Content = off ? L.T("Включить") : L.T("Отключить"), Style = S("BtnGhost") };
                toggle.Click += async (_, _) =>
                {
                    // Only disabling asks for confirmation. Enabling is sent at once.
                    if (!off && MessageBox.Show(L.T("Отключить агента? Он больше не войдёт и не сможет выдавать лицензии. Выданные им лицензии продолжат действовать."), "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    // The path ends in "enable" or "disable" according to the state read when the
                    // row was built.
                    if (await Post($"/kabinet/api/agents/{id}/{(off ? "enable" : "disable")}", new JsonObject(), refresh, off ? L.T("Агент включён.") : L.T("Агент отключён.")) != null) { Invalidate("agents"); refresh(); }
                };
                row.Children.Add(toggle);
                box.Children.Add(row);
            }
            // When the array is empty, the only child is the empty-list note.
            if (box.Children.Count == 0) box.Children.Add(Note(L.T("Агентов пока нет.")));
            return box;
        }));
        return sp;
    }

    /// <summary>
    /// Maps the server's violation rule codes to readable text. An unknown code is shown as it
    /// came.
    /// </summary>
    private static string RuleName(string r) => r switch
    {
        "repeat" => L.T("второе действие на носитель без его выхода на связь"),
        "quota" => L.T("превышен предел выдач без подтверждения"),
        "not_own" => L.T("действие с чужой лицензией"),
        "copy" => L.T("похоже на копию кабинета"),
        _ => r
    };

    /// <summary>Нарушения, найденные сервером, и решение по ним. До решения ключ не продлевается.</summary>
    private static FrameworkElement ViolationsPage(Action refresh) =>
        Remote("violations", "/kabinet/api/violations", L.T("Нарушения"), L.T("Нарушения правил работы без интернета, найденные сервером при обмене кабинетов. Пока нарушение не решено, ключ этого кабинета не продлевается. «Разрешить» — ошибки нет, ключ снова продлевается. «Отключить ключ» — кабинет больше не сможет выдавать и продлевать."), refresh, d =>
    {
        // Each violation becomes one row, with decision buttons only while it is unresolved.
        var sp = new StackPanel();
        var rowsNode = d["violations"] as JsonArray ?? new JsonArray();
        foreach (var v in rowsNode)
        {
            var id = AsText(v?["id"]);
            // A violation counts as unresolved while the server sends no "resolvedAt".
            var unresolved = v?["resolvedAt"] == null;
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The row joins time, account, rule text, optional details and, once resolved, the
            // decision. Any decision other than "allow" is shown as key disabled. Unresolved rows
            // use the error colour.
            row.Children.Add(new TextBlock { Text = When(v?["at"]) + " · " + AsText(v?["accountName"]) + " · " + RuleName(AsText(v?["rule"])) + (AsText(v?["details"]) is { Length: > 0 } det ? " · " + det : "") + (unresolved ? "" : " · " + (AsText(v?["decision"]) == "allow" ? L.T("разрешено") : L.T("ключ отключён"))), TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Foreground = B(unresolved ? "Bad" : "Muted"), VerticalAlignment = VerticalAlignment.Center });
            if (unresolved)
            {
                // Each unresolved row gets two buttons, and each sends its own decision code.
                foreach (var (dec, label) in new[] { ("allow", L.T("Разрешить")), ("disable", L.T("Отключить ключ")) })
                {
                    var bb = new Button { Content = label, Style = S("BtnGhost"), Margin = new Thickness(8, 0, 0, 0) };
                    bb.Click += async (_, _) =>
                    {
                        // Only disabling the key asks for confirmation.
                        if (dec == "disable" && MessageBox.Show(L.T("Отключить ключ этого кабинета? Он больше не сможет выдавать и продлевать лицензии."), "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                        // The violation id is URL-escaped, unlike the agent ids in the agent
                        // paths. The list is invalidated only on success.
                        if (await Post($"/kabinet/api/violations/{Uri.EscapeDataString(id)}/resolve", new JsonObject { ["decision"] = dec }, refresh, L.T("Решение сохранено.")) != null) { Invalidate("violations"); refresh(); }
                    };
                    row.Children.Add(bb);
                }
            }
            sp.Children.Add(row);
        }
        // An empty list shows a single note saying there are no violations.
        if (sp.Children.Count == 0) sp.Children.Add(Note(L.T("Нарушений нет.")));
        return sp;
    });

    /// <summary>Отчёты об ошибках, которые программы мастеров прислали по согласию.</summary>
    private static FrameworkElement ErrorsPage(Action refresh) =>
        Remote("errors", "/kabinet/api/errors", L.T("Ошибки программ"), L.T("Сбои в программах мастеров — только от тех, кто согласился отправлять сведения. Нужны, чтобы исправлять программу. Личных данных в них нет."), refresh, d =>
        {
            // Error reports become one table, with the message in the star column.
            var head = new[] { L.T("Когда"), L.T("Лицензиат"), L.T("Версия"), L.T("Ошибка") };
            // Type and message are joined with ": " into one cell.
            var rows = (d["errors"] as JsonArray ?? new()).Select(x => new[] { When(x?["at"]), AsText(x?["licensee"]), AsText(x?["version"]), AsText(x?["type"]) + ": " + AsText(x?["message"]) });
            return Table(head, rows, new[] { 140d, 160d, 70d, 0 });
        });

    /// <summary>Настройка правообладателя: минимальная версия программы.</summary>
    private static FrameworkElement ServerSettingsPage(Action refresh) =>
        Remote("settings", "/kabinet/api/settings", L.T("Настройки сервера"), L.T("Минимальная версия программы: программы старее этой при выходе на связь просят обновиться, а когда включится правило связи — перестают работать до обновления. Ставьте её только после того, как новая версия выложена для самообновления."), refresh, d =>
        {
            // The settings section shows the current minimum version and an editable copy of it.
            var sp = new StackPanel();
            sp.Children.Add(Note(L.T("Сейчас: ") + AsText(d["minVersion"])));
            var v = Box(AsText(d["minVersion"]), 100, L.T("Минимальная версия"));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(v);
            var go = new Button { Content = L.T("Сохранить"), Style = S("Btn"), Margin = new Thickness(8, 0, 0, 0) };
            go.Click += async (_, _) =>
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(v.Text.Trim(), @"^\d{1,3}\.\d{1,3}\.\d{1,4}$"))
                { _result = L.T("Версия — три числа через точку, например 0.10.1."); _resultBad = true; refresh(); return; }
                // The change is confirmed in a dialog before it is sent.
                if (MessageBox.Show(L.F("Поставить минимальную версию {0}? Программы старее будут просить обновиться.", v.Text.Trim()), "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The settings section is dropped after success, so it shows the stored value.
                if (await Post("/kabinet/api/settings/min-version", new JsonObject { ["minVersion"] = v.Text.Trim() }, refresh, L.T("Минимальная версия сохранена.")) != null) { Invalidate("settings"); refresh(); }
            };
            row.Children.Add(go);
            sp.Children.Add(row);
            return sp;
        });

    /// <summary>Адрес онлайн-сервера. Переменной окружения его можно заменить только на локальный сервер — для проверки.</summary>
    private static string Base
    {
        // The server address is read again on each access, so changing the environment variable
        // takes effect without a restart.
        get
        {
            // The variable is read from the process environment.
            var env = Environment.GetEnvironmentVariable("ANPD_KABINET");
            // The override is used only when `Text.IsLocalServer` accepts it. Any other value
            // falls back to the built-in address.
            return env != null && Text.IsLocalServer(env) ? env : "https://licensing-server.example";
        }
    }
    /// <summary>Адрес личного кабинета на сервере — один для всех: агент, правообладатель и разработчик входят по своему ключу.</summary>
    public static string Url => Base + "/kabinet";

    /// <summary>
    /// Brushes are read from the application resources by key. A missing key gives null, and the
    /// cast passes that null on.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// `FindResource` searches the resource tree and throws when the style key is not found.
    /// </summary>
    private static Style S(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>Кабинет выдачи доступен владельцу с правом выдавать: правообладателю и разработчику.</summary>
    public static bool ForLicense(LicenseInfo? lic) => lic?.CanIssue == true;

    /// <summary>
    /// Backing field for `Cab`. Setting it to null makes the next access open the cabinet again.
    /// </summary>
    private static OfflineCabinet? _cab;
    /// <summary>
    /// The cabinet is opened from the program folder on first use and reused after that.
    /// </summary>
    private static OfflineCabinet Cab => _cab ??= OfflineCabinet.Open(AppContext.BaseDirectory);
    /// <summary>
    /// Folder for issued files when no master folder is chosen, under the program's own folder.
    /// </summary>
    public static string OutDir => Path.Combine(AppContext.BaseDirectory, "kabinet", "vydacha");

    /// <summary>
    /// Shows one of three setup panels until the cabinet has a key, is unlocked and has a
    /// delegation. After that it shows the status bar, the result line, the tabs and the open page.
    /// </summary>
    public static FrameworkElement Build(Window owner, Action refresh)
    {
        // Content is kept to a readable width and aligned left.
        var root = new StackPanel { MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Head(L.T("Кабинет"),
            L.T("Здесь выдают и продлевают лицензии мастерам, отмечают оплаты и отзывают лицензии — в том числе без интернета. Действия подписываются ключом этого кабинета и уходят на сервер при связи. Правила без интернета: срок лицензии не больше 24 месяцев; работа без связи — не дольше 30 дней; на носитель мастера — одно действие, следующее только после того, как мастер выйдет на связь.")));

        // `Cab` is read once into a local for the checks below.
        var cab = Cab;
        // Отозванный ключ видно сразу, даже офлайн (с интернетом отзыв и так придёт при обмене).
        if (cab.HasKey && LicenseLocal.Load(Online.AppDir).RevokedKeys.ContainsKey(cab.KeyId)) cab.MarkRevoked();

        // With no key, the user creates one and can still reach the website card.
        if (!cab.HasKey) { root.Children.Add(SetupPanel(refresh)); root.Children.Add(SitePanel(owner)); return root; }
        // A key that is still locked shows only the password prompt.
        if (!cab.Unlocked) { root.Children.Add(UnlockPanel(refresh)); return root; }
        // An unlocked key without a delegation must first be paired with the server.
        if (cab.Delegation == null) { root.Children.Add(PairPanel(owner, refresh)); root.Children.Add(SitePanel(owner)); return root; }

        // The status bar comes first, so key validity and pending counts are visible on every tab.
        root.Children.Add(StatusBar(refresh));
        // The result line appears only when an action or fetch has set it.
        if (_result != null)
            root.Children.Add(new TextBlock
            {
                Text = _result, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 10),
                MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left,
                Foreground = _resultBad ? B("Bad") : B("Good")
            });

        // The tab strip is a bordered wrap panel holding radio buttons styled as navigation
        // buttons.
        var tabs = new Border { Background = B("Hover"), CornerRadius = new CornerRadius(8), Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
        var panel = new WrapPanel { MaxWidth = 1100 };
        tabs.Child = panel;
        root.Children.Add(tabs);
        // A missing delegation counts as not owner.
        var isOwner = cab.Delegation?.Role == "owner";
        // Tabs shared by both roles: agents see these only.
        var pages = new List<(string Id, string Label)>
        {
            ("lic", L.T("Лицензии")), ("issue", L.T("Выдать")), ("journal", L.T("Журнал")),
            ("link", L.T("Связь")), ("money", L.T("Доходы")), ("checks", L.T("Проверки")),
            ("audit", L.T("Журнал сервера")), ("violations", L.T("Нарушения")),
        };
        // Owners also get seats, trials, agents, error reports and server settings.
        if (isOwner)
            pages.AddRange(new (string, string)[]
                { ("seats", L.T("Мои рабочие места")), ("trials", L.T("Пробные версии")), ("agents", L.T("Агенты")), ("errors", L.T("Ошибки программ")), ("server", L.T("Настройки сервера")) });
        // A tab id saved under another role, or never set, falls back to the licenses tab.
        if (!pages.Any(p => p.Id == _tab)) _tab = "lic";
        foreach (var (id, label) in pages)
        {
            // `IsChecked` is set in the initializer, before the handler is attached, so building
            // the strip does not fire `Checked`.
            var t = new System.Windows.Controls.RadioButton { Content = label, Style = S("NavButton"), FontSize = 14, IsChecked = _tab == id };
            // Choosing a tab clears the old result line and rebuilds with the new page.
            t.Checked += (_, _) => { _tab = id; _result = null; refresh(); };
            panel.Children.Add(t);
        }

        // "link" has no arm of its own; it and any unknown id go to the default arm, the key and
        // connection page.
        root.Children.Add(_tab switch
        {
            "lic" => LicensesPage(owner, refresh),
            "issue" => IssuePage(refresh),
            "journal" => JournalPage(),
            "money" => MoneyPage(refresh),
            "checks" => ChecksPage(refresh),
            "audit" => AuditPage(refresh),
            "violations" => ViolationsPage(refresh),
            "seats" => SeatsPage(refresh),
            "trials" => TrialsPage(refresh),
            "agents" => AgentsPage(refresh),
            "errors" => ErrorsPage(refresh),
            "server" => ServerSettingsPage(refresh),
            _ => LinkPage(owner, refresh),
        });

        // The first full render of this run starts one background exchange.
        if (!_syncedOnce)
        {
            _syncedOnce = true;
            // The task is discarded; `SyncAsync` catches its own errors and ends in a rebuild.
            _ = SyncAsync(refresh);
        }
        return root;
    }

    /// <summary>Первый запуск: создание закрытого ключа кабинета с паролем.</summary>
    private static FrameworkElement SetupPanel(Action refresh)
    {
        // Creates the password-protected cabinet key on this medium. Both password fields must
        // match and be at least 8 characters.
        var c = Card();
        c.Children.Add(Label(L.T("Создать ключ кабинета"),
            L.T("Кабинет создаёт свой ключ прямо здесь, на этом носителе. Ключ хранится зашифрованным вашим паролем: без пароля им не воспользуется никто, даже если флешку украдут. Пароль не восстанавливается — запишите его. Потом кабинет один раз подключается к серверу (нужен интернет), и дальше работает и без интернета.")));
        c.Children.Add(new TextBlock
        {
            Text = L.T("Первый шаг: придумайте пароль не короче 8 знаков — программа создаст ключ кабинета на этом носителе. Пароль не восстанавливается: запишите его."),
            FontSize = 13, Foreground = (Brush)Application.Current.Resources["Muted"],
            TextWrapping = TextWrapping.Wrap, MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // Password boxes are named for screen readers through `Pass`.
        var p1 = Pass(L.T("Пароль кабинета"));
        var p2 = Pass(L.T("Повторите пароль"));
        // `msg` shows errors inside this card, not in the shared result line.
        var msg = Msg();
        var go = new Button { Content = L.T("Создать ключ кабинета"), Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        go.Click += (_, _) =>
        {
            // The length is checked before the two entries are compared.
            if (p1.Password.Length < 8) { Bad(msg, L.T("Пароль — не короче 8 знаков.")); return; }
            // The key is created only when both entries match exactly.
            if (p1.Password != p2.Password) { Bad(msg, L.T("Пароли не совпадают.")); return; }
            // After a successful create the rebuild moves `Build` on to its next check. An
            // exception from `Create` is shown in the card.
            try { Cab.Create(p1.Password); refresh(); }
            catch (Exception ex) { Bad(msg, L.T("Ключ не создан: ") + Text.ErrorReason(ex)); }
        };
        // `PassHelp` explains that the password cannot be recovered.
        c.Children.Add(Labeled(L.T("Пароль кабинета"), p1, PassHelp));
        c.Children.Add(Labeled(L.T("Повторите пароль"), p2, L.T("Тот же пароль ещё раз — чтобы не ошибиться при вводе.")));
        c.Children.Add(go);
        c.Children.Add(msg);
        return Wrap(c);
    }

    /// <summary>Закрытый ключ есть, но кабинет не открыт: пароль спрашивают один раз за запуск программы.</summary>
    private static FrameworkElement UnlockPanel(Action refresh)
    {
        // Unlocks an existing key with its password for the rest of this run.
        var c = Card();
        c.Children.Add(Label(L.T("Кабинет закрыт паролем"), L.T("Пароль спрашивается один раз за запуск программы: до закрытия программы кабинет открыт.")));
        var p = Pass(L.T("Пароль кабинета"));
        var msg = Msg();
        // `IsDefault` lets Enter in the password box press the button.
        var go = new Button { Content = L.T("Открыть кабинет"), Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), IsDefault = true };
        go.Click += (_, _) =>
        {
            // A wrong password leaves the panel open with an error and no rebuild.
            if (Cab.Unlock(p.Password)) { refresh(); return; }
            Bad(msg, L.T("Пароль не подходит."));
        };
        c.Children.Add(Labeled(L.T("Пароль кабинета"), p, PassHelp));
        c.Children.Add(go);
        c.Children.Add(msg);
        return Wrap(c);
    }

    /// <summary>
    /// Pairs the key with the server through the cabinet web page. The page posts a message with
    /// the delegation, and the handler stores it.
    /// </summary>
    private static FrameworkElement PairPanel(Window owner, Action refresh)
    {
        var c = Card();
        c.Children.Add(Label(L.T("Подключить кабинет к серверу"),
            L.T("Один раз, с интернетом: откроется окно кабинета на сервере — войдите отпечатком пальца, лицом или запасным кодом и нажмите «Подключить этот кабинет». Сервер выдаст этому ключу доверенность на 30 дней; дальше она продлевается сама при каждой связи.")));
        var msg = Msg();
        var go = new Button { Content = L.T("Подключить к серверу"), Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        go.Click += async (_, _) =>
        {
            // Pairing needs the id of the medium the program runs from.
            if (Online.Here == null) { Bad(msg, L.T("Не удалось определить носитель кабинета. Запустите программу с флешки или диска компьютера.")); return; }
            // Служебный вход только для проверки против локального тестового сервера: он сам выдаёт доверенность, без окна кабинета.
            if (Environment.GetEnvironmentVariable("ANPD_KABINET_TESTPAIR") == "1" && Text.IsLocalServer(Base))
            {
                // The test route skips the web window and gets the delegation straight from the
                // local server.
                await TestPair(msg, refresh);
                return;
            }
            // The pairing address carries the URL-escaped public key, the medium id and "1" or "0"
            // for whether the medium is removable.
            var url = Url + "?pair=" + Uri.EscapeDataString(Cab.PublicKey) + "&medium=" + Online.Here.Id + "&removable=" + (Online.Here.Removable ? "1" : "0");
            // The handler returns true only after a matching delegation is stored, and
            // `OpenWindow` then closes the window. Any other message or a parse error returns
            // false and leaves the window open.
            OpenWindow(owner, msg, url, json =>
            {
                try
                {
                    // The message arrives as JSON text from the page.
                    var doc = JsonNode.Parse(json);
                    // Messages of another type, or without a delegation object, are ignored.
                    if (doc?["type"]?.GetValue<string>() != "paired" || doc["delegation"] is not JsonObject d) return false;
                    // The delegation is deserialized and handed to `SetDelegation` with the
                    // current UTC time. False means it does not belong to this key.
                    if (!Cab.SetDelegation(JsonSerializer.Deserialize<Delegation>(d.ToJsonString())!, DateTime.UtcNow))
                    {
                        Bad(msg, L.T("Сервер прислал доверенность, которая не подходит к этому ключу."));
                        return false;
                    }
                    // Resetting the flag makes the next `Build` start an exchange under the new
                    // delegation.
                    _syncedOnce = false;
                    refresh();
                    return true;
                }
                catch { return false; }
            });
        };
        c.Children.Add(go);
        c.Children.Add(msg);
        return Wrap(c);
    }

    /// <summary>Служебное подключение против локального тестового сервера, без окна кабинета.</summary>
    private static async Task TestPair(TextBlock msg, Action refresh)
    {
        // Asks the local test server for a delegation as an owner account and stores it like a
        // real pairing.
        try
        {
            using var http = new HttpClient();
            // The request names the public key, the current medium and an "owner" account.
            var response = await http.PostAsync(Base + "/__test/pair", new StringContent(
                new JsonObject { ["publicKey"] = Cab.PublicKey, ["medium"] = Online.Here!.Id, ["account"] = "owner" }.ToJsonString(),
                Encoding.UTF8, "application/json"));
            // The null-forgiving reads mean a reply without a delegation throws. The catch below
            // shows that as text in the card.
            var n = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            var d = JsonSerializer.Deserialize<Delegation>(n!["delegation"]!.ToJsonString())!;
            // Only a delegation that matches this key is stored, and then the screen is rebuilt.
            if (Cab.SetDelegation(d, DateTime.UtcNow))
            {
                _syncedOnce = false;
                refresh();
                return;
            }
            Bad(msg, L.T("Сервер прислал доверенность, которая не подходит к этому ключу."));
        }
        catch (Exception ex) { Bad(msg, Text.ErrorReason(ex)); }
    }

    /// <summary>Строка состояния: действует ли ключ, когда последний раз обменивались с сервером.</summary>
    private static FrameworkElement StatusBar(Action refresh)
    {
        // Shows key validity, pending events, the last exchange and any violations, with a button
        // that starts an exchange.
        var cab = Cab;
        var box = new Border
        {
            Background = B("Panel"), BorderBrush = B("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10)
        };
        var sp = new DockPanel();
        // The button is docked right, so the status text fills the rest of the bar.
        var sync = new Button { Content = L.T("Обмен с сервером"), Style = S("BtnGhost"), Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(sync, Dock.Right);
        sync.Click += async (_, _) =>
        {
            // The button stays disabled until the rebuild after the exchange creates a new one.
            sync.IsEnabled = false;
            // The interim text is stored in `_syncText`, so any rebuild before the exchange ends
            // shows it.
            _syncText = L.T("Обмен с сервером…");
            await SyncAsync(refresh);
        };
        sp.Children.Add(sync);
        var status = new StackPanel();
        // The delegation end date is shown only when it is exactly 10 characters of yyyy-MM-dd,
        // otherwise a dash.
        var until = cab.Delegation?.ValidUntil;
        var validS = until != null && until.Length == 10
            ? Text.Date(DateTime.ParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture)) : "—";
        // `Pending(10000)` is asked for up to 10000 waiting events, and only their count is shown.
        var pending = cab.Pending(10000).Count;
        status.Children.Add(new TextBlock
        {
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
            Text = (cab.Revoked ? L.T("Ключ этого кабинета отозван правообладателем.") : L.F("Ключ кабинета действует до {0}.", validS))
                   + " " + (pending > 0 ? L.F("Ждут отправки на сервер: {0}.", pending) : L.T("Всё отправлено на сервер.")),
            Foreground = cab.Revoked ? B("Bad") : B("Fg")
        });
        // The text from an exchange in this run takes priority. Otherwise the stored last-sync
        // time is parsed and shown in local time, and with neither the bar says no exchange has
        // happened yet.
        var lastS = _syncText ?? (cab.State.SyncedUtc is string s && DateTime.TryParse(s, null, DateTimeStyles.AdjustToUniversal, out var t)
            ? L.F("Последний обмен с сервером: {0}.", Text.Date(t.ToLocalTime()) + " " + t.ToLocalTime().ToString("HH:mm")) : L.T("С сервером ещё не обменивались."));
        status.Children.Add(new TextBlock { FontSize = 13, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, Text = lastS });
        // The violations line appears only when the last exchange stored violations.
        if (cab.State.Violations.Count > 0)
            status.Children.Add(new TextBlock
            {
                FontSize = 13, Foreground = B("Bad"), TextWrapping = TextWrapping.Wrap,
                Text = L.F("Сервер нашёл нарушения правил ({0}) — ключ не продлевается, пока правообладатель не решит. Подробности — вкладка «Связь».", cab.State.Violations.Count)
            });
        sp.Children.Add(status);
        box.Child = sp;
        return box;
    }

    /// <summary>Обмен с сервером: отправка накопленного и продление ключа.</summary>
    private static async Task SyncAsync(Action refresh)
    {
        // Sends pending events, renews the key if the server allows, turns the result into
        // `_syncText` and rebuilds on the UI thread.
        CabinetSync.Result result;
        // Any exception becomes a failed result carrying its readable reason, with zero counts and
        // the current revoked state.
        try { using var http = new HttpClient(); result = await CabinetSync.RunAsync(Cab, Base, http, DateTime.UtcNow); }
        catch (Exception ex) { result = new CabinetSync.Result(false, Text.ErrorReason(ex), 0, 0, Cab.Revoked, false, Array.Empty<string>()); }
        // Local time is used for the displayed time of the exchange.
        var now = DateTime.Now;
        // A successful exchange reports accepted and rejected counts, plus a note when the key was
        // renewed. "offline" and "locked" get their own texts, and any other code goes through
        // `SyncError`.
        _syncText = result.Ok
            ? L.F("Обмен с сервером в {0}: принято {1}, не принято {2}.", now.ToString("HH:mm"), result.Accepted, result.Rejected)
              + (result.KeyRenewed ? " " + L.T("Ключ продлён на 30 дней.") : "")
            : result.Error == "offline" ? L.T("Нет связи с сервером — кабинет работает без интернета, обмен будет при следующей связи.")
            : result.Error == "locked" ? L.T("Кабинет закрыт паролем.")
            : L.T("Сервер не принял обмен: ") + SyncError(result.Error);
        // Invoked through the dispatcher because the await above may resume off the UI thread.
        Application.Current?.Dispatcher.Invoke(refresh);
    }

    /// <summary>Все известные лицензии: из своего журнала и с сервера.</summary>
    private static List<CabinetLicense> AllLicenses()
    {
        // Merges the licenses known from the last exchange with ones issued here that the server
        // has not yet listed.
        var cab = Cab;
        // A copy, so inserting below leaves the cabinet's own list unchanged.
        var list = cab.State.Licenses.ToList();
        // Выданные, но ещё не дошедшие до сервера, могли не попасть в общий список.
        foreach (var e in cab.Events.Where(e => e.Type == "issue" && list.All(l => l.Id != e.LicenseId)))
        {
            // Each issue event whose license is missing from the list is resolved through `Known`.
            // Unknown ids are skipped. Each insert goes to the front, so with two such issues the
            // later one ends up first.
            var k = cab.Known(e.LicenseId);
            if (k != null) list.Insert(0, k);
        }
        return list;
    }

    /// <summary>
    /// Left column: search box and license list. Right column: actions for the selected license.
    /// </summary>
    private static FrameworkElement LicensesPage(Window owner, Action refresh)
    {
        var grid = new Grid();
        // Fixed 470-pixel list column, with the actions panel taking the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        // The box starts with the saved query, so the filter survives a rebuild.
        var search = Box(_query ?? "", 300, L.T("Поиск лицензий"));
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        searchRow.Children.Add(Hinted(search, L.T("Поиск: мастер, номер, носитель…")));
        searchRow.Children.Add(Ui.Help(L.T("Ищет по имени мастера, номеру лицензии и номеру носителя. В списке — все лицензии, которые вы выдали (и выданные без интернета, ещё не дошедшие до сервера); у правообладателя — все.")));
        left.Children.Add(searchRow);
        var list = new StackPanel();
        left.Children.Add(new ScrollViewer { Content = list, MaxHeight = 470, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The list is built once per render and reused each time the search text changes.
        var all = AllLicenses();
        // Rebuilds only the list children, so typing does not rebuild the page or move focus out
        // of the box.
        void Fill()
        {
            list.Children.Clear();
            // A blank or whitespace-only query shows every license.
            var q = (_query ?? "").Trim();
            // The query matches, case-insensitively, the licensee, the license id, or the medium
            // in either its formatted or raw form.
            var rows = all.Where(l => q.Length == 0
                || l.Licensee.Contains(q, StringComparison.OrdinalIgnoreCase)
                || l.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                || MediumId.Format(l.Medium).Contains(q, StringComparison.OrdinalIgnoreCase)
                || l.Medium.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            // With no licenses at all the text points to issuing or syncing; with licenses but no
            // match it says nothing was found.
            if (rows.Count == 0)
                list.Children.Add(new TextBlock { Text = all.Count == 0 ? L.T("Лицензий пока нет. Выдайте первую на вкладке «Выдать» или сделайте обмен с сервером.") : L.T("Ничего не найдено."), Foreground = B("Muted"), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            foreach (var lic in rows)
            {
                var row = new StackPanel();
                var top = new StackPanel { Orientation = Orientation.Horizontal };
                // The dot shows no grade for a license that is not active, a warning while its
                // medium has unconfirmed actions, and good otherwise.
                top.Children.Add(Ui.Dot(lic.Status != "active" ? Grade.None
                    : Cab.Unconfirmed(lic.Medium) > 0 ? Grade.Warning : Grade.Good));
                top.Children.Add(new TextBlock { Text = lic.Licensee + (lic.Country.Length > 0 ? " · " + lic.Country : ""), FontWeight = FontWeights.SemiBold });
                row.Children.Add(top);
                row.Children.Add(new TextBlock { Foreground = B("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Text = Describe(lic) });
                // Each row is a radio button, and the one matching `_selected` starts checked.
                var r = new System.Windows.Controls.RadioButton { Content = row, Style = S("NavButton"), IsChecked = lic.Id == _selected };
                var id = lic.Id;
                // The guard skips re-selecting the same license. `BeginInvoke` defers the rebuild
                // until this event handler has returned, because the rebuild replaces the control
                // that raised it.
                r.Checked += (_, _) => { if (_selected != id) { _selected = id; _result = null; r.Dispatcher.BeginInvoke(refresh); } };
                list.Children.Add(r);
            }
        }
        // The list is filled once before the search handler is attached.
        Fill();
        // Each keystroke updates the saved query and refills the list.
        search.TextChanged += (_, _) => { _query = search.Text; Fill(); };
        grid.Children.Add(left);
        // No match, for example after the selected license disappeared from the list, shows a hint
        // instead of actions.
        var chosen = all.FirstOrDefault(l => l.Id == _selected);
        FrameworkElement right = chosen == null
            ? new TextBlock
            {
                Text = L.T("Выберите лицензию слева: продлить без интернета, записать оплату или заметку, отозвать."),
                Foreground = B("Muted"), FontSize = 14, TextWrapping = TextWrapping.Wrap
            }
            : ActionsPanel(owner, chosen, refresh);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Builds the one-line summary of a license: end date, medium and, when known, its connection
    /// state, joined with " · ".
    /// </summary>
    static string Describe(CabinetLicense l)
    {
        // Only a 10-character yyyy-MM-dd end date is parsed; anything else reads as no end date.
        var when = l.Expires is { Length: 10 } e
            ? L.F("до {0}", Text.Date(DateTime.ParseExact(e, "yyyy-MM-dd", CultureInfo.InvariantCulture))) : L.T("без срока");
        // An empty medium means the license has no medium bound.
        var medium = l.Medium.Length > 0 ? L.T("носитель ") + MediumId.Format(l.Medium) : L.T("носитель не привязан");
        // Пока по номеру носителя не было действий, ждать нечего — это не «ждёт подтверждения».
        var state = l.Status != "active" ? L.T("отозвана")
                   : Cab.Unconfirmed(l.Medium) > 0 ? L.T("ждёт выхода мастера на связь")
                   : l.LastSeen is { } ls && DateTime.TryParse(ls, null, DateTimeStyles.AdjustToUniversal, out var t)
                       ? L.F("на связи {0}", Text.Date(t.ToLocalTime())) : null;
        // The state part is left out when there is nothing to say.
        var parts = new List<string> { when, medium };
        if (state != null) parts.Add(state);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Actions on one license, each in its own card: offline renewal, payment, note, and revocation
    /// for active licenses.
    /// </summary>
    private static FrameworkElement ActionsPanel(Window owner, CabinetLicense l, Action refresh)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = l.Licensee, FontSize = 18, FontWeight = FontWeights.SemiBold });
        sp.Children.Add(new TextBlock { Text = L.T("Лицензия ") + l.Id + " · " + Describe(l), Foreground = B("Muted"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });

        // Renewal writes a renewal file and can do so to the output folder or straight to the
        // master's drive.
        var renew = Card();
        renew.Children.Add(Label(L.T("Продлить без интернета"),
            L.T("Для мастера, который долго без интернета: программа мастера проработает без связи ещё до 30 дней (не дальше срока лицензии и срока ключа кабинета). Файл продления кладётся рядом с программой мастера. На один носитель — одно такое продление, следующее — после выхода мастера на связь. Срок самой лицензии так не продлевается — это делается на сайте кабинета.")));
        var renewRow = new WrapPanel();
        var renewBtn = new Button { Content = L.T("Продлить и сохранить файл"), Style = S("Btn"), Margin = new Thickness(0, 0, 8, 6) };
        // `Act` turns the returned pair into the result line and starts an exchange on success.
        renewBtn.Click += (_, _) => Act(refresh, () =>
        {
            // The renewal is recorded against this cabinet's current medium and the current UTC
            // time.
            var (r, issued) = Cab.Renew(l.Id, Online.Here!, DateTime.UtcNow, "0.0.0");
            // A null folder makes `Saved` write into a new folder under `OutDir`.
            return r == CabinetRefusal.None ? (true, Saved(issued!, l.Licensee, null)) : (false, Why(r));
        });
        renewRow.Children.Add(renewBtn);
        var renewIn = new Button { Content = L.T("Продлить на флешку мастера…"), Style = S("BtnGhost"), Margin = new Thickness(0, 0, 8, 6) };
        // The folder is picked before `Act`, so cancelling the picker changes nothing on screen.
        renewIn.Click += (_, _) =>
        {
            // Null means the picker was cancelled.
            var folder = PickFolder(owner);
            if (folder == null) return;
            Act(refresh, () =>
            {
                // The chosen folder must read as the exact medium the license is bound to, and an
                // unreadable folder fails the same way.
                if (MediumId.Read(folder)?.Id != l.Medium)
                    return (false, L.T("Эта флешка — не тот носитель, к которому привязана лицензия."));
                // The renewal is recorded only after the medium check has passed.
                var (r, issued) = Cab.Renew(l.Id, Online.Here!, DateTime.UtcNow, "0.0.0");
                return r == CabinetRefusal.None ? (true, Saved(issued!, l.Licensee, folder)) : (false, Why(r));
            });
        };
        renewRow.Children.Add(renewIn);
        renew.Children.Add(renewRow);
        sp.Children.Add(Wrap(renew));

        // Payments are recorded locally and reach the server with the next exchange.
        var pay = Card();
        pay.Children.Add(Label(L.T("Оплата"), L.T("Запишите, сколько мастер заплатил. Запись уходит на сервер при связи и попадает в выручку кабинета. Исправить ошибку — запись с минусом и причиной.")));
        var payRow = new StackPanel { Orientation = Orientation.Horizontal };
        var amount = Box("", 120, L.T("Сумма"));
        // Currency starts as EUR and can be changed.
        var cur = Box("EUR", 70, L.T("Валюта"));
        cur.Margin = new Thickness(8, 0, 0, 0);
        var note = Box("", 220, L.T("Примечание к оплате"));
        note.Margin = new Thickness(8, 0, 0, 0);
        payRow.Children.Add(Hinted(amount, L.T("сумма")));
        payRow.Children.Add(cur);
        payRow.Children.Add(Hinted(note, L.T("примечание")));
        pay.Children.Add(payRow);
        var payBtn = new Button { Content = L.T("Записать оплату"), Style = S("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        payBtn.Click += (_, _) => Act(refresh, () =>
        {
            // Zero and magnitudes above 1,000,000 are rejected, while negative amounts are allowed
            // as corrections.
            if (!Text.TryMoney(amount.Text, out var sum) || sum == 0 || Math.Abs(sum) > 1_000_000)
                return (false, L.T("Сумма — число, например 49 или 49,90."));
            // `Text.IsCurrencyCode` checks the code before anything is recorded.
            if (!Text.IsCurrencyCode(cur.Text)) return (false, L.T("Валюта — код из трёх латинских букв, например EUR."));
            // A negative amount needs a reason in the note.
            if (sum < 0 && note.Text.Trim().Length == 0)
                return (false, L.T("Для записи с минусом нужна причина в примечании."));
            // The amount is stored as whole cents in invariant text: 49.90 becomes 4990, and -5.5
            // becomes -550. The currency is upper-cased and the method is fixed to cash.
            var r = Cab.Record("pay", l.Id, new Dictionary<string, string>
            {
                ["amount"] = ((long)Math.Round(sum * 100)).ToString(CultureInfo.InvariantCulture),
                ["currency"] = cur.Text.Trim().ToUpperInvariant(),
                ["method"] = "cash", ["note"] = note.Text.Trim()
            }, Online.Here!, DateTime.UtcNow);
            // A refusal from the cabinet is turned into text by `Why`.
            return r == CabinetRefusal.None ? (true, L.T("Оплата записана. На сервер уйдёт при связи.")) : (false, Why(r));
        });
        pay.Children.Add(payBtn);
        sp.Children.Add(Wrap(pay));

        // The contact field starts with the stored contact, and the note field starts empty.
        var memo = Card();
        memo.Children.Add(Label(L.T("Контакт и заметка"), L.T("Как связаться с мастером и любые пометки для себя. Видно только вам (и правообладателю).")));
        // A missing contact shows as an empty field.
        var contact = Box(l.Contact ?? "", 260, L.T("Контакт мастера"));
        var text = Box("", 260, L.T("Заметка"));
        text.Margin = new Thickness(0, 6, 0, 0);
        memo.Children.Add(Hinted(contact, L.T("телефон или почта мастера")));
        memo.Children.Add(Hinted(text, L.T("заметка для себя")));
        var memoBtn = new Button { Content = L.T("Сохранить заметку"), Style = S("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        memoBtn.Click += (_, _) => Act(refresh, () =>
        {
            // Contact and note are recorded together as a note event, both trimmed.
            var r = Cab.Record("note", l.Id, new Dictionary<string, string>
            { ["contact"] = contact.Text.Trim(), ["note"] = text.Text.Trim() }, Online.Here!, DateTime.UtcNow);
            return r == CabinetRefusal.None ? (true, L.T("Заметка сохранена.")) : (false, Why(r));
        });
        memo.Children.Add(memoBtn);
        sp.Children.Add(Wrap(memo));

        // Only active licenses get the revoke card.
        if (l.Status == "active")
        {
            var revoke = Card();
            revoke.Children.Add(Label(L.T("Отозвать лицензию"),
                L.T("Отзыв уходит на сервер при связи; программа мастера остановится при её выходе на связь. Без интернета мастер дорабатывает свой срок без связи (не больше 30 дней). Удалить лицензию нельзя — только отозвать; вернуть может правообладатель.")));
            var reason = Box("", 300, L.T("Причина отзыва"));
            revoke.Children.Add(Hinted(reason, L.T("причина, например «не платит»")));
            var revokeBtn = new Button { Content = L.T("Отозвать"), Style = S("BtnGhost"), Foreground = B("Bad"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            revokeBtn.Click += (_, _) =>
            {
                // An empty reason is reported in the result line without a dialog.
                if (reason.Text.Trim().Length == 0) { _result = L.T("Укажите причину отзыва."); _resultBad = true; refresh(); return; }
                // The revocation is confirmed in a dialog before anything is recorded.
                if (MessageBox.Show(L.F("Отозвать лицензию мастера «{0}»?", l.Licensee), "GarmeLin",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                // Recording happens inside `Act`, so an exception still ends in a red result line.
                Act(refresh, () =>
                {
                    // The revocation stores its reason and reaches the server with the next
                    // exchange.
                    var r = Cab.Record("revoke", l.Id, new Dictionary<string, string> { ["reason"] = reason.Text.Trim() }, Online.Here!, DateTime.UtcNow);
                    return r == CabinetRefusal.None ? (true, L.T("Отзыв записан. На сервер уйдёт при связи.")) : (false, Why(r));
                });
            };
            revoke.Children.Add(revokeBtn);
            sp.Children.Add(Wrap(revoke));
        }

        // The panel scrolls inside 520 pixels.
        return new ScrollViewer { Content = sp, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// The issue form. Fields are bound to `_form`, a folder can be picked from the master's drive,
    /// and issuing records the license and an optional payment, then writes the files.
    /// </summary>
    private static FrameworkElement IssuePage(Action refresh)
    {
        var sp = Card();
        sp.Children.Add(Label(L.T("Выдать лицензию мастеру"), L.T("Работает и без интернета. Лицензия привязывается к носителю мастера (его флешке или диску): на другой флешке она работать не будет. Мастер называет номер носителя — он виден в его программе: «О программе» → «Номер носителя». Готовые файлы кладутся рядом с программой мастера.")));
        // Adds a labelled text box bound to a `_form` key and returns it so the issue handler can
        // read it.
        TextBox Row(string key, string label, string help, double width)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = label, Width = 190, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            var tb = Box(_form.GetValueOrDefault(key, ""), width, label);
            // Each change is written into `_form`, so the value survives a rebuild.
            tb.TextChanged += (_, _) => _form[key] = tb.Text;
            row.Children.Add(tb);
            row.Children.Add(Ui.Help(help));
            sp.Children.Add(row);
            return tb;
        }
        // The name is trimmed for file naming below and passed to `Cab.Issue` as typed.
        var name = Row("name", L.T("Мастер или мастерская"), L.T("Имя мастера или название мастерской — так оно будет записано в лицензии и видно в «О программе» у мастера."), 320);
        // The country comes from `_form`, where it starts as "DE".
        var country = Row("country", L.T("Страна"), L.T("Две латинские буквы: DE — Германия, AT — Австрия, FR — Франция и т. д."), 60);
        // Срок — выбор из готовых, а не поле ввода.
        var termRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // The label keeps the same 190-pixel width as the text rows.
        termRow.Children.Add(new TextBlock { Text = L.T("Срок лицензии"), Width = 190, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var termPick = new StackPanel { Orientation = Orientation.Horizontal };
        // One radio button per term preset.
        foreach (var (key, label, _) in Terms)
        {
            // The preset whose key equals the stored term starts checked.
            var option = new System.Windows.Controls.RadioButton { Content = label(), IsChecked = _form.GetValueOrDefault("term") == key,
                Foreground = B("Fg"), FontSize = 14, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // Choosing a preset stores only its key.
            option.Checked += (_, _) => _form["term"] = key;
            termPick.Children.Add(option);
        }
        termRow.Children.Add(termPick);
        termRow.Children.Add(Ui.Help(L.T("Не дольше 24 месяцев. Продлить срок потом можно на сайте кабинета (при связи).")));
        sp.Children.Add(termRow);
        // The medium number is typed in, or filled in by picking the master's folder.
        var code = Row("medium", L.T("Номер носителя мастера"),
            L.T("16 знаков вида ABCD-EFGH-JKMN-PQRS из программы мастера («О программе» → «Номер носителя»). Если флешка мастера у вас в руках — нажмите «Выбрать флешку мастера…», номер подставится сам и файлы запишутся прямо на неё."), 220);
        // The left margin matches the 190-pixel label column, so the button sits under the fields.
        var pick = new Button { Content = L.T("Выбрать флешку мастера…"), Style = S("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(190, 0, 0, 6) };
        pick.Click += (_, _) =>
        {
            // The picker's owner is the window that hosts this form.
            var folder = PickFolder(Window.GetWindow(sp));
            if (folder == null) return;
            // A folder whose medium cannot be read is refused before any state changes.
            var m = MediumId.Read(folder);
            if (m == null) { _result = L.T("Не удалось определить носитель этой папки. Выберите папку программы на флешке мастера."); _resultBad = true; refresh(); return; }
            // The folder is remembered so the files can be written there.
            _masterFolder = folder;
            _form["medium"] = m.Code;
            // A medium marked weak turns the result line red but still fills in the number.
            _result = L.F("Флешка мастера: {0}. Файлы лицензии будут записаны в выбранную папку.", m.Code) + (m.Weak ? " " + L.T("У этой флешки нет заводского номера — привязка слабая; лучше другая флешка.") : "");
            _resultBad = m.Weak;
            refresh();
        };
        sp.Children.Add(pick);
        // The payment field is optional, and a blank value records no payment.
        var amount = Row("amount", L.T("Оплата (необязательно)"),
            L.T("Сколько мастер заплатил за этот срок. Пусто — без оплаты. Запись уходит на сервер при связи."), 120);
        var go = new Button { Content = L.T("Выдать лицензию"), Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        // Issue steps: parse the medium; pick the target folder; confirm replacing an existing
        // valid license there; work out the end date; check the amount; issue; record the payment;
        // clear the form; write the files.
        go.Click += (_, _) => Act(refresh, () =>
        {
            // `MediumId.Parse` returns null for text it cannot read, and this is reported as a bad
            // medium.
            var token = MediumId.Parse(code.Text);
            if (token == null) return (false, Why(CabinetRefusal.BadMedium));
            // The picked folder is used only if it still reads as the medium just parsed.
            // Otherwise the files go to the output folder.
            var folder = _masterFolder is { } st && MediumId.Read(st)?.Id == token ? _masterFolder : null;
            // If the target folder already has a valid license file, the user must agree to
            // replace it. Cancelling stops before anything is recorded.
            if (folder != null && Licensing.CheckFile(Path.Combine(folder, "GarmeLin.lic"), out var have) == LicenseState.Valid
                && MessageBox.Show(L.F("В этой папке уже есть лицензия «{0}». Заменить её новой?", have!.Licensee), "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return (false, L.T("Выдача отменена."));
            // An unknown stored term falls back to the last preset, 24 months.
            var term = Terms.FirstOrDefault(t => t.Key == _form.GetValueOrDefault("term"), Terms[^1]);
            // The end date is today's UTC date shifted by the preset, written as yyyy-MM-dd.
            var until = term.Add(DateTime.UtcNow.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // `sum` stays 0 when the field is blank, and then no payment is recorded.
            decimal sum = 0;
            // A value that is not blank must parse, be above 0 and not exceed 1,000,000.
            if (amount.Text.Trim().Length > 0)
                if (!Text.TryMoney(amount.Text, out sum) || sum <= 0 || sum > 1_000_000)
                    return (false, L.T("Сумма — число, например 49 или 49,90."));
            // A refusal here returns before any payment is recorded.
            var (r, issued) = Cab.Issue(name.Text, country.Text, token, until, Online.Here!, DateTime.UtcNow, "0.0.0");
            if (r != CabinetRefusal.None) return (false, Why(r));
            // The payment goes in as a separate cash event in EUR, in cents, linked to the new
            // license, with the term label as its period.
            if (sum > 0)
                Cab.Record("pay", issued!.LicenseId, new Dictionary<string, string>
                {
                    ["amount"] = ((long)Math.Round(sum * 100)).ToString(CultureInfo.InvariantCulture), ["currency"] = "EUR", ["method"] = "cash",
                    ["period"] = term.Name()
                }, Online.Here!, DateTime.UtcNow);
            // Name, medium and amount are cleared; country and term stay for the next issue.
            _form["name"] = ""; _form["medium"] = ""; _form["amount"] = "";
            _masterFolder = null;
            // The new license will be selected on the licenses tab.
            _selected = issued!.LicenseId;
            // Выдача уже записана в журнал: если файлы не запишутся, их можно записать ещё раз без повторной выдачи.
            return (true, L.T("Лицензия выдана. ") + SavedOrKept(issued, name.Text.Trim(), folder) + " "
                + L.F("Выдача записана временем этого компьютера ({0}). Если часы спешат больше чем на 10 минут, сервер её не примет — проверьте время Windows.", DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)));
        });
        sp.Children.Add(go);
        // The retry block appears while an issue with unwritten files is pending.
        if (_unsaved is { } u)
        {
            var retry = new Button { Content = L.T("Записать файлы ещё раз"), Style = S("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            retry.Click += (_, _) => Act(refresh, () =>
            {
                // The original folder is used only if it still exists; otherwise the files go to
                // the output folder.
                var target = u.Folder is { } d && Directory.Exists(d) ? d : null;
                // Cleared before writing; `SavedOrKept` stores it again if writing fails once
                // more.
                _unsaved = null;
                return (true, SavedOrKept(u.Issued, u.Name, target));
            });
            sp.Children.Add(retry);
            sp.Children.Add(new TextBlock
            {
                Text = L.F("Лицензия «{0}» уже выдана, не хватает только файлов. Повторная выдача не нужна.", u.Name),
                FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
        }
        return Wrap(sp);
    }

    /// <summary>
    /// Места личной лицензии: этот компьютер и одна флешка. Второе место кабинет назначает сам, без интернета;
    /// при выходе на связь сервер закрепляет новые места.
    /// </summary>
    private static FrameworkElement SeatsPage(Action refresh)
    {
        // Reassigns the owner's own license to this computer plus one removable drive, without
        // internet, and writes the new files in both places.
        var sp = Card();
        sp.Children.Add(Label(L.T("Мои рабочие места"),
            L.T("Ваша личная лицензия работает только на двух своих местах: на этом компьютере и на одной флешке, с которой вы ходите проверять компьютеры. Связь с интернетом для неё не обязательна. Копия программы на другой флешке или компьютере работает там как пробная версия на 30 дней (сервер это видит при выходе копии в интернет). Потеряли флешку или её украли — назначьте здесь новую, интернет для этого не нужен. Когда этот компьютер или новая флешка выйдут в интернет, сервер снимет старую флешку и отключит кабинет на ней; сама старая флешка узнает об этом при своём первом выходе в интернет и работать по лицензии перестанет. Пока она в интернет не выходит, остановить её нельзя. Менять места может только кабинет на этом компьютере.")));
        var here = Online.Here;
        // The page needs a valid license in the program folder that allows issuing.
        if (Licensing.CheckFile(Online.LicensePath, out var own) != LicenseState.Valid || own == null || !own.CanIssue)
        {
            sp.Children.Add(new TextBlock { Text = L.T("В папке программы нет вашей лицензии правообладателя или разработчика."), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            return Wrap(sp);
        }
        // Seats can be changed only when the program runs from a fixed disk.
        if (here is { Removable: true })
        {
            sp.Children.Add(new TextBlock { Text = L.T("Назначать места можно только в кабинете на вашем компьютере, а не на флешке: так украденная флешка не сможет переназначить места на себя. Откройте программу на компьютере и вернитесь сюда."), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            return Wrap(sp);
        }
        // `own.Media` lists the media the license is bound to now.
        var seats = own.Media;
        // Each seat is shown formatted, and the one matching the current medium is marked as here.
        sp.Children.Add(new TextBlock { Text = seats.Count == 0
            ? L.T("Места ещё не назначены: лицензия выдана без привязки. Подключите кабинет на этом компьютере («Связь»), затем назначьте флешку кнопкой ниже — при выходе в интернет сервер закрепит этот компьютер и флешку.")
            : L.T("Сейчас места: ") + string.Join("; ", seats.Select(id => MediumId.Format(id) + (id == here?.Id ? " — " + L.T("здесь (этот носитель)") : ""))),
            FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });
        var go = new Button { Content = L.T("Назначить второе место: выбрать папку программы на флешке или компьютере…"),
            Style = S("Btn"), HorizontalAlignment = HorizontalAlignment.Left };
        // The picker opens inside `Act`, so every early return becomes a result line.
        go.Click += (_, _) => Act(refresh, () =>
        {
            // Without the current medium no seat list can be built.
            if (here == null) return (false, L.T("Не удалось определить носитель, с которого запущена программа."));
            var folder = PickFolder(Window.GetWindow(sp));
            if (folder == null) return (false, L.T("Папка не выбрана."));
            var chosen = MediumId.Read(folder);
            if (chosen == null) return (false, L.T("Не удалось определить носитель этой папки."));
            // The second seat must be a different medium from the one running the cabinet.
            if (chosen.Id == here.Id) return (false, L.T("Эта папка на том же носителе, где работает кабинет. Выберите папку на другой флешке или на компьютере."));
            // The second seat must be a removable drive.
            if (!chosen.Removable) return (false, L.T("Кабинет работает на компьютере — второе место должно быть на флешке. Выберите папку на флешке."));
            if (MessageBox.Show(L.F("Назначить вторым местом носитель {0}? Прежнее второе место (если было) перестанет работать по лицензии после выхода на связь.", chosen.Code),
                "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return (false, L.T("Отменено."));
            // The new seat list is exactly two entries: this medium first, then the chosen one.
            var (r, issued) = Cab.Seats(own, new[] { here.Id, chosen.Id }, here, DateTime.UtcNow, "0.0.0");
            if (r != CabinetRefusal.None) return (false, Why(r));
            // Новые файлы лицензии и продления — здесь и в выбранной папке второго места.
            SafeFile.WriteText(Online.LicensePath, issued!.LicenseJson);
            // The renewal file is written next to the program on this medium as well.
            SafeFile.WriteText(Path.Combine(Online.AppDir, "GarmeLin_prodlenie.json"), issued.RenewalJson);
            // The folder is created in case it was removed after picking.
            Directory.CreateDirectory(folder);
            SafeFile.WriteText(Path.Combine(folder, "GarmeLin.lic"), issued.LicenseJson);
            SafeFile.WriteText(Path.Combine(folder, "GarmeLin_prodlenie.json"), issued.RenewalJson);
            // The message names both media and warns when the chosen drive is marked weak.
            return (true, L.F("Готово: места — {0} и {1}. Файлы лицензии записаны в выбранную папку; скопируйте туда программу, если её там ещё нет. При выходе на связь сервер закрепит новые места.", here.Code, chosen.Code) +
                (chosen.Weak ? " " + L.T("У этой флешки нет заводского номера — привязка слабая; лучше другая флешка.") : ""));
        });
        sp.Children.Add(go);
        return Wrap(sp);
    }

    /// <summary>
    /// Пробные версии, известные серверу: копии без лицензии, выходившие в интернет, с какого носителя,
    /// когда начался и кончается пробный срок. «Выдать лицензию» подставляет носитель в форму выдачи.
    /// </summary>
    private static FrameworkElement TrialsPage(Action refresh)
    {
        // Local date formatter for the trial timestamps; text that does not parse is shown as is.
        string When(string iso) => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? Text.Date(d.ToLocalTime()) : iso;
        var sp = Card();
        sp.Children.Add(Label(L.T("Пробные версии"), L.T("Копии программы без лицензии, которые выходили в интернет: номер носителя (флешки или диска), когда начался пробный срок (30 дней), сколько дней осталось, когда была последняя связь. Копия без интернета сюда не попадает. Список обновляется при обмене с сервером. «Выдать лицензию» откроет выдачу с этим номером: программа на том носителе заберёт лицензию сама при следующем выходе в интернет.")));
        // Trials come from the state saved by the last exchange, not from a live request.
        var trials = Cab.State.Trials;
        // With no exchange yet, the page only says so.
        if (Cab.State.SyncedUtc == null)
        {
            sp.Children.Add(new TextBlock { Text = L.T("Обмена с сервером ещё не было — нажмите «Обмен с сервером» вверху."), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            return Wrap(sp);
        }
        // An empty list after an exchange gets its own message.
        if (trials.Count == 0)
        {
            sp.Children.Add(new TextBlock { Text = L.T("Пробных копий, выходивших в интернет, пока нет."), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            return Wrap(sp);
        }
        // Each trial is one grid row: medium, details, and an action or a note.
        foreach (var t in trials)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = MediumId.Format(t.Medium), FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var info = new TextBlock
            {
                Text = L.F("начало {0} · осталось дней — {1} · связь {2}", When(t.Started), t.DaysLeft, When(t.LastSeen))
                    + (t.Version.Length > 0 ? " · " + L.T("версия ") + t.Version : ""),
                FontSize = 13, Foreground = B(t.DaysLeft > 0 ? "Muted" : "Bad"), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            FrameworkElement action;
            // A medium that already has a license gets a note instead of a button.
            if (t.Licensed)
                action = new TextBlock { Text = L.T("лицензия выдана"), Foreground = B("Good"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            else
            {
                var issue = new Button { Content = L.T("Выдать лицензию"), Style = S("BtnGhost") };
                var medium = t.Medium;
                // Fills the medium into the issue form, drops any picked folder and switches to
                // the issue tab.
                issue.Click += (_, _) =>
                {
                    _form["medium"] = MediumId.Format(medium);
                    _masterFolder = null;
                    _tab = "issue";
                    _result = null;
                    refresh();
                };
                action = issue;
            }
            Grid.SetColumn(action, 2);
            row.Children.Add(action);
            sp.Children.Add(row);
        }
        return Wrap(sp);
    }

    /// <summary>Журнал действий этого кабинета: всё, что сделано, и решение сервера (принято или отказано с причиной).</summary>
    private static FrameworkElement JournalPage()
    {
        // Lists this cabinet's events newest first, each with its id and whether the server
        // accepted, refused or has not yet seen it.
        var sp = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Журнал действий этого кабинета"), FontSize = 15, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("Все действия кабинета по порядку, с номером «ключ:счётчик» — он один на весь мир, поэтому действия двух кабинетов не спутаются. Журнал только дописывается. «Ждёт отправки» — уйдёт на сервер при связи; «не принято» — сервер отказал и объяснил почему.")));
        sp.Children.Add(head);
        var rows = new StackPanel();
        // `Enumerable.Reverse` returns a reversed copy, so the cabinet's own event list keeps its
        // order.
        var events = Enumerable.Reverse(Cab.Events).ToList();
        if (events.Count == 0)
            rows.Children.Add(new TextBlock { Text = L.T("Действий пока нет."), Foreground = B("Muted"), FontSize = 14 });
        foreach (var e in events)
        {
            // The licensee name is shown when the license is known, otherwise the raw license id.
            var who = Cab.Known(e.LicenseId)?.Licensee ?? e.LicenseId;
            // Event times are parsed as UTC and shown in local time; text that does not parse is
            // shown as is.
            var date = DateTime.TryParse(e.At, null, DateTimeStyles.AdjustToUniversal, out var t)
                ? Text.Date(t.ToLocalTime()) + " " + t.ToLocalTime().ToString("HH:mm") : e.At;
            var card = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            card.Children.Add(new TextBlock { Text = date + " · " + TypeName(e.Type) + " · " + who, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            // A rejection wins over the synced flag; otherwise the event is either accepted or
            // still waiting to be sent.
            card.Children.Add(new TextBlock { Text = e.Id + " · " + (e.Rejected != null ? L.T("не принято: ") + e.Rejected : e.Synced ? L.T("принято сервером") : L.T("ждёт отправки")), FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = e.Rejected != null ? B("Bad") : e.Synced ? B("Muted") : B("Warn") });
            rows.Children.Add(card);
        }
        sp.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return sp;
    }

    /// <summary>
    /// Maps local event types to readable names; an unknown type is shown as is.
    /// </summary>
    static string TypeName(string t) => t switch
    { "issue" => L.T("выдача"), "renew" => L.T("продление без интернета"), "pay" => L.T("оплата"), "note" => L.T("заметка"), "revoke" => L.T("отзыв"), _ => t };

    private static FrameworkElement LinkPage(Window owner, Action refresh)
    {
        // Shows the key id, role, media and delegation limits, any violations, and buttons for
        // pairing again or replacing a revoked key.
        var cab = Cab;
        var sp = Card();
        sp.Children.Add(Label(L.T("Ключ и связь"),
            L.T("Номер ключа кабинета и носитель, к которому он привязан: если кабинет скопировать на другую флешку, копия подписывать не станет. Доверенность ключа действует 30 дней и продлевается при каждом обмене с сервером. Пока сервер видит нарушения, ключ не продлевается.")));
        // Adds a row with a 220-pixel label and a wrapping value.
        void Row(string label, string value)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = label, Width = 220, FontSize = 14, Foreground = B("Muted") });
            row.Children.Add(new TextBlock { Text = value, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            sp.Children.Add(row);
        }
        Row(L.T("Номер ключа"), cab.KeyId);
        // Any role other than "owner" is shown as agent.
        Row(L.T("Роль"), cab.Delegation?.Role == "owner" ? L.T("правообладатель") : L.T("агент"));
        // The delegation medium is formatted only when it is 16 characters; otherwise a dash.
        Row(L.T("Носитель кабинета"), cab.Delegation?.Medium is { Length: 16 } m ? MediumId.Format(m) : "—");
        Row(L.T("Носитель сейчас"), Online.Here?.Code ?? "—");
        Row(L.T("Ключ действует до"), cab.Delegation?.ValidUntil is { Length: 10 } u
            ? Text.Date(DateTime.ParseExact(u, "yyyy-MM-dd", CultureInfo.InvariantCulture)) : "—");
        // Shows the delegation's limit on unconfirmed media next to the cabinet's current count.
        Row(L.T("Без подтверждения можно"), cab.Delegation != null
            ? L.F("{0} носителей (сейчас {1})", cab.Delegation.MaxUnconfirmed, cab.UnconfirmedMedia()) : "—");
        // The violations saved by the last exchange are listed one per line.
        if (cab.State.Violations.Count > 0)
        {
            sp.Children.Add(new TextBlock { Text = L.T("Нарушения, найденные сервером:"), FontWeight = FontWeights.SemiBold, Foreground = B("Bad"), Margin = new Thickness(0, 10, 0, 4) });
            foreach (var v in cab.State.Violations)
                sp.Children.Add(new TextBlock { Text = "· " + v, Foreground = B("Bad"), TextWrapping = TextWrapping.Wrap });
        }
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var again = new Button { Content = L.T("Подключить заново"), Style = S("BtnGhost"), Margin = new Thickness(0, 0, 8, 6) };
        // After confirmation the delegation is cleared, so the next `Build` shows the pairing
        // panel; the key and journal stay.
        again.Click += (_, _) =>
        {
            if (MessageBox.Show(L.T("Подключить кабинет заново? До подключения (нужен интернет) кабинет не сможет выдавать и продлевать. Ключ и журнал сохранятся."),
                "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            { cab.ClearDelegation(); refresh(); }
        };
        buttons.Children.Add(again);
        buttons.Children.Add(Ui.Help(L.T("Если ключ давно не продлевался (например, кабинет долго был без интернета и срок доверенности прошёл), подключите кабинет к серверу заново: ключ и журнал останутся прежними.")));
        // The new-key button appears only once the key is known to be revoked.
        if (cab.Revoked)
        {
            var newKey = new Button { Content = L.T("Создать новый ключ кабинета"), Style = S("Btn"), Margin = new Thickness(0, 0, 8, 6) };
            newKey.Click += (_, _) =>
            {
                if (MessageBox.Show(L.T("Ключ этого кабинета отозван. Создать новый ключ? Старый ключ и журнал действий сохранятся в папке «arhiv» внутри папки «kabinet». Новый ключ нужно будет подключить к серверу (нужен интернет и вход)."),
                    "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // The old key and journal are archived, and `_cab` is reset so the next access to
                // `Cab` opens the cabinet folder again.
                cab.Archive(DateTime.UtcNow);
                _cab = null;
                _result = null;
                refresh();
            };
            buttons.Children.Add(newKey);
            buttons.Children.Add(Ui.Help(L.T("Отозванный ключ больше ничего не подписывает. Новый ключ создаётся здесь же и подключается к серверу так же, как первый.")));
        }
        sp.Children.Add(buttons);
        var root = new StackPanel();
        root.Children.Add(Wrap(sp));
        root.Children.Add(SitePanel(owner));
        return root;
    }

    /// <summary>Кнопка кабинета на сайте. Перед открытием проверяется связь с сервером.</summary>
    private static FrameworkElement SitePanel(Window owner)
    {
        // Opens the server cabinet after a reachability check, using a fresh signed login link
        // when the cabinet can make one.
        var sp = Card();
        sp.Children.Add(Label(L.T("Кабинет на сайте"),
            L.T("Та же база на сервере, открывается и с телефона: агенты, выгрузки в Excel, продление срока лицензий, ключи кабинетов и нарушения. Нужен интернет.")));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("Muted"), FontSize = 14, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        var open = new Button { Content = L.T("Открыть кабинет на сайте"), Style = S("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += async (_, _) =>
        {
            open.IsEnabled = false;
            status.Visibility = Visibility.Visible;
            status.Foreground = B("Muted");
            status.Text = L.T("Проверяю связь с кабинетом…");
            // Nothing is opened unless the health check succeeds.
            if (await Reachable())
            {
                // Свежий вход по подписанной ссылке — если есть доверенность; иначе просто адрес кабинета.
                var login = await LoginUrl();
                // The status says which kind of opening follows: a signed login or the plain
                // address.
                status.Text = login != null ? L.T("Открываю кабинет…") : L.T("Кабинет доступен.");
                // No message handler is passed, so this window ignores messages from the page.
                OpenWindow(owner, status, login ?? Url, null);
            }
            else
            {
                status.Foreground = B("Warn");
                status.Text = L.T("Кабинет сейчас недоступен: нет интернета или адрес сервера ещё не подключён. Проверьте подключение и нажмите «Открыть кабинет на сайте» ещё раз.");
            }
            open.IsEnabled = true;
        };
        sp.Children.Add(status);
        sp.Children.Add(open);
        return Wrap(sp);
    }

    /// <summary>Свежая подписанная ссылка входа в кабинет на сервере. null без интернета или доверенности.</summary>
    private static async Task<string?> LoginUrl()
    {
        // A signed login needs a delegation and an unlocked key.
        if (Cab.Delegation == null || !Cab.Unlocked) return null;
        try
        {
            // An 8-second timeout keeps the button from waiting long on a slow connection.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // The server first returns a one-time nonce.
            var n = JsonNode.Parse(await (await http.PostAsync(Base + "/kabinet/api/auth/program/challenge", JsonBody(new JsonObject()))).Content.ReadAsStringAsync());
            // A reply without a nonce string gives null, and the plain address is opened instead.
            if (n?["nonce"]?.GetValue<string>() is not { } nonce) return null;
            // The cabinet signs a fixed prefix joined to the nonce, and the server checks it
            // against the key id.
            var r = await http.PostAsync(Base + "/kabinet/api/auth/program", JsonBody(new JsonObject
            {
                ["keyId"] = Cab.KeyId, ["nonce"] = nonce, ["signature"] = Cab.SignPayload("anpd-kabinet-login|" + nonce),
            }));
            if (!r.IsSuccessStatusCode) return null;
            var rel = JsonNode.Parse(await r.Content.ReadAsStringAsync())?["url"]?.GetValue<string>();
            // Only a relative path starting with "/kabinet/vhod/" is accepted, and it is joined to
            // `Base`; any other value gives null.
            return rel != null && rel.StartsWith("/kabinet/vhod/", StringComparison.Ordinal) ? Base + rel : null;
        }
        catch { return null; }
    }

    /// <summary>Есть ли связь с сервером кабинета.</summary>
    private static async Task<bool> Reachable()
    {
        // A 6-second timeout applies; any exception, timeout included, counts as unreachable.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var response = await http.GetAsync(Base + "/api/v1/health");
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Папка данных встроенного браузера кабинета: рядом с программой, иначе в профиле пользователя,
    /// иначе во временной папке.
    /// </summary>
    internal static string DataFolder()
    {
        // Each candidate is created and then tested by writing and deleting a probe file. The
        // first one that works is returned.
        foreach (var folder in new[] { Path.Combine(AppContext.BaseDirectory, "kabinet_dannye"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeLin", "kabinet") })
        {
            try { Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, ".probe"), ""); File.Delete(Path.Combine(folder, ".probe")); return folder; }
            catch { }
        }
        // The temporary folder is returned without a probe.
        return Path.Combine(Path.GetTempPath(), "GarmeLin_kabinet");
    }

    /// <summary>
    /// The cabinet window that is open now, or null; the `Closed` handler clears it.
    /// </summary>
    private static Window? _open;

    /// <summary>
    /// Кабинет открывается внутри программы, а не в браузере: так браузерные расширения не получают его содержимое.
    /// Без встроенного браузера кабинет открывается в обычном.
    /// </summary>
    private static async void OpenWindow(Window owner, TextBlock status, string url, Func<string, bool>? onMessage)
    {
        // Only one cabinet window exists; a repeat click restores and focuses it. A window open on
        // another address is closed when pairing asks for one, so the pairing handler is attached.
        if (_open != null && (onMessage == null || _open.Tag as string == url))
        {
            // A minimized window is restored before it is activated.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }
        // Closing the old window runs its `Closed` handler, which clears `_open` and disposes its
        // browser.
        _open?.Close();
        string? runtime = null;
        // The call throws when no browser runtime is installed, and that leaves `runtime` null.
        try { runtime = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { }
        // Without the runtime the address opens in the default browser, and a failure to do so is
        // ignored.
        if (runtime == null)
        {
            status.Foreground = B("Warn");
            status.Text = L.T("В этой Windows нет встроенного браузера для кабинета — открываю кабинет в обычном браузере.");
            try { Ui.Open(url); } catch { }
            return;
        }
        // The browser control is created before the window so it can be the window's content.
        var web = new Microsoft.Web.WebView2.Wpf.WebView2();
        var win = new Window
        {
            Title = L.T("Личный кабинет") + " — GarmeLin", Owner = owner, Width = 1180, Height = 820,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = web, Background = B("Bg"), Tag = url,
        };
        // Recorded before `Show`, so a quick second click finds this window.
        _open = win;
        // Closing clears the field and disposes the browser control.
        win.Closed += (_, _) => { _open = null; web.Dispose(); };
        win.Show();
        try
        {
            // Browser data is kept in the folder chosen by `DataFolder`.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, DataFolder());
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Only the host of `Base` is allowed for navigation and for messages.
            var host = new Uri(Base).Host;
            core.NavigationStarting += (_, e) =>
            {
                // Кабинет не уходит на другие адреса: внешние ссылки открываются в обычном браузере.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && (u.Host == host || u.Scheme is "about" or "data" or "blob")) return;
                // Navigation to any other host is cancelled inside the window.
                e.Cancel = true;
                // A cancelled address opens externally only if `Text.IsWebLink` accepts it.
                if (Text.IsWebLink(e.Uri)) try { Ui.Open(e.Uri); } catch { }
            };
            // New-window requests never open inside the program; links that pass `Text.IsWebLink`
            // go to the default browser.
            core.NewWindowRequested += (_, e) => { e.Handled = true; if (Text.IsWebLink(e.Uri)) try { Ui.Open(e.Uri); } catch { } };
            if (onMessage != null)
                core.WebMessageReceived += (_, e) =>
                {
                    // Messages from pages on other hosts are dropped before the handler sees them.
                    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var u) || u.Host != host) return;
                    // The handler's true result closes the window, which ends the pairing flow.
                    if (onMessage(e.WebMessageAsJson)) win.Close();
                };
            // Navigation starts only after all handlers are attached.
            core.Navigate(url);
        }
        catch (Exception ex)
        {
            // If the browser fails to start, the window stays open and shows the reason plus the
            // plain address.
            win.Content = new TextBlock
            {
                Text = L.T("Не удалось открыть кабинет в программе: ") + Text.ErrorReason(ex) + "\n\n"
                    + L.T("Кабинет можно открыть в обычном браузере: ") + Url,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24), FontSize = 15, Foreground = B("Fg"),
            };
        }
    }

    /// <summary>
    /// Runs a local cabinet action, shows its message in the result line and starts an exchange
    /// when it succeeds. Any exception becomes a red result line.
    /// </summary>
    private static void Act(Action refresh, Func<(bool Ok, string Message)> action)
    {
        try
        {
            // The action returns success and message together.
            var (ok, message) = action();
            _result = message;
            _resultBad = !ok;
            // Only a successful action triggers an exchange; the task is not awaited.
            if (ok) _ = SyncAsync(refresh);
        }
        catch (Exception ex)
        {
            _result = L.T("Не удалось: ") + Text.ErrorReason(ex);
            _resultBad = true;
        }
        // The screen is rebuilt in every case, error included.
        refresh();
    }

    /// <summary>
    /// Записать файлы выданной лицензии; если не вышло — запомнить выдачу, чтобы записать файлы ещё раз
    /// без повторной выдачи и второй оплаты.
    /// </summary>
    private static string SavedOrKept(CabinetIssued x, string label, string? folder)
    {
        // Returns the normal saved-files message when writing works.
        try { return Saved(x, label, folder); }
        catch (Exception ex)
        {
            // The issue is kept so the issue page can offer to write its files again.
            _unsaved = (x, label, folder);
            return L.F("Выдача и оплата записаны в журнал кабинета, но файлы лицензии записать не удалось ({0}). Нажмите «Записать файлы ещё раз».", Text.ErrorReason(ex));
        }
    }

    /// <summary>Понятный текст причины отказа обмена кабинета: код сервера дословно показывать нельзя.</summary>
    private static string SyncError(string code) => code switch
    {
        "time" => L.T("часы этого компьютера расходятся с сервером больше чем на 10 минут — поправьте дату и время Windows и повторите обмен."),
        "account" => L.T("учётная запись кабинета отключена правообладателем."),
        "" or null => L.T("причина неизвестна — повторите позже."),
        "key" or "signature" => L.T("сервер не узнал ключ этого кабинета — «Связь» → «Подключить заново»."),
        "bad_request" => L.T("сервер не понял запрос — обновите программу."),
        "limit" => L.T("слишком много обменов подряд — повторите через несколько минут."),
        _ => code
    };

    /// <summary>Записать файлы лицензии и продления: в выбранную папку мастера или в папку выдачи рядом с программой.</summary>
    private static string Saved(CabinetIssued x, string label, string? folder)
    {
        // With no folder, a new one is made under `OutDir` from the label: letters, digits,
        // spaces, '-' and '_' are kept, the result is trimmed, spaces become '_', and a local
        // timestamp is appended. "Auto Service & Co" becomes "Auto_Service__Co_" followed by the
        // timestamp.
        var dir = folder ?? Path.Combine(OutDir, new string(label.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray())
                                               .Trim().Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture));
        // The folder is created if it is missing.
        Directory.CreateDirectory(dir);
        // An empty LicenseJson writes only the renewal file, so an existing GarmeLin.lic in the
        // folder is left untouched.
        if (x.LicenseJson.Length > 0) SafeFile.WriteText(Path.Combine(dir, "GarmeLin.lic"), x.LicenseJson);
        // The renewal file is written every time.
        SafeFile.WriteText(Path.Combine(dir, "GarmeLin_prodlenie.json"), x.RenewalJson);
        // `ValidUntil` must be yyyy-MM-dd; any other value throws, and `SavedOrKept` turns that
        // into the retry path.
        var until = Text.Date(DateTime.ParseExact(x.ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The message depends on whether the files went to the master's drive or to a local
        // folder.
        return folder == null
            ? L.F("Файлы для мастера сохранены в папку {0} — передайте их мастеру и положите рядом с его программой. Без связи программа мастера работает до {1}.", dir, until)
            : L.F("Файлы записаны на флешку мастера. Программа мастера работает без связи до {0}.", until);
    }

    /// <summary>
    /// Asks for a folder and returns null when the dialog is cancelled.
    /// </summary>
    private static string? PickFolder(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L.T("Папка программы на флешке мастера"),
        };
        // Only a confirmed dialog returns the chosen path.
        return dialog.ShowDialog(owner) != true ? null : dialog.FolderName;
    }

    /// <summary>
    /// Maps each cabinet refusal to user text; any value not listed gets the generic
    /// check-your-input text about name and country.
    /// </summary>
    public static string Why(CabinetRefusal r) => r switch
    {
        CabinetRefusal.NoKey => L.T("Кабинет ещё не создан."),
        CabinetRefusal.Locked => L.T("Кабинет закрыт — введите пароль кабинета."),
        CabinetRefusal.NotPaired => L.T("Кабинет не подключён к серверу."),
        CabinetRefusal.KeyExpired => L.T("Срок ключа кабинета закончился. Подключитесь к интернету и нажмите «Обмен с сервером» — ключ продлится сам. Если не продлевается — «Связь» → «Подключить заново»."),
        CabinetRefusal.KeyRevoked => L.T("Правообладатель отозвал ключ этого кабинета. Выдавать и продлевать с него больше нельзя."),
        CabinetRefusal.OtherMedium => L.T("Кабинет запущен не с того носителя, к которому привязан (похоже, его скопировали). Запустите программу с той флешки или диска, где кабинет создан."),
        CabinetRefusal.BadMedium => L.T("Номер носителя мастера неверный: 16 знаков, например ABCD-EFGH-JKMN-PQRS. Мастер видит его в программе: «О программе» → «Номер носителя»."),
        CabinetRefusal.NotConfirmed => L.T("На этот носитель уже было действие без связи, а мастер с тех пор не выходил в интернет. Следующее действие — после того, как программа мастера хоть раз выйдет на связь и кабинет обменяется с сервером. Так нельзя обойти правило «связь раз в месяц»."),
        CabinetRefusal.Quota => L.T("Слишком много выдач без подтверждения. Дождитесь, пока мастера выйдут на связь, и сделайте обмен с сервером."),
        CabinetRefusal.BadTerm => L.T("Срок — от сегодня и не дольше 24 месяцев."),
        CabinetRefusal.NotOwn => L.T("Это не ваша лицензия: продлевать и менять её может тот, кто её выдал, или правообладатель."),
        CabinetRefusal.Unknown => L.T("Кабинет не знает эту лицензию — сделайте обмен с сервером."),
        CabinetRefusal.LicenseClosed => L.T("Лицензия отозвана или её срок закончился — продлевать без интернета нельзя."),
        _ => L.T("Проверьте введённые данные: имя мастера и страна из двух латинских букв (например DE).")
    };

    // ======================================================================
    // Разметка
    // ======================================================================

    private static StackPanel Card()
    {
        // A plain stack panel; `Wrap` adds the card look.
        return new StackPanel();
    }

    private static Border Wrap(StackPanel sp)
    {
        // Wraps a panel in the shared rounded card style with a 860-pixel maximum width.
        return new Border
        {
            Child = sp,
            Background = B("Panel"), BorderBrush = B("Border"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 0, 10),
            MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// Page heading: large bold text followed by a help marker.
    /// </summary>
    private static FrameworkElement Head(string text, string help)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        sp.Children.Add(new TextBlock { Text = text, FontSize = 22, FontWeight = FontWeights.Bold });
        sp.Children.Add(Ui.Help(help));
        return sp;
    }

    /// <summary>
    /// Section heading inside a card, with a help marker.
    /// </summary>
    private static FrameworkElement Label(string text, string help)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        sp.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold });
        sp.Children.Add(Ui.Help(help));
        return sp;
    }

    /// <summary>
    /// Text box in the app's colours with a name for screen readers.
    /// </summary>
    private static TextBox Box(string value, double width, string name)
    {
        var tb = new TextBox
        {
            Text = value, Width = width, FontSize = 14, Padding = new Thickness(4, 3, 4, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"),
        };
        // Every field made here is limited to 200 characters.
        tb.MaxLength = 200;
        // The name is what assistive tools read for this field.
        AutomationProperties.SetName(tb, name);
        return tb;
    }

    /// <summary>
    /// Password box with the same look as `Box` and a fixed 260-pixel width.
    /// </summary>
    private static PasswordBox Pass(string name)
    {
        var pb = new PasswordBox
        {
            Width = 260, FontSize = 14, Padding = new Thickness(4, 3, 4, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"),
        };
        AutomationProperties.SetName(pb, name);
        return pb;
    }

    /// <summary>
    /// Shared help text for both password panels.
    /// </summary>
    private static string PassHelp =>
        L.T("Пароль защищает ключ кабинета на этом носителе: без него кабинет не откроется. Не короче 8 знаков. Восстановить забытый пароль нельзя: этот ключ останется закрытым. Тогда правообладатель отзывает старый ключ, и на этом носителе создаётся новый.");

    /// <summary>Строка «подпись — поле — справка». Подпись слева фиксированной ширины, чтобы поля стояли в один столбец.</summary>
    private static FrameworkElement Labeled(string label, FrameworkElement control, string? help = null)
    {
        // Row of a fixed 170-pixel label, the control and an optional help marker.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        row.Children.Add(new TextBlock { Text = label, Width = 170, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(control);
        if (help != null) row.Children.Add(Ui.Help(help));
        return row;
    }

    /// <summary>Текст-подсказка поверх пустого поля.</summary>
    private static FrameworkElement Hinted(TextBox tb, string hint)
    {
        // The grid takes over the box's margin and the box's own margin is set to zero, so the
        // hint lines up with the text.
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Margin = tb.Margin };
        tb.Margin = new Thickness(0);
        var hintBlock = new TextBlock
        {
            Text = hint, Foreground = B("Muted"), FontSize = 13,
            Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        // The hint shows only while the box is empty; it ignores the mouse, so clicks reach the
        // box.
        tb.TextChanged += (_, _) => hintBlock.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        grid.Children.Add(tb);
        grid.Children.Add(hintBlock);
        return grid;
    }

    /// <summary>
    /// Message line for errors inside a card; `Bad` fills it in.
    /// </summary>
    private static TextBlock Msg() => new()
    {
        Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 700, FontSize = 14
    };

    /// <summary>
    /// Shows an error in the given line in the error colour.
    /// </summary>
    private static void Bad(TextBlock msg, string text)
    {
        msg.Foreground = B("Bad");
        msg.Text = text;
    }
}
