/*
 * Holds shared UI builders and the client side of the client–master link. Small helpers create
 * themed controls from application resources, and Chat draws a message list as bubbles relative to
 * whoever is viewing. AutoUpload quietly sends each finished check in the background when the
 * feature is on and both consents are given. AgeGate puts any link page behind a one-time 16+
 * confirmation stored in settings. Technician builds the client page: binding to a master by code
 * after confirming the master's name, sending a check, toggling sharing, chatting, and deleting
 * the client's data on the server. The binding is persisted through ClientLink in the program
 * folder, and refresh rebuilds the page after a new binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// «Мой техник» у клиента и «Клиенты» у мастера — два экрана одной переписки. Клиент ведёт её полностью,
/// сам решает, сообщать ли мастеру о новых проверках, и может удалить свои сведения с сервера когда угодно;
/// мастер видит только тех клиентов, что привязались к его коду, и переписку с ними.
/// </summary>
internal static partial class ClientViews
{
    /// <summary>
    /// The order matters: combo item i (after the leading plain "message" item) maps to Kinds[i -
    /// 1], and these are the keys KindName translates.
    /// </summary>
    public static readonly string[] Kinds = ["memory", "replace", "clean", "glitch", "other"];

    /// <summary>
    /// The feature is on when ClientPassport.Enabled is set, or in a dev build when the environment
    /// variable TELRORA_KLIENTY is exactly "1".
    /// </summary>
    public static bool On => ClientPassport.Enabled || (Online.IsDevBuild && Environment.GetEnvironmentVariable("TELRORA_KLIENTY") == "1");

    /// <summary>
    /// B and S read brushes and styles by key from the application resources (Fg, Muted, Panel,
    /// Border, WarnBg, Btn, BtnGhost).
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];
    private static Style S(string key) => (Style)Application.Current.Resources[key];

    // --- мелкие построители ---
    private static TextBlock Title(string t) => new() { Text = t, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// muted chooses the Muted brush instead of Fg.
    /// </summary>
    private static TextBlock Para(string t, bool muted = false) => new() { Text = t, TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 8), Foreground = B(muted ? "Muted" : "Fg") };
    private static Border Card(UIElement child) => new() { Background = B("Panel"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12), Child = child };
    /// <summary>
    /// max becomes MaxLength (200 by default). The name is set as the automation name because the
    /// box has no visible label of its own.
    /// </summary>
    private static TextBox Box(string name, double width, int max = 200)
    {
        var box = new TextBox
        {
            Width = width, FontSize = 14, Padding = new Thickness(4, 3, 4, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"), MaxLength = max,
        };
        AutomationProperties.SetName(box, name);
        return box;
    }
    private static StackPanel Row(params UIElement[] items)
    {
        var r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        foreach (var i in items) r.Children.Add(i);
        return r;
    }
    /// <summary>
    /// main chooses the filled "Btn" style; otherwise the "BtnGhost" style is used.
    /// </summary>
    private static Button Btn(string text, bool main = true) => new() { Content = text, Style = S(main ? "Btn" : "BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };

    /// <summary>Переписка. «client» — как видит её клиент, «master» — как видит мастер.</summary>
    private static UIElement Chat(IEnumerable<ServerClient.ChatMessage> list, string me)
    {
        var box = new StackPanel();
        foreach (var m in list)
        {
            // A message is "mine" when From equals the viewer's side ("client" or "master"). Own
            // bubbles use Panel and a 60-pixel left margin; the other side uses WarnBg and a
            // 60-pixel right margin.
            var mine = m.From == me;
            // Closed messages are drawn at 60% opacity and labelled in the header as the chat with
            // the former master.
            var bubble = new Border { Background = B(mine ? "Panel" : "WarnBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(mine ? 60 : 0, 0, mine ? 0 : 60, 6), Opacity = m.Closed ? .6 : 1 };
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = (mine ? L.T("Вы") : m.From == "master" ? L.T("Мастер") : L.T("Клиент")) + " · " + Text.Date(m.At.ToLocalTime()) + " " + m.At.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    + (m.Kind is { } k ? " · " + KindName(k) : "") + (m.Closed ? " · " + L.T("переписка с прежним мастером") : ""),
                FontSize = 12, Foreground = B("Muted"),
            });
            inner.Children.Add(new TextBlock { Text = m.Text, TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = B("Fg") });
            bubble.Child = inner;
            box.Children.Add(bubble);
        }
        // An empty list produces a single placeholder line instead of an empty panel.
        if (box.Children.Count == 0) box.Children.Add(Para(L.T("Сообщений пока нет."), muted: true));
        return box;
    }

    /// <summary>
    /// "other" and any unrecognised key both fall to the default label.
    /// </summary>
    public static string KindName(string k) => k switch
    {
        "memory" => L.T("добавить память"),
        "replace" => L.T("заменить деталь"),
        "clean" => L.T("почистить компьютер"),
        "glitch" => L.T("компьютер глючит"),
        _ => L.T("другое"),
    };

    /// <summary>После проверки тихо отправляет её на сервер; мастеру о ней сообщается, только если клиент привязан и разрешил это.</summary>
    public static void AutoUpload(ServerClient server, RawSnapshot snap, Report rep)
    {
        // Nothing is sent unless the feature is on, the data consent is true (null counts as no)
        // and the 16+ confirmation is set.
        if (!On || !App.Settings.SendData.GetValueOrDefault() || !App.Settings.Age16) return;
        // A null passport means no program number is available, so nothing is sent.
        var passport = ClientPassport.For(Online.AppDir, Online.Here, DateTime.UtcNow);
        if (passport is null) return;
        var link = ClientLink.Load(Online.AppDir);
        // The model comes from the first Win32_ComputerSystem row and is cleaned; it is null when
        // that class or row is absent.
        var model = Text.Clean(snap.Get("root\\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault() is { } row ? Text.Get(row, "Model") : null);
        // Runs off the UI thread without awaiting. The check is uploaded only if registration
        // returns Ok. The master is told only when a master is linked and Notify is on. Every
        // exception is swallowed, so failures stay silent.
        _ = Task.Run(async () =>
        {
            try
            {
                var reply = await server.ClientRegisterAsync(passport, Online.Version, L.Lang);
                if (reply != ServerClient.ClientReply.Ok) return;
                await server.ClientCheckAsync(passport, Online.Version, ClientLink.Summary(rep, model), ClientLink.SnapshotGz(snap),
                    link.Master is not null && link.Notify);
            }
            catch { }
        });
    }
    /// <summary>Связь с мастером открывается только после отметки, что пользователю исполнилось 16 лет.</summary>
    public static FrameworkElement AgeGate(Func<FrameworkElement> build)
    {
        // Once the confirmation is stored, the page is built directly and the gate never appears
        // again.
        if (App.Settings.Age16) return build();
        var host = new ContentControl();
        var go = new Button { Content = L.T("Продолжить"), Style = (Style)Application.Current.FindResource("BtnGhost"), IsEnabled = false, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        var box = new CheckBox { Content = L.T("Мне исполнилось 16 лет"), Foreground = (Brush)Application.Current.FindResource("Fg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // Continue is enabled only while the box is checked.
        box.Checked += (_, _) => go.IsEnabled = true;
        box.Unchecked += (_, _) => go.IsEnabled = false;
        // The confirmation is saved to settings before the real page replaces the gate inside the
        // same host.
        go.Click += (_, _) => { App.Settings.Age16 = true; App.Settings.Save(); host.Content = build(); };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(box);
        row.Children.Add(Ui.Help(L.T("Связь с мастером и биржа хранят на сервере ваши сообщения, заявки и проверки. В Германии на это можно соглашаться самому с 16 лет; младше — только вместе с родителями. Проверять компьютер программа может в любом возрасте, без этого шага.")));
        var page = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Card(new StackPanel { Children = { Para(L.T("Связь с мастером и биржа — для тех, кому исполнилось 16 лет."), muted: false), row, go } }));
        host.Content = page;
        return host;
    }

    // --- пользовательская сторона: «Мой техник» ---

    /// <summary>Код приглашения для показа — двумя группами через дефис.</summary>
    internal static string InviteText(string c) => L.F("Код для ваших клиентов: {0}. Клиент вводит его в разделе «Мой техник» своей программы.", string.Join("-", [c[..5], c[5..]]));

    /// <summary>
    /// snapshot and report are read at click time, so they return whatever check is current then;
    /// refresh is called after a new binding so the page is rebuilt for the linked state.
    /// </summary>
    public static FrameworkElement Technician(ServerClient server, Func<RawSnapshot?> snapshot, Func<Report?> report, Action refresh)
    {
        var page = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Title(L.T("Мой техник")));
        // Without the data consent the page shows only a notice pointing to the settings.
        if (!App.Settings.SendData.GetValueOrDefault())
        {
            page.Children.Add(Card(Para(L.T("Связь с мастером работает через интернет и только с вашего согласия на отправку сведений. Его можно дать в разделе «Настройки». Без согласия программа проверяет компьютер так же, только без связи с мастером."))));
            return page;
        }
        // The passport needs a number stored next to the program; when it is null, no server call
        // on this page can be made.
        var passport = ClientPassport.For(Online.AppDir, Online.Here, DateTime.UtcNow);
        if (passport is null)
        {
            page.Children.Add(Card(Para(L.T("Программа не может сохранить свой номер рядом с собой (носитель защищён от записи или не определился). Без номера связь с мастером невозможна."))));
            return page;
        }
        var link = ClientLink.Load(Online.AppDir);
        var status = Para("", muted: true);

        page.Children.Add(Para(L.F("Номер этой программы: {0}. Мастер видит только то, что вы сами ему отправили.", passport.Display), muted: true));

        // Код, положенный рядом мастером при установке, подставляется сам.
        var code = Box(L.T("Код мастера"), 180, 20);
        // A code left in priglashenie.txt prefills the field only while the client is not yet
        // bound.
        if (link.Master is null && ClientInstall.ReadInvite(Online.AppDir, "priglashenie.txt") is { } invited) code.Text = invited;
        var connect = Btn(link.Master is null ? L.T("Найти мастера") : L.T("Сменить мастера"), main: link.Master is null);
        var bind = new StackPanel();
        var linkState = new StackPanel
        {
            Children =
            {
                link.Master is { } m
                    ? Para(L.F("Ваш мастер: {0}.", m))
                    : Para(L.T("Вы ещё не привязаны к мастеру. Код даёт мастер (10 знаков) — введите его и нажмите «Найти мастера».")),
                Row(code, connect, Ui.Help(L.T("Код мастера — 10 знаков, его даёт мастер, который обслуживает ваш компьютер. Сначала программа покажет имя мастера, привязка — только после вашего подтверждения. Сменить мастера можно в любой момент так же: прежний перестанет видеть ваши новые проверки и сообщения."))),
                bind,
            },
        };
        page.Children.Add(Card(linkState));
        // Each click clears any earlier confirmation. The client is registered first (its result
        // is not checked), then the code is looked up to show the master's name before anything is
        // bound.
        connect.Click += async (_, _) =>
        {
            bind.Children.Clear();
            status.Text = L.T("Связываюсь с сервером…");
            await server.ClientRegisterAsync(passport, Online.Version, L.Lang);
            // The code that was looked up is the one bound, even if the field is edited meanwhile.
            var entered = code.Text;
            var info = await server.InviteInfoAsync(entered);
            if (info is null) { status.Text = L.T("Мастер с таким кодом не найден или нет связи с сервером. Проверьте код."); return; }
            status.Text = "";
            // When switching to a different master, the warning names the current one, who will
            // stop seeing new checks and messages.
            bind.Children.Add(Para(L.F("Мастер: {0}.", info) + (link.Master is not null && link.Master != info ? " " + L.F("{0} перестанет видеть ваши новые проверки и сообщения.", link.Master) : "")));
            var ok = Btn(L.F("Привязаться к мастеру {0}", info));
            ok.Click += async (_, _) =>
            {
                ok.IsEnabled = false;
                // The server returns the bound master's name, or null on failure; on failure the
                // button is re-enabled for another try.
                var name = await server.ClientLinkAsync(passport, entered);
                if (name is null) { status.Text = L.T("Не удалось привязаться: нет связи с сервером или код больше не действует."); ok.IsEnabled = true; return; }
                // Notify is reset to false, so sharing has to be switched on again for the new
                // master; the link is saved before refresh rebuilds the page.
                link.Master = name; link.LinkedUtc = DateTime.UtcNow; link.Notify = false; link.Save(Online.AppDir);
                refresh();
            };
            bind.Children.Add(ok);
        };

        // дальше — только у уже привязанного к мастеру
        if (link.Master is not null)
        {
            var send = Btn(L.T("Отправить эту проверку мастеру"), main: true);
            var notify = new CheckBox
            {
                Content = L.T("Делиться проверками с мастером"), IsChecked = link.Notify,
                Foreground = B("Fg"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
            };
            send.Click += async (_, _) =>
            {
                // Both a snapshot and a report must exist; otherwise the click does nothing.
                if (snapshot() is not { } snap || report() is not { } rep) return;
                send.IsEnabled = false;
                status.Text = L.T("Отправляю…");
                var model = Text.Clean(snap.Get("root\\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault() is { } sys ? Text.Get(sys, "Model") : null);
                // The last argument is true here because the client sends this check to the master
                // explicitly, unlike AutoUpload, which depends on Notify.
                var reply = await server.ClientCheckAsync(passport, Online.Version, ClientLink.Summary(rep, model), ClientLink.SnapshotGz(snap), true);
                status.Text = reply == ServerClient.ClientReply.Ok ? L.F("Проверка отправлена мастеру {0}.", link.Master!)
                    : reply == ServerClient.ClientReply.Limit ? L.T("Сегодня отправлено слишком много проверок. Попробуйте завтра.")
                    : L.T("Не удалось отправить: нет связи с сервером.");
                send.IsEnabled = true;
            };
            // The checkbox has already toggled when Click fires. The local setting is saved only
            // after the server accepts; on failure the box is switched back.
            notify.Click += async (_, _) =>
            {
                var on = notify.IsChecked == true;
                if (await server.ClientNotifyAsync(passport, on)) { link.Notify = on; link.Save(Online.AppDir); status.Text = ""; }
                else { notify.IsChecked = !on; status.Text = L.T("Не удалось изменить: нет связи с сервером."); }
            };

            page.Children.Add(Card(new StackPanel
            {
                Children =
                {
                    Row(send, Ui.Help(L.T("Мастер увидит эту проверку целиком — все разделы и советы, как у вас на экране. Серийные номера, имя компьютера и пользователя не отправляются."))),
                    Row(notify, Ui.Help(L.T("Включено — каждая новая проверка этого компьютера сама уходит вашему мастеру целиком, и он всегда видит последнее состояние и может сам предложить помощь. Выключено — мастер видит только то, что вы отправили кнопкой. Выключить можно в любой момент."))),
                },
            }));

            var chatBox = new StackPanel();
            var text = Box(L.T("Сообщение мастеру"), 520, 2000);
            text.AcceptsReturn = true; text.TextWrapping = TextWrapping.Wrap; text.MinHeight = 60;
            // Item 0 is a plain message and maps to a null kind; for example, index 3 maps to
            // Kinds[2], "clean".
            var kind = new ComboBox { Width = 200, Margin = new Thickness(0, 0, 8, 0) };
            kind.Items.Add(L.T("сообщение"));
            foreach (var k in Kinds) kind.Items.Add(KindName(k));
            kind.SelectedIndex = 0;
            AutomationProperties.SetName(kind, L.T("Тип обращения"));
            var post = Btn(L.T("Отправить сообщение"), main: true);
            // Fetches the client's view of the chat and replaces the chat area; null from the
            // server shows a "no connection" line.
            async Task Reload()
            {
                var chat = await server.ClientMessagesAsync(passport);
                chatBox.Children.Clear();
                chatBox.Children.Add(chat is null ? Para(L.T("Нет связи с сервером — переписка не загрузилась."), muted: true) : Chat(chat, "client"));
            }
            post.Click += async (_, _) =>
            {
                var say = text.Text.Trim();
                if (say.Length == 0) return;
                post.IsEnabled = false;
                var reply = await server.ClientMessageAsync(passport, say, kind.SelectedIndex > 0 ? Kinds[kind.SelectedIndex - 1] : null);
                // Unknown means the server has no binding for this client; other failures fall to
                // the generic no-connection text.
                if (reply == ServerClient.ClientReply.Ok) { text.Text = ""; await Reload(); }
                else status.Text = reply switch
                {
                    ServerClient.ClientReply.Unknown => L.T("Вы не привязаны к мастеру. Введите код мастера."),
                    ServerClient.ClientReply.Limit => L.T("Сегодня отправлено слишком много сообщений. Попробуйте завтра."),
                    _ => L.T("Не удалось отправить: нет связи с сервером."),
                };
                post.IsEnabled = true;
            };
            page.Children.Add(Card(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = L.T("Переписка с мастером"), FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) },
                    chatBox, text,
                    Row(kind, post, Ui.Help(L.T("Обращение — например, «хочу добавить память» или «компьютер глючит»: выберите тип, мастер увидит его в списке обращений. Только текст, до 2000 знаков; фото и файлы через программу не передаются.")))
                },
            }));
            // The chat is loaded without awaiting, so the page appears before the messages arrive.
            _ = Reload();
        }
        var remove = Btn(L.T("Удалить мои сведения с сервера"), main: false);
        remove.Click += async (_, _) =>
        {
            // Deletion goes ahead only after the user answers Yes.
            if (MessageBox.Show(L.T("С сервера будут удалены номер этой программы, привязка к мастеру, отправленные проверки и переписка. Вернуть их будет нельзя. Удалить?"),
                "GarmeLin", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The local file klient_tehnik.json is deleted only after the server confirms, and a
            // failed delete is ignored. The page is not rebuilt here, so the cards built above
            // stay on screen.
            if (await server.ClientForgetAsync(passport))
            { try { File.Delete(Path.Combine(Online.AppDir, "klient_tehnik.json")); } catch { } status.Text = L.T("Сведения удалены с сервера."); }
            else status.Text = L.T("Не удалось удалить: нет связи с сервером. Попробуйте позже.");
        };
        page.Children.Add(Row(remove, Ui.Help(L.T("Удаляет с сервера всё, что связано с этой программой: номер, привязку к мастеру, проверки и переписку. Чтобы программа больше ничего не отправляла, снимите согласие в «Настройках»."))));
        page.Children.Add(status);
        return page;
    }
}
