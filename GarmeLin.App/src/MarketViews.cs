/*
 * Builds the two WPF pages of the craftsman marketplace in code: a client page (find craftsmen by
 * postal code, post a request, follow offers) and a craftsman page (own profile, nearby requests,
 * own offers). Each page is a vertical StackPanel of cards built from small shared factories that
 * pull brushes and styles from application resources. Button handlers call ServerClient
 * asynchronously and then rebuild their part of the panel. A shared status paragraph per page
 * shows results and errors. The chat and complaint panels are built the same way for both sides,
 * and the caller passes in the side-specific server calls.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

// Разделы биржи мастеров: клиентский (найти мастера, подать заявку) и мастерской (свой профиль,
// заявки рядом, мои отклики).
internal static class MarketViews {
    // Раздел включён; в отладочной сборке его включает и переменная ANPD_BIRZHA=1.
    public static readonly bool Enabled = true;

    /// <summary>
    /// True whenever Enabled is set; otherwise only a dev build with the environment variable
    /// ANPD_BIRZHA equal to "1" turns the section on.
    /// </summary>
    public static bool On => Enabled || (Online.IsDevBuild && Environment.GetEnvironmentVariable("ANPD_BIRZHA") == "1");

    // Услуги биржи и их подписи.
    public static readonly string[] Services = ["cleaning", "windows", "upgrade", "build", "setup", "virus", "data", "diagnostics", "other"];

    /// <summary>
    /// Maps a service key from Services to its localized label; any key not listed, including
    /// "other", falls back to the "other" label.
    /// </summary>
    public static string ServiceName(string s) => s switch {
        "cleaning" => L.T("чистка и замена термопасты"),
        "windows" => L.T("установка Windows"),
        "upgrade" => L.T("улучшение: память, диск, видеокарта"),
        "build" => L.T("сборка компьютера"),
        "setup" => L.T("настройка"),
        "virus" => L.T("удаление вирусов"),
        "data" => L.T("перенос данных"),
        "diagnostics" => L.T("диагностика"),
        _ => L.T("другое"),
    };

    /// <summary>
    /// Looks up a brush by resource key in the application resources and casts it, so the key must
    /// name a Brush there.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// Same lookup as B, but for a Style; used for the "Btn" and "BtnGhost" button styles.
    /// </summary>
    static Style S(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// Page heading: large semibold text that wraps, with a bottom gap before the first card.
    /// </summary>
    static TextBlock Title(string t) => new() {
        Text = t, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Wrapping body text; muted selects the "Muted" brush instead of "Fg", used for hints and
    /// status lines.
    /// </summary>
    static TextBlock Para(string t, bool muted = false) => new() {
        Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 6),
        Foreground = B(muted ? "Muted" : "Fg"),
    };

    /// <summary>
    /// Rounded panel that wraps each logical block (search, form, one result) and spaces it from
    /// the next card.
    /// </summary>
    static Border Card(UIElement child) => new() {
        Background = B("Panel"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
        Margin = new Thickness(0, 0, 0, 12), Child = child,
    };

    /// <summary>
    /// Themed text box with a fixed width; max becomes MaxLength, so the postal code boxes accept
    /// at most 5 characters and price boxes 7.
    /// </summary>
    static TextBox Box(string name, double width, int max = 200)
    {
        var box = new TextBox {
            Width = width, FontSize = 14, Padding = new Thickness(4, 3, 4, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"), MaxLength = max,
        };
        // The automation name gives the box an accessible label, because the visible label is a
        // separate TextBlock or nothing at all.
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// Lays out the given elements left to right in one row, in argument order.
    /// </summary>
    static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        foreach (var i in items) row.Children.Add(i);
        return row;
    }

    /// <summary>
    /// main picks the filled "Btn" style, otherwise the ghost style; the right margin spaces
    /// buttons in a row.
    /// </summary>
    static Button Btn(string text, bool main = true) => new() {
        Content = text, Style = S(main ? "Btn" : "BtnGhost"), Margin = new Thickness(0, 0, 8, 0),
    };

    /// <summary>
    /// Text for the left of an input, centered vertically so it lines up with the box beside it.
    /// </summary>
    static TextBlock Label(string t) => new() {
        Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        Foreground = B("Fg"),
    };

    /// <summary>
    /// Service picker. With any = true, item 0 is "any service" and item i maps to Services[i - 1];
    /// with any = false, item i maps straight to Services[i]. Index 0 is preselected in both cases.
    /// </summary>
    static ComboBox ServiceBox(bool any)
    {
        var box = new ComboBox { Width = 260, Margin = new Thickness(0, 0, 8, 0) };
        if (any) box.Items.Add(L.T("любая услуга"));
        foreach (var s in Services) box.Items.Add(ServiceName(s));
        box.SelectedIndex = 0;
        AutomationProperties.SetName(box, L.T("Услуга"));
        return box;
    }

    /// <summary>
    /// Attribution line for the postal-code data, shown on both pages.
    /// </summary>
    static TextBlock Credit() => Para(L.T("Почтовые индексы: GeoNames (www.geonames.org), лицензия CC BY 4.0."), muted: true);

    // ===================================================================== клиент

    // Без оценки — «отзывов пока нет».
    static string Stars(double? s, int n) => s == null ? L.T("отзывов пока нет") : "★ " + Text.Num(s.Value, "0.0") + " (" + L.F("отзывов: {0}", n) + ")";

    /// <summary>
    /// Builds the client page. Searching works for everyone. Posting and tracking requests needs a
    /// client passport, which exists only after consent to send data in Settings; without one the
    /// page stops after the search part. LoadMine is a local function that shares passport, mine
    /// and status with the handlers below.
    /// </summary>
    public static FrameworkElement Client(ServerClient server)
    {
        var sp = new StackPanel { MaxWidth = 860, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        sp.Children.Add(Title(L.T("Мастера рядом")));
        // One status line is shared by search, request posting, acceptance and reviews, so each
        // action overwrites the last message.
        var status = Para("", muted: true);

        // Шаг 1: найти мастера по индексу (адрес не отдаётся никогда).
        var results = new StackPanel();
        // Search inputs: postal code (5 characters at most) and a service filter whose first item
        // means no filter.
        var code = Box(L.T("Почтовый индекс"), 90, max: 5);
        var service = ServiceBox(any: true);
        var go = Btn(L.T("Найти"));
        go.Click += async (_, _) => {
            // Old results are cleared before the await, so a failed search leaves an empty list
            // rather than stale cards.
            results.Children.Clear();
            status.Text = L.T("Связываюсь с сервером…");
            // Picking "any service" (index 0) sends null as the filter; index 3, for example,
            // sends Services[2], "upgrade". The call returns the resolved place name and the list,
            // and a null list means an unknown code or no connection.
            var (place, list) = await server.MarketNearbyAsync(code.Text.Trim(),
                service.SelectedIndex > 0 ? Services[service.SelectedIndex - 1] : null);
            if (list == null) { status.Text = L.T("Индекс не найден или нет связи с сервером."); return; }
            // An empty but non-null list is a valid answer and names the place that was searched
            // around.
            status.Text = list.Count == 0 ? L.F("Рядом с {0} пока нет мастеров, которые разрешили себя показывать.", place) : "";
            foreach (var t in list) {
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = t.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = B("Fg") });
                // Place, rough distance and rating share one row with the help icon that explains
                // how reviews work.
                col.Children.Add(Row(Para(L.F("{0}, около {1} км · {2}", t.Place, t.Km, Stars(t.Stars, t.Reviews))), Ui.Help(ReviewsHelp)));
                col.Children.Add(Para(string.Join(", ", t.Services.Select(ServiceName)), muted: true));
                // Business craftsmen show their legal details; private persons get the notice that
                // consumer rights do not apply.
                col.Children.Add(Para(t.Business ? L.T("Предприниматель: ") + t.Impressum
                    : L.T("Частное лицо — права потребителя при договоре с частным лицом не действуют."), muted: true));
                // Each result card carries its own complaint panel aimed at that craftsman's
                // profile id.
                col.Children.Add(Complaint(server, "profile", t.Id, L.T("профиль мастера")));
                results.Children.Add(Card(col));
            }
        };
        sp.Children.Add(Card(new StackPanel {
            Children = {
                Row(Label(L.T("Индекс")), code, service, go,
                    Ui.Help(L.T("Мастера показаны по расстоянию: ближе — выше. Место в списке нельзя купить, оценки на порядок не влияют. Видны только мастера, которые сами разрешили себя показывать и работают в радиусе до вас. Договор и оплату вы обсуждаете с мастером напрямую: площадка денег не берёт и стороной договора не является."))),
                Credit(),
            },
        }));
        // Results sit above the status line, so messages show under the list.
        sp.Children.Add(results);
        sp.Children.Add(status);

        // Шаг 2: подать заявку — нужен паспорт клиента (согласие на отправку сведений).
        var passport = App.Settings.SendData == true ? ClientPassport.For(Online.AppDir, Online.Here, DateTime.UtcNow) : null;
        if (passport == null) {
            sp.Children.Add(Card(Para(L.T("Чтобы подать заявку мастерам, дайте согласие на отправку сведений в разделе «Настройки»."))));
            return sp;
        }
        var mine = new StackPanel();
        var askService = ServiceBox(any: false);
        // Multi-line description box, up to 2000 characters, that grows from a 60-pixel minimum
        // height.
        var askText = Box(L.T("Что нужно сделать"), 600, max: 2000); askText.AcceptsReturn = true; askText.TextWrapping = TextWrapping.Wrap; askText.MinHeight = 60;
        var askPrice = Box(L.T("Своя цена, €"), 90, max: 7);
        var askCode = Box(L.T("Почтовый индекс"), 90, max: 5);
        var send = Btn(L.T("Подать заявку"));
        send.Click += async (_, _) => {
            // Price is optional. A comma is read as the decimal point under invariant culture, so
            // "12,50" becomes 12.50. Anything unparsable, zero or negative becomes null, meaning
            // craftsmen name their own price.
            decimal? price = decimal.TryParse(askPrice.Text.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
            // The description is the only field checked here; the postal code and the rest are
            // left to the server, whose refusal shows as a null id.
            if (askText.Text.Trim().Length == 0) { status.Text = L.T("Опишите, что нужно сделать."); return; }
            // askService has no "any" item, so its index maps straight into Services. The request
            // expires 14 days from today's UTC date, sent as yyyy-MM-dd.
            var id = await server.MarketRequestAsync(passport, Services[askService.SelectedIndex],
                askText.Text.Trim(), price, askCode.Text.Trim(), DateTime.UtcNow.AddDays(14).ToString("yyyy-MM-dd"));
            status.Text = id != null ? L.T("Заявка подана. Мастера рядом увидят её и предложат цену.") : L.T("Заявка не подана: проверьте индекс, нет связи с сервером или сегодня подано уже 5 заявок.");
            // Only on success is the description cleared and the request list reloaded; the price
            // and postal code are kept.
            if (id != null) { askText.Text = ""; await LoadMine(); }
        };
        sp.Children.Add(new TextBlock { Text = L.T("Мои заявки"), FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) });
        sp.Children.Add(Card(new StackPanel {
            Children = {
                Row(askService, Label(L.T("Индекс")), askCode, Label(L.T("Цена, €")), askPrice,
                    Ui.Help(L.T("Цену можно не указывать — тогда мастера предложат свою. Заявка видна мастерам в радиусе их работы 14 дней; ваш номер и имя они не видят."))),
                askText,
                Row(send),
            },
        }));
        sp.Children.Add(mine);
        // First load of the client's requests starts without waiting; its result fills the mine
        // panel later.
        _ = LoadMine();
        return sp;

        // Мои заявки: отклики мастеров, переписка, принятие, завершение и отзыв.
        async Task LoadMine()
        {
            // Fetches every request tied to this passport; the panel is cleared only after the
            // reply, so the old list stays visible while loading.
            var asks = await server.MarketMineAsync(passport);
            mine.Children.Clear();
            if (asks == null) { mine.Children.Add(Para(L.T("Нет связи с сервером — заявки не загрузились."), muted: true)); return; }
            foreach (var r in asks) {
                var col = new StackPanel();
                col.Children.Add(new TextBlock { Text = ServiceName(r.Service) + " · " + Status(r.Status), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = B("Fg") });
                col.Children.Add(Para(r.Text));
                // Moderation notes for a hidden request or a hidden review, each with date and
                // reason.
                if (r.Hidden != null) col.Children.Add(Hidden(L.T("Заявка скрыта {0} после жалобы: мастера её не видят."), r.Hidden));
                if (r.ReviewHidden != null) col.Children.Add(Hidden(L.T("Ваш отзыв скрыт {0} после жалобы."), r.ReviewHidden));
                foreach (var o in r.Offers) {
                    // One line per offer with name, price, days and message; business craftsmen
                    // get their legal details in brackets.
                    var line = Para(L.F("{0}: {1} €, за {2} дн. — {3}", o.Name, Text.Num((double)o.Price, "0.##"), o.Days, o.Text) + (o.Business ? " (" + o.Impressum + ")" : ""));
                    var chatHost = new StackPanel();
                    var chat = Btn(L.T("Переписка"), main: false);
                    chat.Click += (_, _) => {
                        chatHost.Children.Clear();
                        // The chat is rebuilt on each click, and clearing chatHost first makes
                        // repeated clicks replace the panel instead of stacking copies. It is
                        // keyed by request id plus craftsman id through the passport-based client
                        // calls.
                        chatHost.Children.Add(Chat(() => server.MarketNotesClientAsync(passport, r.Id, o.TechId), t => server.MarketNoteClientAsync(passport, r.Id, o.TechId, t), "client", Complaint(server, "profile", o.TechId, L.T("мастера в этой переписке"))));
                    };
                    col.Children.Add(Row(chat));
                    col.Children.Add(chatHost);
                    // Accept buttons appear only while the request is "open". A successful accept
                    // reloads the whole list, so the buttons follow whatever status the server
                    // reports.
                    if (r.Status == "open") {
                        var accept = Btn(L.T("Принять"), main: false);
                        accept.Click += async (_, _) => {
                            if (await server.MarketDecideAsync(passport, r.Id, "accept", o.Id)) await LoadMine();
                            else status.Text = L.T("Не получилось: нет связи с сервером.");
                        };
                        col.Children.Add(Row(line, accept));
                    }
                    else col.Children.Add(line);
                }
                // A request with no offers still gets a card, with a short note.
                if (r.Offers.Count == 0) col.Children.Add(Para(L.T("Откликов пока нет."), muted: true));
                // While the request is "in_work", the client can mark it done; the offer id is
                // sent empty for this action.
                if (r.Status == "in_work") {
                    var done = Btn(L.T("Работа выполнена"));
                    done.Click += async (_, _) => {
                        if (await server.MarketDecideAsync(passport, r.Id, "done", "")) await LoadMine();
                    };
                    col.Children.Add(Row(done));
                }
                if (r.Status == "done") {
                    // Star picker from five stars down to one, with five preselected.
                    var stars = new ComboBox { Width = 70, Margin = new Thickness(0, 0, 8, 0) };
                    for (int q = 5; q >= 1; q--) stars.Items.Add(new string('★', q));
                    stars.SelectedIndex = 0;
                    var review = Box(L.T("Отзыв"), 360, max: 1000);
                    var leave = Btn(L.T("Оставить отзыв"), main: false);
                    leave.Click += async (_, _) => {
                        if (review.Text.Trim().Length == 0) return;
                        // The rating is 5 minus the selected index: index 0 gives 5 stars and
                        // index 4 gives 1. An empty review text sends nothing.
                        status.Text = await server.MarketReviewAsync(passport, r.Id, 5 - stars.SelectedIndex, review.Text.Trim())
                            ? L.T("Спасибо, отзыв сохранён.") : L.T("Отзыв не сохранён: он уже есть или нет связи с сервером.");
                    };
                    col.Children.Add(Row(stars, review, leave, Ui.Help(ReviewsHelp)));
                }
                mine.Children.Add(Card(col));
            }
        }
    }

    // Кнопка «Пожаловаться»: по нажатию раскрывается строка с причиной и кнопкой отправки.
    static StackPanel Complaint(ServerClient server, string target, string id, string what)
    {
        var open = new Button { Content = L.T("Пожаловаться"), Style = (Style)Application.Current.FindResource("BtnGhost"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, FontSize = 12 };
        var text = Box(L.T("Что не так"), 420, max: 1000);
        var send = Btn(L.T("Отправить жалобу"), main: false);
        var note = Para("", muted: true);
        var form = Row(text, send, Ui.Help(L.F("Жалоба на {0}: обман, просьба о предоплате, оскорбления, чужие личные данные, незаконное. Её проверяет человек; если нарушение подтвердится, содержимое скроют, а автор увидит причину. Ваше имя к жалобе не прикладывается.", what))); form.Visibility = Visibility.Collapsed;
        // Opening swaps the button for the form; there is no way back to the collapsed state
        // except a successful send.
        open.Click += (_, _) => { form.Visibility = Visibility.Visible; open.Visibility = Visibility.Collapsed; };
        send.Click += async (_, _) => {
            var reason = text.Text.Trim();
            if (reason.Length == 0) { note.Text = L.T("Напишите коротко, что не так."); return; }
            // The send button stays disabled during the call and is re-enabled only on failure, so
            // one built panel sends at most one complaint.
            send.IsEnabled = false;
            if (await server.MarketComplaintAsync(target, id, reason)) { note.Text = L.T("Жалоба отправлена. Её проверит человек."); form.Visibility = Visibility.Collapsed; }
            else { note.Text = L.T("Не отправлено: нет связи с сервером или слишком много жалоб подряд. Попробуйте позже."); send.IsEnabled = true; }
        };
        return new StackPanel { Margin = new Thickness(0, 4, 0, 0), Children = { open, form, note } };
    }

    // Переписка по заявке: load и send передаёт вызывающая сторона (у сторон разные ключи входа).
    static StackPanel Chat(Func<Task<List<ServerClient.MarketNote>?>> load, Func<string, Task<bool?>> send, string me, StackPanel? complain = null)
    {
        var list = new StackPanel();
        var text = Box(L.T("Сообщение"), 480, max: 2000);
        var post = Btn(L.T("Отправить"), main: false);
        var note = Para("", muted: true);
        async Task Refresh()
        {
            // The list is cleared only after the reply arrives; a null reply shows a connection
            // note instead of messages.
            var notes = await load();
            list.Children.Clear();
            if (notes == null) { list.Children.Add(Para(L.T("Нет связи с сервером — переписка не загрузилась."), muted: true)); return; }
            if (notes.Count == 0) list.Children.Add(Para(L.T("Сообщений пока нет."), muted: true));
            foreach (var n in notes) {
                // Messages from me show as "You"; others are labelled by their From value, and any
                // value other than "tech" shows as the client.
                list.Children.Add(Para((n.From == me ? L.T("Вы") : n.From == "tech" ? L.T("Мастер") : L.T("Клиент")) + ": " + n.Text));
                // Messages the server flags with Warn get a warning about prepayment and links
                // right under them.
                if (n.Warn) list.Children.Add(Para("⚠ " + L.T("Осторожно: в сообщении просят предоплату или переход по ссылке. Не платите заранее и не открывайте ссылки от незнакомых — пожалуйтесь, если это обман."), muted: true));
            }
        }
        post.Click += async (_, _) => {
            var t = text.Text.Trim();
            if (t.Length == 0) return;
            // The post button is disabled for the duration of the send and restored afterwards,
            // whatever the outcome.
            post.IsEnabled = false;
            var ok = await send(t);
            // Only a null result counts as failure; true and false both clear the box and reload
            // the chat.
            note.Text = ok == null ? L.T("Не отправлено: нет связи с сервером.") : "";
            if (ok != null) { text.Text = ""; await Refresh(); }
            post.IsEnabled = true;
        };
        var panel = new StackPanel {
            Margin = new Thickness(0, 6, 0, 0),
            Children = {
                Para(L.T("Телефон и адрес пишите, только когда договорились о ремонте: переписка хранится на сервере."), muted: true),
                list,
                Row(text, post),
            },
        };
        // The optional complaint panel goes between the input row and the status note.
        if (complain != null) panel.Children.Add(complain);
        panel.Children.Add(note);
        _ = Refresh();
        return panel;
    }

    // Пометка о скрытии после жалобы: дата, причина и куда обращаться.
    static TextBlock Hidden(string what, ServerClient.HiddenWhy h) => Para(
        "⚠ " + string.Format(CultureInfo.InvariantCulture, what, h.At.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)) + " " + L.F("Причина: {0}. Решение принял человек, а не автомат. Не согласны — напишите на почту из выходных данных сайта ({1}) или обратитесь в суд.", h.Reason, "https://market.example/impressum"));

    /// <summary>
    /// Help text about reviews, shared by the search results and the review form.
    /// </summary>
    static string ReviewsHelp => L.T("Отзыв может оставить только клиент, чья заявка у этого мастера отмечена на бирже как выполненная, — один отзыв на заявку. Оценка — среднее всех видимых отзывов. Мастер может ответить на отзыв. Отзывы нельзя купить или удалить по желанию мастера: отзыв скрывается только по жалобе, если он нарушает закон, и автор видит причину.");

    /// <summary>
    /// Localized label for a request status; any value other than open, in_work and done shows as
    /// closed.
    /// </summary>
    static string Status(string s) => s switch {
        "open" => L.T("ждёт откликов"), "in_work" => L.T("в работе"), "done" => L.T("выполнено"), _ => L.T("закрыта"),
    };

    // ===================================================================== мастерская

    public static FrameworkElement Master(ServerClient server)
    {
        // Builds the craftsman page. The license file text and the current machine's id (here.Id)
        // together act as the craftsman's key for every server call below, so both must be present
        // or the page shows only a notice.
        var sp = new StackPanel { MaxWidth = 860, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        sp.Children.Add(Title(L.T("Заявки рядом")));
        var status = Para("", muted: true);

        // Ключ мастера — его лицензия на этом носителе.
        string? lic = null;
        // Only IOException is caught, which covers a missing file and leaves lic null.
        try { lic = File.ReadAllText(Online.LicensePath); } catch (IOException) { }
        var here = Online.Here;
        if (lic == null || here == null) {
            sp.Children.Add(Card(Para(L.T("Раздел работает с лицензией мастера на этом носителе."))));
            return sp;
        }

        // Профиль.
        var name = Box(L.T("Имя или название"), 300, max: 80);
        var code = Box(L.T("Почтовый индекс"), 90, max: 5);
        // The radius box defaults to 20 km until a saved profile is loaded.
        var radius = Box(L.T("Радиус, км"), 60, max: 3); radius.Text = "20";
        var business = new CheckBox { Content = L.T("Я предприниматель"), Foreground = B("Fg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var impressum = Box(L.T("Выходные данные"), 600, max: 600);
        var visible = new CheckBox { Content = L.T("Показывать меня клиентам"), Foreground = B("Fg"), Margin = new Thickness(0, 6, 0, 6) };
        // One checkbox per service, with the service key stored in Tag so the selection maps back
        // to keys on save.
        var boxes = Services.Select(s => new CheckBox { Content = ServiceName(s), Tag = s, Foreground = B("Fg"), Margin = new Thickness(0, 0, 12, 4) }).ToList();
        var svcRow = new WrapPanel(); foreach (var b in boxes) svcRow.Children.Add(b);
        var save = Btn(L.T("Сохранить профиль"));
        save.Click += async (_, _) => {
            var svcs = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
            // An unparsable radius leaves r at 0, which is sent as is.
            _ = int.TryParse(radius.Text, out var r);
            // Legal details are sent only when the business box is ticked, otherwise null. A false
            // result covers both failed validation and a lost connection, so the message lists
            // every requirement.
            status.Text = await server.MarketProfileAsync(lic, here.Id, name.Text.Trim(), business.IsChecked == true,
                business.IsChecked == true ? impressum.Text.Trim() : null, code.Text.Trim(), r, svcs, visible.IsChecked == true)
                ? L.T("Профиль сохранён.") : L.T("Профиль не сохранён: заполните имя, индекс, радиус до 100 км и хотя бы одну услугу; предприниматель — ещё и выходные данные. Или нет связи с сервером.");
        };

        // Placeholder above the profile card, filled by LoadProfile when the profile is hidden
        // after a complaint.
        var profileNote = new StackPanel();
        sp.Children.Add(profileNote);
        sp.Children.Add(Card(new StackPanel {
            Children = {
                new TextBlock { Text = L.T("Мой профиль на бирже"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), Foreground = B("Fg") },
                Row(Label(L.T("Имя")), name, Ui.Help(L.T("Имя, которое увидят клиенты. Частному лицу настоящее имя не обязательно: подойдёт имя без фамилии или прозвище. Предприниматель настоящие имя и адрес указывает в выходных данных ниже.")),
                    Label(L.T("Индекс")), code, Label(L.T("Радиус, км")), radius),
                svcRow,
                Row(business, Ui.Help(L.T("Предприниматель обязан указать выходные данные: имя или фирму, адрес, связь (закон о цифровых услугах Германии). Частное лицо — без них, но клиент увидит, что права потребителя при договоре с частным лицом не действуют."))),
                Para(L.T("Выходные данные (для предпринимателя): имя или фирма, адрес, телефон или почта"), muted: true),
                impressum,
                Row(visible, Ui.Help(L.T("Пока галочка не стоит, клиенты вас в поиске не видят. Адрес не показывается никогда — только населённый пункт и примерное расстояние."))),
                Row(save),
            },
        }));
        // The saved profile loads on a thread-pool thread; the page returns immediately with
        // default field values.
        _ = Task.Run(LoadProfile);

        // Fetches the saved profile. A null reply leaves the form untouched, and the form fields
        // are set through the dispatcher because this runs off the UI thread.
        async Task LoadProfile()
        {
            var p = await server.MarketMyProfileAsync(lic, here.Id);
            if (p == null) return;
            await sp.Dispatcher.InvokeAsync(() => {
                name.Text = p.Name; code.Text = p.PostalCode; radius.Text = p.RadiusKm.ToString(CultureInfo.InvariantCulture);
                business.IsChecked = p.Business; impressum.Text = p.Impressum ?? ""; visible.IsChecked = p.Visible;
                // Each service box is ticked exactly when its key appears in the saved list.
                foreach (var b in boxes) b.IsChecked = p.Services.Contains((string)b.Tag);
                profileNote.Children.Clear();
                if (p.Hidden != null) profileNote.Children.Add(Card(Hidden(L.T("Ваш профиль скрыт {0} после жалобы: клиенты его не видят."), p.Hidden)));
            });
        }

        // Заявки рядом и отклики.
        var list = new StackPanel();
        var offersList = new StackPanel();
        var show = Btn(L.T("Показать заявки рядом"), main: false);
        // Lists open requests within the craftsman's radius. A null reply means no saved profile
        // or no connection.
        show.Click += async (_, _) => {
            list.Children.Clear();
            var asks = await server.MarketOpenAsync(lic, here.Id);
            if (asks == null) { status.Text = L.T("Сначала сохраните профиль — заявки показываются в радиусе вашей работы. Или нет связи с сервером."); return; }
            status.Text = asks.Count == 0 ? L.T("Рядом пока нет открытых заявок.") : "";
            // Each request card gets its own price, days and message boxes, and a respond handler
            // bound to that request's id.
            foreach (var a in asks) {
                var price = Box(L.T("Ваша цена, €"), 80, max: 7);
                var days = Box(L.T("Дней"), 50, max: 2);
                var text = Box(L.T("Сообщение клиенту"), 360, max: 1000);
                var respond = Btn(L.T("Откликнуться"), main: false);
                respond.Click += async (_, _) => {
                    // Price uses the same comma-to-point rule as the client form, for example
                    // "80,5" gives 80.5. Days must parse as an integer, and the message must not
                    // be empty.
                    if (!decimal.TryParse(price.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
                        || !int.TryParse(days.Text, out var d) || text.Text.Trim().Length == 0) { status.Text = L.T("Укажите цену, срок в днях и сообщение."); return; }
                    var ok = await server.MarketRespondAsync(lic, here.Id, a.Id, p, d, text.Text.Trim());
                    // A false result covers a repeat offer, a closed request and a lost connection
                    // alike.
                    status.Text = ok ? L.T("Отклик отправлен.") : L.T("Отклик не отправлен: вы уже откликались, заявка закрыта или нет связи с сервером.");
                };
                list.Children.Add(Card(new StackPanel {
                    Children = {
                        new TextBlock { Text = ServiceName(a.Service) + " · " + L.F("{0}, около {1} км", a.Place, a.Km), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = B("Fg") },
                        Para(a.Text),
                        Para((a.Price == null ? L.T("Клиент ждёт вашу цену") : L.F("Цена клиента: {0} €", Text.Num((double)a.Price, "0.##"))) + " · " + L.F("актуально до {0}", a.Until), muted: true),
                        Row(price, days, text, respond),
                        Complaint(server, "request", a.Id, L.T("заявку")),
                    },
                }));
            }
        };
        sp.Children.Add(Row(show, Ui.Help(L.T("Открытые заявки клиентов в радиусе вашей работы. Номер и имя клиента не показываются; переписка — после отклика."))));
        sp.Children.Add(list);

        var showMine = Btn(L.T("Мои отклики"), main: false);
        // Lists this craftsman's offers, each with a chat opened at once, keyed by the request id
        // through the license-based calls.
        showMine.Click += async (_, _) => {
            offersList.Children.Clear();
            var offs = await server.MarketMyOffersAsync(lic, here.Id);
            if (offs == null) { status.Text = L.T("Нет связи с сервером."); return; }
            if (offs.Count == 0) offersList.Children.Add(Para(L.T("Вы ещё не откликались на заявки."), muted: true));
            foreach (var o in offs) {
                var col = new StackPanel {
                    Children = {
                        new TextBlock { Text = ServiceName(o.Service) + " · " + o.Place + " · " + Status(o.Status) + (o.Accepted ? " · " + L.T("ваш отклик принят") : ""), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = B("Fg") },
                        Para(o.Text),
                        Para(L.F("Ваш отклик: {0} €, за {1} дн.", Text.Num((double)o.Price, "0.##"), o.Days), muted: true),
                    },
                };
                // Here me is "tech", so the client's messages show as the client. The complaint
                // targets the request, not a profile.
                col.Children.Add(Chat(() => server.MarketNotesTechAsync(lic, here.Id, o.Request), t => server.MarketNoteTechAsync(lic, here.Id, o.Request, t), "tech", Complaint(server, "request", o.Request, L.T("клиента в этой переписке"))));
                offersList.Children.Add(Card(col));
            }
        };
        sp.Children.Add(Row(showMine, Ui.Help(L.T("Заявки, на которые вы откликнулись, и переписка с клиентом по каждой. Клиент видит ваше имя; вы его номер и имя — нет."))));
        sp.Children.Add(offersList);

        // Status and the data attribution go last, below both lists.
        sp.Children.Add(status);
        sp.Children.Add(Credit());
        return sp;
    }
}
