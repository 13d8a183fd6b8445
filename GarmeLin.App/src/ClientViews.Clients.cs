/*
 * Builds the master's "Clients" page. It reads the master licence and the current medium, then
 * lets the master get an invite code or copy the program with that code into a client's folder. It
 * also lists the clients bound to this master, as returned by the server. The local functions
 * share `current`, `license` and `here`: Issue updates `current`, so the copy button reuses
 * whatever code was last obtained. Load runs once when the page is built and again on the refresh
 * button; each client card can open a full check and hold a chat with a reply box.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Сторона мастера: «Клиенты» — привязавшиеся к его коду клиенты, их проверки и переписка. Код приглашения выдаётся здесь же.</summary>
internal static partial class ClientViews
{
    /// <param name="openCheck">Открыть в основном окне снимок проверки от клиента.</param>
    public static FrameworkElement Clients(ServerClient server, Action<RawSnapshot> openCheck)
    {
        var page = new StackPanel { MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        page.Children.Add(Title(L.T("Клиенты")));
        var status = Para("", muted: true);
        string? license = null;
        // Only IOException is caught, which includes a missing file or folder; in that case
        // license stays null and the page stops at the notice below.
        try { license = File.ReadAllText(Online.LicensePath); } catch (IOException) { }
        var here = Online.Here;
        // Every server call on this page needs both the licence text and the medium id, so without
        // either one nothing else is built.
        if (license is null || here is null)
        {
            page.Children.Add(Card(Para(L.T("Раздел работает с лицензией мастера на этом носителе."))));
            return page;
        }
        var codeFile = Path.Combine(Online.AppDir, "kod_priglasheniya.txt");
        // A code saved in an earlier session is shown again, and the issue button's label and
        // emphasis depend on whether such a code exists.
        var current = ClientInstall.ReadInvite(Online.AppDir, "kod_priglasheniya.txt");
        var codeText = Para(current is not null ? InviteText(current) : L.T("Код приглашения выдаётся по кнопке. Новый код отключает прежний."));
        var issue = Btn(current is null ? L.T("Получить код приглашения") : L.T("Новый код приглашения"), main: current is null);
        // Asks the server for a fresh code. On success it writes the code to codeFile and sets
        // current; a failed write is ignored, so the code then lives only in memory for this page.
        // On failure it returns null and leaves current unchanged.
        async Task<string?> Issue()
        {
            var got = await server.MasterInviteAsync(license, here.Id);
            if (got is not null)
            {
                try { SafeFile.WriteText(codeFile, got); } catch (IOException) { }
                current = got;
            }
            return got;
        }
        // The button is disabled for the duration of the request, so repeated clicks cannot start
        // parallel requests.
        issue.Click += async (_, _) => { issue.IsEnabled = false; var got = await Issue(); codeText.Text = got is not null ? InviteText(got) : L.T("Не удалось получить код: нет связи с сервером или лицензия этого носителя не действует."); issue.IsEnabled = true; };
        var copy = Btn(L.T("Установить клиенту…"), main: false);
        copy.Click += async (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L.T("Папка на компьютере или флешке клиента") };
            if (dlg.ShowDialog(Window.GetWindow(page)) != true) return;
            // A stored code is reused; otherwise one is requested only after the folder is picked.
            // If that request fails, invite is null and is passed to Copy as null.
            var invite = current ?? await Issue();
            try
            {
                // Copy receives the program folder, the running executable and the chosen target.
                // The filter turns only I/O, access and argument errors into a status message; any
                // other exception propagates.
                ClientInstall.Copy(Online.AppDir, Environment.ProcessPath!, dlg.FolderName, invite);
                status.Text = L.F("Программа скопирована в {0}. Лицензия, заказы и отчёты не копировались. При первом запуске клиент увидит ваше имя и подтвердит привязку сам.", dlg.FolderName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { status.Text = L.T("Не удалось скопировать: выберите другую папку (не папку этой программы) и проверьте, что в неё можно записывать."); }
        };
        page.Children.Add(Card(new StackPanel
        {
            Children =
            {
                codeText,
                Row(issue, Ui.Help(L.T("Клиент сам привязывается к вам этим кодом в своей программе. Другой мастер не может перевязать вашего клиента, и вы не можете привязать клиента без его действия. Новый код отключает прежний — уже привязанные клиенты остаются."))),
                Row(copy, Ui.Help(L.T("Копирует программу на компьютер или флешку клиента: только саму программу и справочники, без вашей лицензии, заказов, отчётов и кабинета. Рядом кладётся ваш код приглашения — при первом запуске клиент увидит ваше имя и сам решит, привязываться ли."))),
            },
        }));
        var clientList = new StackPanel();
        page.Children.Add(clientList);
        page.Children.Add(status);
        var refresh = Btn(L.T("Обновить список"), main: false);
        refresh.Click += async (_, _) => await Load();
        // At this point the page holds Title, the code card, clientList and status, so index 2
        // places the refresh row between the code card and the client list.
        page.Children.Insert(2, Row(refresh, Ui.Help(L.T("Клиенты, привязанные к вам, их проверки после привязки и переписка. Полностью открываются только проверки, которые клиент отправил вам сам."))));

        // The old cards are cleared only after the server answers, so they stay visible while the
        // request runs. A null list means no connection or an invalid licence; an empty list shows
        // a hint instead.
        async Task Load()
        {
            status.Text = L.T("Связываюсь с сервером…");
            var list = await server.MasterClientsAsync(license, here.Id);
            clientList.Children.Clear();
            if (list is null) { status.Text = L.T("Нет связи с сервером или лицензия этого носителя не действует."); return; }
            status.Text = list.Count == 0 ? L.T("Пока ни один клиент не привязан. Дайте клиенту код приглашения.") : "";
            foreach (var c in list)
            {
                var card = new StackPanel();
                // Splits the client number into four groups of four, e.g. "ABCDEFGHIJKLMNOP"
                // becomes "ABCD-EFGH-IJKL-MNOP". The number needs at least 16 characters, and any
                // characters beyond 16 are not shown.
                var number = string.Join("-", Enumerable.Range(0, 4).Select(i => c.Number.Substring(i * 4, 4)));
                card.Children.Add(new TextBlock
                {
                    Text = L.F("Клиент {0}", number) + (c.Unread > 0 ? " · " + L.F("новых сообщений: {0}", c.Unread) : ""),
                    FontSize = 16, FontWeight = FontWeights.SemiBold,
                });
                card.Children.Add(Para(L.F("Привязан с {0}, последний раз на связи {1}, версия {2}.", Text.Date(c.Since.ToLocalTime()), Text.Date(c.LastSeen.ToLocalTime()), c.Version)
                    + " " + (c.Notify ? L.T("Клиент разрешил сообщать вам о новых проблемах.") : L.T("Вы видите только проверки, которые клиент отправил вам сам.")), muted: true));
                // Only the ten newest checks by At are listed.
                foreach (var check in c.Checks.OrderByDescending(x => x.At).Take(10))
                {
                    // A missing Summary or a missing "bad" array gives an empty list and the line
                    // reads "no faults"; null entries are dropped by OfType.
                    var bad = check.Summary?["bad"] as JsonArray ?? new JsonArray();
                    var faults = bad.Select(x => x?.GetValue<string>()).OfType<string>().ToList();
                    var line = Text.Date(check.At.ToLocalTime()) + ": " + (check.Summary?["model"]?.GetValue<string>() ?? L.T("компьютер")) + " — "
                        + (faults.Count > 0 ? L.T("неисправно: ") + string.Join(", ", faults) : L.T("без неисправностей"));
                    var id = check.Id;
                    // Only checks that carry an Id can be downloaded in full; the rest are shown
                    // as a muted summary line.
                    if (id is not null)
                    {
                        var open = Btn(L.T("Открыть проверку"), main: false);
                        open.Click += async (_, _) =>
                        {
                            open.IsEnabled = false;
                            var gz = await server.MasterCheckAsync(license, here.Id, id);
                            // After a successful open the button stays disabled; it is re-enabled
                            // only when the download fails.
                            if (gz is null) { status.Text = L.T("Проверка не загрузилась: нет связи с сервером."); open.IsEnabled = true; return; }
                            // The server returns gzip bytes, which are decompressed into JSON
                            // text, parsed into a RawSnapshot and handed to openCheck.
                            using var raw = new MemoryStream(gz);
                            using var gunzip = new GZipStream(raw, CompressionMode.Decompress);
                            using var reader = new StreamReader(gunzip);
                            openCheck(RawSnapshot.FromJson(reader.ReadToEnd()));
                        };
                        card.Children.Add(Row(new TextBlock { Text = line, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = B("Fg") }, open));
                    }
                    else card.Children.Add(Para(line + " " + L.T("(сводка — клиент разрешил сообщать о проблемах)"), muted: true));
                }
                var chat = new StackPanel();
                var answer = Box(L.T("Ответ клиенту"), 520, 2000);
                answer.AcceptsReturn = true; answer.TextWrapping = TextWrapping.Wrap; answer.MinHeight = 50;
                var show = Btn(L.T("Переписка"), main: false);
                var reply = Btn(L.T("Ответить"), main: true);
                // Loads the conversation as the master sees it and replaces anything shown before.
                show.Click += async (_, _) =>
                {
                    var messages = await server.MasterMessagesAsync(license, here.Id, c.Number);
                    chat.Children.Clear();
                    chat.Children.Add(messages is null ? Para(L.T("Нет связи с сервером — переписка не загрузилась."), muted: true) : Chat(messages, "master"));
                };
                reply.Click += async (_, _) =>
                {
                    var say = answer.Text.Trim();
                    if (say.Length == 0) return;
                    reply.IsEnabled = false;
                    if (await server.MasterMessageAsync(license, here.Id, c.Number, say))
                    {
                        answer.Text = "";
                        // Raising Click on the show button reuses its handler to reload the chat,
                        // so the message just sent appears.
                        show.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    }
                    else status.Text = L.T("Не удалось отправить: нет связи с сервером, клиент сменил мастера или сегодня отправлено слишком много сообщений.");
                    reply.IsEnabled = true;
                };
                card.Children.Add(Row(show));
                card.Children.Add(chat);
                card.Children.Add(answer);
                card.Children.Add(Row(reply));
                clientList.Children.Add(Card(card));
            }
        }
        // The first load is started without awaiting, so the page is returned at once and filled
        // in when the server answers.
        _ = Load();
        return page;
    }
}
