/*
 * Builds the content of the About section: a row of radio-button tabs above a content area, where
 * each tab calls a factory that builds its page again every time the tab is selected. The first
 * tab shows the program, the licence, trial or client status and the number of the medium the
 * program runs from. The other tabs show the terms of use from embedded resources, the data
 * statement, the liability text and third-party licence files read from disk. Pages are stacks of
 * cards built with the helpers Card, P, Stack and Page, with brushes looked up by key in the
 * application resources.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>«О программе»: программа, лицензия, данные. Тексты условий использования — на языке текущего интерфейса.</summary>
internal static class AboutView
{
    public const string Owner = "Lukas Brenner";          // правообладатель и разработчик
    public const string Licensor = "Tomas Verhoef";       // выдаёт лицензии
    public const string Year = "2026";

    /// <summary>
    /// Reads a brush from the application resources by key and casts it; a resource of another type
    /// under that key would throw InvalidCastException.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];

    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <param name="client">клиентская версия (без лицензии мастера) — об этом говорит раздел «О программе»</param>
    public static FrameworkElement Build(LicenseState state, LicenseInfo? lic, TrialResult? trial = null, bool client = false)
    {
        // The menu is docked to the top and the body is added last, so with the DockPanel default
        // LastChildFill the body takes all the remaining space; adding them in the other order
        // would change the layout.
        var root = new DockPanel();
        var menu = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(menu, Dock.Top);
        var body = new ContentControl();
        root.Children.Add(menu);
        root.Children.Add(body);

        // Each entry pairs a translated title with a factory; General is wrapped in a lambda
        // because it needs the arguments of Build, while the other pages take none and are passed
        // as method groups.
        var items = new (string Title, Func<FrameworkElement> Make)[]
        {
            (L.T("О программе"), () => General(state, lic, trial, client)),
            (L.T("Лицензия"), LicenseText),
            (L.T("Данные"), Privacy),
            (L.T("Ответственность"), Liability),
            (L.T("Сторонние компоненты"), ThirdParty),
        };
        // The buttons share one rounded Border so they look like a single segmented control.
        var group = new Border { Background = B("Hover"), CornerRadius = new CornerRadius(8), Padding = new Thickness(3) };
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        group.Child = btns;
        menu.Children.Add(group);
        foreach (var (title, make) in items)
        {
            // FindResource throws if the NavButton style is missing. The radio buttons have no
            // GroupName, so WPF groups them by their shared parent panel and checking one unchecks
            // the others.
            var b = new RadioButton { Content = title, Style = (Style)Application.Current.FindResource("NavButton"), FontSize = 14 };
            // The page is rebuilt on each Checked event rather than cached, so returning to a tab
            // shows current values, for example the send-data setting on the data page.
            b.Checked += (_, _) => body.Content = make();
            btns.Children.Add(b);
        }
        ((RadioButton)btns.Children[0]).IsChecked = true;
        return root;
    }

    /// <summary>
    /// Shared card look: panel background, thin border, rounded corners and a bottom margin of 14
    /// that separates stacked cards.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Background = B("Panel"), BorderBrush = B("Border"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 14),
        Child = child,
    };

    private static TextBlock Web(string text, string url)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        link.Foreground = B("Accent");
        // Navigation is done by hand by opening the URI through the shell; any failure to start
        // the browser is silently ignored, and Handled stops further processing of the event.
        link.RequestNavigate += (_, e) =>
        {
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        };
        var tb = new TextBlock { FontSize = 14, Margin = new Thickness(0, 2, 0, 2) };
        tb.Inlines.Add(link);
        return tb;
    }

    /// <summary>
    /// LineHeight scales with the font size, so size 14 gives a line height of 20.3; color is a
    /// resource key passed to B, not a colour value.
    /// </summary>
    private static TextBlock P(string text, double size = 14, bool bold = false, string color = "Fg") => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, Foreground = B(color),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Margin = new Thickness(0, 0, 0, 8), LineHeight = size * 1.45,
    };

    /// <summary>Страница не шире 860 точек, прижата влево.</summary>
    private static FrameworkElement Page(params UIElement[] items)
    {
        var p = new StackPanel { MaxWidth = 860, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var it in items) p.Children.Add(it);
        return p;
    }

    /// <summary>
    /// Only text in the exact year-month-day form with dashes is parsed with the invariant culture
    /// and reformatted by Text.Date; anything else, including an empty string, is shown unchanged.
    /// </summary>
    private static string IssuedText(string issued) =>
        DateTime.TryParseExact(issued, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var d) ? Text.Date(d) : issued;

    /// <summary>
    /// Unknown kind values are shown as the raw string rather than failing.
    /// </summary>
    private static string KindText(string kind) => kind switch
    {
        "exclusive" => L.T("лицензия с правом выдачи лицензий"),
        "sub"       => L.T("лицензия мастера"),
        "dev"       => L.T("лицензия разработчика"),
        _           => kind,
    };

    private static FrameworkElement General(LicenseState state, LicenseInfo? lic, TrialResult? trial = null, bool client = false)
    {
        var panel = new StackPanel();
        panel.Children.Add(P("GarmeLin", 26, true));
        panel.Children.Add(P(L.T("Диагностика компьютеров для сервисного мастера. Версия ") + Version + ".", 15, color: "Muted"));
        panel.Children.Add(P(L.T("Работает в 64-разрядной Windows 10 (версия 1607 и новее) и Windows 11. В Windows 7 и 8.1 не запускается."), 13, color: "Muted"));
        panel.Children.Add(P("© 2026 Lukas Brenner" + L.T(". Все права защищены.")));
        // The placeholder {0} appears twice, so the owner is named both as rights holder and as
        // one of the two issuers, with Licensor as the other.
        panel.Children.Add(P(L.F("Правообладатель и разработчик: {0}. Лицензии выдают {0} и {1}, каждый от своего имени.", Owner, Licensor)));
        panel.Children.Add(Web(L.T("Выходные данные сайта (Impressum)"), "https://pcdiag-info.example/impressum"));

        var lic2 = new StackPanel();
        // Branch order decides precedence. Client mode wins over a trial, and a trial wins over an
        // active licence, so a non-null trial hides licence details even when the state is Valid.
        if (client)
        {
            lic2.Children.Add(P(L.T("Клиентская версия"), 17, true));
            lic2.Children.Add(P(L.T("На этом носителе нет лицензии мастера. Проверка компьютера работает без срока; функции мастера (заказы, покупка б/у, приёмка и выдача, реквизиты мастерской) закрыты.")
                + (trial != null ? " " + L.F("Пробный месяц мастера на этом носителе закончился {0}.", Text.Date(trial.LastDay)) : "")));
        }
        else if (trial != null)
        {
            // The heading turns to the Bad colour once the trial is no longer active; the
            // paragraph below switches between days left and the end date on the same flag.
            lic2.Children.Add(P(L.T("Пробная версия"), 17, true, trial.Active ? "Fg" : "Bad"));
            lic2.Children.Add(P(trial.Active
                ? L.F("На этом носителе нет лицензии. Пробный срок: осталось дней — {0}, последний день — {1}.", trial.DaysLeft, Text.Date(trial.LastDay))
                : L.F("Пробный срок на этом носителе закончился {0}. Нужна лицензия.", Text.Date(trial.LastDay))));
        }
        else if (state == LicenseState.Valid && lic != null)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(P(L.T("Лицензия"), 17, true));
            head.Children.Add(Ui.Help(L.T("Кому выдана лицензия этой копии программы, её вид, дата выдачи и номер. Номер нужен, если вы пишете правообладателю о продлении или переносе лицензии.")));
            lic2.Children.Add(head);
            // The country in parentheses is added only when the code is non-empty; CountryName
            // translates a single code and shows any other as given.
            lic2.Children.Add(P(L.T("Выдана: ") + lic.Licensee + (lic.Country.Length > 0 ? " (" + CountryName(lic.Country) + ")" : "")));
            lic2.Children.Add(P(L.T("Вид: ") + KindText(lic.Kind) + L.T(". Дата выдачи: ") + IssuedText(lic.Issued) + L.T(". Номер: ") + lic.Id + "."));
            // An empty Expires means no end date, so the line about the licence term is left out.
            if (lic.Expires.Length > 0)
                lic2.Children.Add(P(L.T("Срок лицензии: до ") + IssuedText(lic.Expires) + L.T(" включительно.")));
            // When MustConnect is false the offline personal licence text is shown; when it is
            // true, a deadline is shown only if Enforced is set and a renewal record can be
            // parsed.
            if (!LicenseGate.MustConnect(lic))
            {
                var row = new HelpRow();
                row.Text(P((lic.Expires.Length == 0 ? L.T("Личная лицензия: бессрочная, ") : L.T("Личная лицензия: "))
                    + L.T("работает и без интернета — на двух своих местах (компьютер и одна флешка).")));
                row.Help(Ui.Help(L.T("Места видны и меняются на компьютере: «Кабинет» → «Мои рабочие места». Копия программы на другом носителе — пробная версия. Если флешку потеряли или украли, назначьте на компьютере новую: когда компьютер или новая флешка выйдут в интернет, старая будет снята и перестанет работать по лицензии при своём первом выходе в интернет.")));
                lic2.Children.Add(row);
            }
            else if (LicenseGate.Enforced)
            {
                // The renewal is read from the local licence data in the application folder and
                // parsed against this licence's Id and Issuer; when Parse returns null, no
                // deadline row is added.
                var ren = Renewal.Parse(LicenseLocal.Load(Online.AppDir).RenewalJson, lic.Id, issuer: lic.Issuer);
                if (ren != null)
                {
                    var row = new HelpRow();
                    row.Text(P(L.T("Без связи с сервером программа работает до ") + IssuedText(ren.ValidUntil) + L.T(" включительно.")));
                    row.Help(Ui.Help(L.T("Программа раз в месяц сама выходит на связь и продлевает этот срок. Если интернета долго не будет — попросите у того, кто выдал лицензию, файл продления.")));
                    lic2.Children.Add(row);
                }
            }
        }
        else
        {
            lic2.Children.Add(P(L.T("Лицензии нет"), 17, true, "Bad"));
            lic2.Children.Add(P(NoLicenseText(state)));
        }

        var here = Online.Here;
        var meta = new HelpRow();
        // With a known medium the text is its code, a weak-binding note when Weak is set, and a
        // binding note only when there is no trial and the licence has a non-empty Medium; the
        // note then depends on whether Media contains this medium's Id.
        meta.Text(P(here != null
            ? L.T("Номер носителя: ") + here.Code + (here.Weak ? " — " + L.T("слабая привязка: у носителя нет заводского номера") : "")
                + (trial == null && lic is { Medium: { Length: > 0 } }
                    ? (lic.Media.Contains(here.Id) ? " — " + L.T("лицензия привязана к нему") : " — " + L.T("лицензия выдана для другого носителя"))
                    : "")
            : L.T("Номер носителя: не удалось определить (программа запущена не с флешки и не с диска компьютера).")));
        meta.Help(Ui.Help(L.T("Номер флешки или диска, с которого запущена программа. Лицензия мастера привязывается к нему: скопированная на другую флешку программа по ней работать не будет. Назовите этот номер тому, кто выдаёт лицензию, — чтобы получить лицензию без интернета или перенести её на новую флешку. «Слабая привязка» — у флешки нет заводского номера, номер меняется при форматировании; лучше взять другую флешку.")));
        lic2.Children.Add(meta);

        var privacy = new StackPanel();
        privacy.Children.Add(P(L.T("Конфиденциальность (§ 6 условий)"), 17, true));
        privacy.Children.Add(P(L.T("Программа и её устройство — коммерческая тайна правообладателя. Работать по ней можно только на условиях использования (вкладка «Лицензия»). Передавать копию можно только как клиентскую версию — без файла лицензии, кабинета, заказов и отчётов. Публиковать в интернете, продавать без разрешения правообладателя, разбирать программу и обходить проверку лицензии запрещено."), 14));

        // Only for the interface language code ff is a fourth card added, saying the translation
        // is preliminary.
        if (L.Lang == "ff")
            return Page(Card(panel), Card(lic2), Card(privacy),
                Card(P(L.T("Перевод на пулар предварительный. Если заметите ошибку или непонятное слово — сообщите, перевод будет исправлен."), 14, color: "Muted")));
        return Page(Card(panel), Card(lic2), Card(privacy));
    }

    /// <summary>
    /// Missing and Damaged get their own texts; every other state, including ones added later,
    /// falls to the generic text about a licence that does not fit or was changed.
    /// </summary>
    public static string NoLicenseText(LicenseState state) => state switch
    {
        LicenseState.Missing => L.T("Программа ещё не активирована. Введите ниже код активации — его выдаёт правообладатель, разработчик или их представитель. Нет интернета — выберите файлы лицензии, полученные от него. Пользоваться программой можно только по лицензии."),
        LicenseState.Damaged      => L.T("Файл лицензии повреждён. Возьмите исходный файл лицензии и положите его в папку программы."),
        _                         => L.T("Файл лицензии не подходит к этой программе или был изменён. Пользоваться программой можно только по действующей лицензии."),
    };

    /// <summary>Страна — по коду ISO.</summary>
    private static string CountryName(string code) => code == "DE" ? L.T("Германия") : code;

    /// <summary>Полный текст условий использования — тот, что правообладатель выдал вместе с программой. Условия
    /// на немецком, перевод — для понимания.</summary>
    private static FrameworkElement LicenseText()
    {
        var p = new StackPanel();
        // The German terms are always shown first. A translation card follows only when the
        // interface language is not de, and its resource name is built from the language code.
        p.Children.Add(P(L.T("Юридически действует текст на немецком языке. Перевод — для понимания."), 14, color: "Muted"));
        p.Children.Add(Card(P(ReadResource("usloviya_de.txt"), 13.5)));
        if (L.Lang != "de") p.Children.Add(Card(P(ReadResource("usloviya_" + L.Lang + ".txt"), 13.5)));
        return Page(p);
    }

    private static FrameworkElement Privacy() => Page(Card(Stack(
        P(L.T("Данные (§ 7 условий)"), 17, true),
        P(L.T("Что программа читает: сведения об оборудовании (модель, серийные номера, состояние деталей), журнал ошибок Windows «Система» за полгода, сведения о батарее, датчики температуры и частоты."), 14),
        P(L.T("Что программа НЕ читает: личные файлы, пароли, переписку, историю браузера, ключ восстановления BitLocker."), 14),
        P(App.Settings.SendData == true
            ? L.T("Отправка включена: когда есть интернет, результаты проверок и сообщения об ошибках без личных данных уходят на сервер разработчика (для исправления ошибок и улучшения советов) и хранятся 24 месяца. Выключить — в разделе «Настройки».")
            : L.T("Отправка выключена: программа ничего не отправляет. Включить — в разделе «Настройки»."), 14),
        P(L.T("Проверка обновлений: при запуске программа спрашивает у сервера номер последней версии и сравнивает у себя; сервер не ведёт журнал IP-адресов."), 14),
        P(L.F("Память деталей (detali.jsonl): при каждой новой проверке программа удаляет записи старше {0} лет; всего хранится не больше {1} записей.", PartIndex.KeepYears, PartIndex.MaxRecords), 14),
        P(L.T("Что программа записывает: файл настроек (тема, язык, отправка, обновления) рядом с собой или в папке пользователя; временный отчёт о батарее — удаляется сразу; папку «outbox» с проверками, которые ждут отправки (только если отправка включена; после отправки удаляются); файл сведений о компьютере — только если нажать «Сохранить сведения в файл»; отчёты — в папку «otchety» (по серийному номеру компьютера), только если нажать «Сохранить и открыть отчёт»; при каждой проверке — память деталей в той же папке (файл detali.jsonl: серийный номер и модель компьютера и отпечатки деталей без их серийных номеров — по ним видно, меняли ли детали); журнал ошибок программы рядом с ней (GarmeLin_oshibki.log, без путей и имён); на время проверки под нагрузкой — метку nagruzka_idet.txt рядом с программой (только время начала; стирается в конце, а если компьютер выключился под нагрузкой — остаётся, чтобы при следующем запуске это было видно); служебные библиотеки Windows во временной папке (.net\\GarmeLin, около 8 МБ; прежние версии программа убирает сама). Всё это — только рядом с программой: если носитель защищён от записи, программа ничего не сохраняет. В файле сведений и в отправке серийные номера, имя компьютера и пользователя скрыты."), 14),
        ClientViews.On ? P(L.T("Связь с мастером: номер этой программы и её ключ (klient.json), имя вашего мастера (klient_tehnik.json); у мастера — его код приглашения (kod_priglasheniya.txt), а в копии для клиента — этот код (priglashenie.txt). Всё рядом с программой.")) : new TextBlock { Visibility = Visibility.Collapsed },
        P(L.T("Если вы работаете с компьютерами клиентов: серийный номер, модель и отчёт о проверке — сведения о клиенте. Сообщите клиенту, что проводится диагностика, храните отчёты не дольше нужного и не передавайте их без причины."), 14)
    )));

    private static FrameworkElement Liability() => Page(Card(Stack(
        P(L.T("Ответственность"), 17, true),
        P(L.T("Программа — помощник мастера. У каждого значения стоит метка: «измерено», «по данным производителя», «не сообщается», «нужны права», «проверить руками». Решение о ремонте и замене деталей принимает мастер."), 14),
        P(L.T("Советы появляются только когда неисправность измерена, деталь можно заменить и совместимость подтверждена. Физические повреждения (трещины, окисление, разъёмы, вздутие батареи) программа не видит — их проверяют глазами."), 14),
        P(L.T("Проверка под нагрузкой полностью нагружает компьютер. На компьютере клиента проводите её только с согласия клиента. Неисправный компьютер под нагрузкой может выключиться."), 14),
        P(L.T("Ответственность правообладателя и разработчика — по условиям использования (вкладка «Лицензия», § 9): без ограничений — за умысел, грубую неосторожность, вред жизни и здоровью и по закону об ответственности за продукцию; за лёгкую неосторожность — только при нарушении существенных обязанностей и в пределах обычного предвидимого ущерба. Перед ремонтом сохраняйте данные клиента."), 14)
    )));

    private static FrameworkElement ThirdParty()
    {
        // License files are read from the licenses folder next to the executable, not from
        // embedded resources, so they must be shipped beside the program.
        var p = Path.Combine(AppContext.BaseDirectory, "licenses");
        var panel = new StackPanel();
        panel.Children.Add(Card(Stack(
            P(L.T("Сторонние компоненты"), 17, true),
            P(L.T("Программа содержит среду Microsoft .NET 10 — она распространяется по лицензии MIT (.NET Foundation, файл LICENSE.txt); уведомления сторонних разработчиков — в файле ThirdPartyNotices.txt. Для QR-кода проверки отчёта используется библиотека QRCoder (лицензия MIT), для кабинета внутри программы — Microsoft WebView2 SDK (лицензия BSD), для нагрузки на видеокарту — Vortice.Windows (лицензия MIT). Файлы лежат в папке «licenses» рядом с программой."), 14)
        )));
        foreach (var name in new[] { "LICENSE.txt", "ThirdPartyNotices.txt", "QRCoder_LICENSE.txt", "WebView2_LICENSE.txt", "WebView2_NOTICE.txt", "Vortice_LICENSE.txt" })
        {
            var fp = Path.Combine(p, name);
            string text;
            // Any read error, not only a missing file, is replaced by a message that names the
            // full path the program tried.
            try { text = File.ReadAllText(fp); }
            catch { text = L.T("Файл не найден: ") + fp + L.T(". Он должен лежать рядом с программой — без него распространять программу нельзя."); }
            // Long texts are cut to their first 20000 characters with a note pointing to the file,
            // so a 35000-character notice shows 20000 characters and the note.
            if (text.Length > 20000) text = text[..20000] + L.T("\n\n… (полный текст — в файле ") + fp + ")";
            var tb = P(name + "\n\n" + text, 12.5);
            // A monospaced font keeps the column layout that license files often use.
            tb.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            panel.Children.Add(Card(tb));
        }
        return Page(panel);
    }

    /// <summary>
    /// Like Page but without the width limit; it is used to put several paragraphs into one card.
    /// </summary>
    private static StackPanel Stack(params UIElement[] items)
    {
        var s = new StackPanel();
        foreach (var it in items) s.Children.Add(it);
        return s;
    }

    internal static string ReadResource(string name)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Manifest resource names usually carry a namespace and folder prefix, so the match is by
        // case-insensitive suffix; if several names end the same way, the first in manifest order
        // wins.
        var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        // A missing resource gives a translated placeholder instead of an exception, so a language
        // without a terms file still shows a page.
        if (res == null) return L.T("(текст не найден)");
        using var stream = asm.GetManifestResourceStream(res)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A row with a text on the left and a help element on the right, used for the personal
    /// licence, renewal and medium lines; _text is kept only to decide whether the text may fill
    /// the row.
    /// </summary>
    private sealed class HelpRow : DockPanel
    {
        private TextBlock? _text;
        public void Text(TextBlock text) { _text = text; Children.Add(text); }
        public void Help(FrameworkElement help)
        {
            DockPanel.SetDock(help, Dock.Right);
            // The help element is inserted at index 0 and docked right, so the text stays the last
            // child and fills the remaining width. LastChildFill is true only when Text has already
            // run, so call Text before Help or the text will not stretch.
            Children.Insert(0, help);
            LastChildFill = _text != null;
        }
    }
}
