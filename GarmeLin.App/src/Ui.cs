/*
 * Builds the WPF pieces of the report screens: "?" help marks with tooltips, graded data rows with
 * confidence badges, section, summary and advice cards, a donut of grade shares, and wrappers that
 * put action buttons above a section. Every colour is looked up by key in the application
 * resources through B, so these methods need a running Application whose resources hold those
 * keys. All help marks share the static _clicked tooltip and one window-wide mouse handler that
 * HelpBehavior installs on first use; that handler closes an explanation opened by click or key
 * when the mouse is pressed anywhere else. SectionView, SummaryView and AdviceView are built from
 * Heading, Card, Rows, Row and AdviceCard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Визуальные примитивы: карточки секций и строки с бейджами «измерено / не сообщается».</summary>
static partial class Ui
{
    /// <summary>
    /// Casts the resource to Brush. A missing key gives null, so a misspelt key shows up as an
    /// element with no paint rather than an exception here.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Открыть папку в проводнике. Если задано ANPD_NE_OTKRYVAT=1, ничего не открывает.</summary>
    public static void Open(string path)
    {
        // Setting the variable to exactly "1" turns this into a no-op; any other value, or no
        // variable at all, lets the shell open the path.
        if (Environment.GetEnvironmentVariable("ANPD_NE_OTKRYVAT") == "1") return;
        // UseShellExecute hands the path to the shell, so a folder opens in Explorer and a URL
        // opens in the default browser instead of being run as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Запуск стандартного средства Windows из windows\system32.</summary>
    public static void RunTool(string exe, string args)
    {
        if (Environment.GetEnvironmentVariable("ANPD_NE_OTKRYVAT") == "1") return;
        // SpecialFolder.System resolves to the Windows system32 directory, so exe is a bare file
        // name such as a standard tool name plus its extension.
        var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Only Win32Exception is swallowed, for example when the file is missing or the user
        // declines elevation; any other exception still reaches the caller.
        try { Process.Start(new ProcessStartInfo(Path.Combine(sys, exe), args) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }   // Windows не даёт запустить — тихо, не падает
    }

    /// <summary>Строка про папку: путь с переносом (путь Windows может быть длиннее окна) и пояснение сразу
    /// за ним — один значок на строку, без перекрытий.</summary>
    public static FrameworkElement FolderLine(string text, string help, Thickness margin)
    {
        var g = new Grid { Margin = margin };
        // A ColumnDefinition with no width is one star, so the path column takes all the space
        // left over and wraps inside it, while the Auto column keeps the mark at its own size.
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(new TextBlock { Text = text, Foreground = B("Muted"), FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        // The mark sits at the top of its column so that, when the path wraps onto several lines,
        // it stays level with the first line.
        var mark = Help(help);
        mark.Margin = new Thickness(6, 0, 0, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(mark, 1);
        g.Children.Add(mark);
        return g;
    }

    /// <summary>Знак «?» с пояснением. Наведите мышь — всплывёт текст; нажмите — текст откроется или закроется.
    /// С клавиатуры текст открывается и закрывается клавишами Enter и Space.</summary>
    public static FrameworkElement Help(string text)
    {
        // One ToolTip object serves both hover and click or keyboard opening, so toggling IsOpen
        // here and in HelpBehavior affects the same popup.
        var tt = new ToolTip { Content = text };
        var mark = new HelpMark
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            BorderBrush = B("Accent"),
            BorderThickness = new Thickness(1.5),
            Background = Brushes.Transparent,
            Cursor = Cursors.Help,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, 1, 6, 0),
            ToolTip = tt,
            Child = new TextBlock
            {
                Text = "?",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = B("Accent"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The tooltip appears 150 ms after hover and, at 600000 ms, stays up for ten minutes, long
        // enough to read the longer explanations.
        ToolTipService.SetInitialShowDelay(mark, 150);
        ToolTipService.SetShowDuration(mark, 600000);
        ToolTipService.SetPlacement(mark, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        // Must run before the keyboard handlers below; its first call also installs the shared
        // window-wide mouse handler that closes explanations.
        HelpBehavior(mark, tt);
        // Border is not focusable by default; focus and a tab stop let keyboard users reach the
        // mark and open it with Enter or Space.
        mark.Focusable = true;
        KeyboardNavigation.SetIsTabStop(mark, true);
        // Screen readers announce the localized word for "explanation" as the name and the full
        // text as help, because the "?" glyph says nothing on its own.
        AutomationProperties.SetName(mark, L.T("Пояснение"));
        AutomationProperties.SetHelpText(mark, text);
        mark.KeyDown += (_, e) =>
        {
            // Other keys pass through unhandled, so Tab and arrow navigation keep working.
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            // PlacementTarget is set on each toggle so the popup is placed at the mark and the
            // window-wide handler can test IsMouseOver on it.
            tt.PlacementTarget = mark;
            tt.IsOpen = !tt.IsOpen;
            // _clicked holds the explanation opened by key or click, so the window-wide mouse
            // handler registered in HelpBehavior can find and close it.
            _clicked = tt.IsOpen ? tt : null;
            // Marking the key handled stops Space or Enter from also reaching a parent, such as a
            // clickable card.
            e.Handled = true;
        };
        mark.LostKeyboardFocus += (_, _) =>
        {
            // When focus leaves while the pointer is still over the mark, the explanation stays
            // open; MouseLeave closes it later.
            if (!tt.IsOpen || mark.IsMouseOver) return;
            tt.IsOpen = false;
            // The shared reference is cleared only when it still points at this tooltip, so
            // closing one mark never forgets an explanation opened on another.
            if (ReferenceEquals(_clicked, tt)) _clicked = null;
        };
        // Clicking moves keyboard focus to the mark, so LostKeyboardFocus later closes a
        // click-opened explanation when focus moves elsewhere.
        mark.MouseLeftButtonDown += (_, _) => mark.Focus();
        return mark;
    }

    /// <summary>Чтобы значок и текст без перехода не разлеплялись, когда окно сузилось настолько, что панель
    /// действий уходит на вторую строку: перенос не может оставить значок в конце первой строки, если пара
    /// «действие + значок» стоит вместе в одном элементе.</summary>
    public static void KeepHelpWithControls(System.Windows.Controls.Panel bar)
    {
        // The children are copied to a list before Clear, because an element can have only one
        // parent and must leave the bar before it can be added to a pair panel.
        var kids = bar.Children.Cast<UIElement>().ToList();
        bar.Children.Clear();
        // Each element directly followed by a HelpMark is merged with it, for example [button A,
        // mark a, button B, mark b] becomes [A+a, B+b]; a mark with no element before it, or a
        // second mark in a row, stays on its own.
        for (int i = 0; i < kids.Count; i++)
        {
            if (i + 1 < kids.Count && kids[i + 1] is HelpMark)
            {
                var pair = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                pair.Children.Add(kids[i]); pair.Children.Add(kids[i + 1]);
                bar.Children.Add(pair);
                // Skips the mark just placed in the pair so it is not added a second time.
                i++;
            }
            else bar.Children.Add(kids[i]);
        }
    }

    /// <summary>Значок «?»: обычный Border с кистями текущей темы. Для специальных возможностей он — кнопка.</summary>
    internal sealed class HelpMark : Border
    {
        /// <summary>
        /// WPF asks for this peer when UI Automation inspects the element, so the custom peer below
        /// replaces the generic one of Border.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed class Peer : FrameworkElementAutomationPeer
        {
            public Peer(FrameworkElement owner) : base(owner) { }
            /// <summary>
            /// Reporting Button tells assistive tools the mark can be activated, which matches its
            /// Enter, Space and click behaviour.
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
            protected override string GetClassNameCore() => "HelpMark";
        }
    }

    /// <summary>Пояснение по щелчку мыши и Enter/Space: открытый знак закрывается щелчком по нему снова или
    /// в любом другом месте окна. Наведение мыши работает как обычная подсказка.</summary>
    static ToolTip? _clicked;
    /// <summary>
    /// Guards the class handler registration, which is global to every Window for the life of the
    /// process and must not be added more than once.
    /// </summary>
    static bool _clickHooked;

    public static void HelpBehavior(FrameworkElement mark, ToolTip tt)
    {
        // Only the first call registers the handler; later calls just attach the per-mark mouse
        // events below.
        if (!_clickHooked)
        {
            _clickHooked = true;
            // The handler runs on PreviewMouseDown for every Window, and handledEventsToo makes it
            // fire even when a control has already handled the press, so any press outside the
            // open mark closes it.
            EventManager.RegisterClassHandler(typeof(Window), Mouse.PreviewMouseDownEvent,
                new MouseButtonEventHandler((_, _) =>
                {
                    // The field is read once into a local so the check and the close act on the
                    // same tooltip.
                    var open = _clicked;
                    // A press on the mark itself leaves the popup alone so the MouseLeftButtonUp
                    // toggle below can close it; a null PlacementTarget makes the comparison false
                    // and also leaves it open.
                    if (open != null && open.PlacementTarget?.IsMouseOver == false)
                    {
                        open.IsOpen = false;
                        _clicked = null;
                    }
                }), handledEventsToo: true);
        }
        // The toggle runs on button up, after the window-wide PreviewMouseDown, so a click on
        // another mark first closes the previous explanation and then opens this one.
        mark.MouseLeftButtonUp += (_, _) =>
        {
            tt.PlacementTarget = mark;
            tt.IsOpen = !tt.IsOpen;
            _clicked = tt.IsOpen ? tt : null;
        };
        // Курсор ушёл со знака — пояснение закрывается, открыто ли оно наведением или щелчком.
        mark.MouseLeave += (_, _) =>
        {
            // Closing on leave keeps at most the one hovered or clicked explanation on screen.
            tt.IsOpen = false;
            if (ReferenceEquals(_clicked, tt)) _clicked = null;
        };
    }

    /// <summary>
    /// The default branch covers Manual and any value not listed.
    /// </summary>
    public static (string Word, string Help) ConfidenceInfo(Confidence c) => c switch
    {
        Confidence.Measured => (L.T("измерено"), L.T("Значение прочитано с самого устройства.")),
        Confidence.Vendor => (L.T("по данным производителя"),
            L.T("Значение взято из справочника производителя или из правила, у которого есть источник. Источник — в пояснении строки.")),
        Confidence.NotReported => (L.T("не сообщается"),
            L.T("Устройство не сообщает это значение: пусто, ноль или заглушка вместо данных. Программа не угадывает — проверьте другим способом.")),
        Confidence.NeedsAdmin => (L.T("нужны права"),
            L.T("Windows отдаёт это значение только программе с правами администратора. Нажмите «Перезапустить с правами администратора» вверху окна.")),
        Confidence.Estimate => (L.T("оценка"),
            L.T("Расчёт программы по измеренным значениям, а не измерение: показывает, чего ожидать, а не точное число.")),
        _ => (L.T("проверить руками"), L.T("Программно это узнать нельзя. Как проверить — написано в пояснении строки.")),
    };

    /// <summary>
    /// Grade.None and any value not listed map to the "None" brush, so ungraded items draw in the
    /// neutral colour.
    /// </summary>
    public static Brush GradeBrush(Grade g) => B(g switch
    {
        Grade.Good => "Good",
        Grade.Warning => "Warn",
        Grade.Bad => "Bad",
        _ => "None",
    });

    /// <summary>
    /// These are the pale background counterparts of GradeBrush, used behind the grade word on
    /// summary tiles.
    /// </summary>
    static Brush GradeBg(Grade g) => B(g switch
    {
        Grade.Good => "GoodBg",
        Grade.Warning => "WarnBg",
        Grade.Bad => "BadBg",
        _ => "NoneBg",
    });

    /// <summary>
    /// The default word covers Grade.None and any unlisted value and labels the item as plain
    /// information.
    /// </summary>
    public static string GradeWord(Grade g) => g switch
    {
        Grade.Good => L.T("в порядке"),
        Grade.Warning => L.T("внимание"),
        Grade.Bad => L.T("неисправно"),
        _ => L.T("сведения"),
    };

    /// <summary>
    /// A 10×10 border with corner radius 5 draws a filled circle in the grade colour; the right
    /// margin separates it from the title that follows.
    /// </summary>
    public static FrameworkElement Dot(Grade g) => new Border
    {
        Width = 10,
        Height = 10,
        CornerRadius = new CornerRadius(5),
        Background = GradeBrush(g),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 10, 0),
    };

    // ====== Карточки и строки ======

    static FrameworkElement Badge(Confidence c)
    {
        // The word becomes the badge text and the help text its hover tooltip, so the badge and
        // the Legend describe each label the same way.
        var (word, help) = ConfidenceInfo(c);
        // Only a measured value gets a transparent badge; every other label is filled with the
        // neutral background so it stands out as less certain.
        bool measured = c == Confidence.Measured;
        var b = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 3),
            Background = measured ? Brushes.Transparent : B("NoneBg"),
            BorderBrush = B("Border"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = help,
        };
        b.Child = new TextBlock { Text = word, FontSize = 12, Foreground = B("Muted") };
        return b;
    }

    /// <summary>
    /// Shared frame for section content; summary tiles, the past-repair card and advice cards
    /// change its margin, padding or border after creating it.
    /// </summary>
    internal static Border Card(UIElement child) => new()
    {
        Background = B("Panel"),
        BorderBrush = B("Border"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(20, 14, 20, 14),
        Margin = new Thickness(0, 0, 0, 14),
        Child = child,
    };

    /// <summary>
    /// With a source, the help reads as the item's text, a blank line, then the localized "Source:"
    /// label and the source; with a null source the help text is used unchanged.
    /// </summary>
    static string FullHelp(Item i) => i.Source == null ? i.Help : i.Help + L.T("\n\nИсточник: ") + i.Source;

    /// <summary>Строка данных: подпись слева, значение по центру, бейдж источника справа.
    /// <paramref name="badge"/> false для строк, где метка бессмысленна (часть строк совета).</summary>
    static FrameworkElement Row(Item i, bool last, bool badge = true)
    {
        // Columns are a fixed 250 for the title, Auto for the help mark, star for the value and a
        // fixed 200 for the badge, so titles and badges line up across every row of every card.
        var g = new Grid { Margin = new Thickness(0, 7, 0, 7) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

        // The title is left in column 0, the default, so it needs no Grid.SetColumn call.
        var title = new TextBlock { Text = i.Title, Foreground = B("Muted"), FontSize = 14, TextWrapping = TextWrapping.Wrap };
        var mark = Help(FullHelp(i));
        var value = new TextBlock
        {
            Text = i.Value,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = i.Grade == Grade.None ? B("Fg") : GradeBrush(i.Grade),
            Margin = new Thickness(6, 0, 12, 0),
        };
        // These four labels override the grade colour. The value turns muted italic so an
        // unmeasured or estimated value is not read as a finding. Measured and Vendor keep the
        // grade colour.
        if (i.Confidence is Confidence.NotReported or Confidence.NeedsAdmin or Confidence.Manual or Confidence.Estimate)
        {
            value.FontWeight = FontWeights.Normal;
            value.FontStyle = FontStyles.Italic;
            value.Foreground = B("Muted");
        }
        Grid.SetColumn(mark, 1);
        Grid.SetColumn(value, 2);
        g.Children.Add(title);
        g.Children.Add(mark);
        g.Children.Add(value);
        // Without a badge the fourth column stays empty but keeps its 200 width, so the value
        // column is as wide as in badged rows.
        if (badge)
        {
            var bd = Badge(i.Confidence);
            Grid.SetColumn(bd, 3);
            g.Children.Add(bd);
        }

        // Every row but the last gets a one-pixel bottom border, drawing separators between rows
        // and none under the final row of a card.
        return new Border
        {
            BorderBrush = B("Border"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
            Child = g,
        };
    }

    static StackPanel Rows(System.Collections.Generic.IReadOnlyList<Item> items)
    {
        var stack = new StackPanel();
        // The last flag is true only for the final index, so that row alone draws no separator.
        for (int k = 0; k < items.Count; k++)
            stack.Children.Add(Row(items[k], k == items.Count - 1));
        return stack;
    }

    /// <summary>
    /// A size above 18 gets a 7 top margin on the mark and smaller headings get 3, which lowers the
    /// mark to sit near the middle of the taller or shorter text.
    /// </summary>
    internal static FrameworkElement Heading(string text, string help, double size = 22)
    {
        // Значок справа от заголовка — то же правило, что у строк в карточках.
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
        });
        var mark = Help(help);
        mark.Margin = new Thickness(10, size > 18 ? 7 : 3, 0, 0);
        head.Children.Add(mark);
        return head;
    }

    /// <summary>Содержимое раздела: одна карточка на проверку, строки с бейджами «измерено / источник / не сообщается».</summary>
    public static FrameworkElement SectionView(Section s)
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading(s.Title, s.Help));
        // Ungrouped items get one card ahead of the groups; a section with no such items shows no
        // empty card.
        if (s.Items.Count > 0) stack.Children.Add(Card(Rows(s.Items)));
        foreach (var g in s.Groups)
        {
            var inner = new StackPanel();
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
            // The dot shows the highest Grade value among the group's items in enum order;
            // DefaultIfEmpty stops Max from throwing on an empty group and yields Grade.None
            // instead.
            head.Children.Add(Dot(g.Items.Select(x => x.Grade).DefaultIfEmpty(Grade.None).Max()));
            head.Children.Add(new TextBlock { Text = g.Title, FontSize = 17, FontWeight = FontWeights.SemiBold });
            inner.Children.Add(head);
            inner.Children.Add(Rows(g.Items));
            stack.Children.Add(Card(inner));
        }
        return stack;
    }

    /// <summary>Раздел с кнопкой действия (открыть папку, запустить средство Windows). Подсказка — к самой
    /// кнопке, а не к заголовку раздела.</summary>
    public static FrameworkElement WithAction(FrameworkElement section, string button, string help, Action act)
        => WithActions(section, (button, help, act));

    /// <summary>Раздел с несколькими кнопками над ним. У каждой кнопки своя подсказка.</summary>
    public static FrameworkElement WithActions(FrameworkElement section, params (string Button, string Help, Action Act)[] actions)
    {
        // A WrapPanel lets the buttons move onto further lines when the window is narrow.
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        foreach (var (button, help, act) in actions)
        {
            var b = new Button { Content = button, Style = (Style)Application.Current.FindResource("BtnGhost") };
            // Each lambda captures its own act, since a foreach variable is fresh per iteration.
            b.Click += (_, _) => act();
            bar.Children.Add(b);
            var mark = Help(help);
            // The 18 right margin separates one button-and-mark pair from the next, and the 9 top
            // margin lowers the mark toward the button text.
            mark.Margin = new Thickness(6, 9, 18, 0);
            bar.Children.Add(mark);
        }
        var stack = new StackPanel();
        stack.Children.Add(bar);
        stack.Children.Add(section);
        return stack;
    }

    /// <summary>Кнопка гарантии: открывает страницу проверки гарантии производителя в браузере и кладёт
    /// серийный номер компьютера в буфер — на странице его нужно ввести.</summary>
    public static FrameworkElement WithWarranty(FrameworkElement section, string? maker, string? serial)
    {
        // A null url means no warranty page is known for this maker; the button is then disabled
        // and the status text explains why.
        var url = Warranty.PageFor(maker);
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var status = new TextBlock
        {
            Foreground = B("Muted"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
        };
        var b = new Button
        {
            Content = L.T("Гарантия производителя"),
            Style = (Style)Application.Current.FindResource("BtnGhost"),
            IsEnabled = url != null,
        };
        b.Click += (_, _) =>
        {
            try
            {
                string? copied = null;
                // A clipboard failure is ignored and copied stays null, so the status falls back
                // to showing the number for typing in by hand.
                if (serial != null) { try { Clipboard.SetText(serial); copied = serial; } catch { } }
                // The null-forgiving operator relies on the button being enabled only when url is
                // not null.
                Open(url!);
                // Three outcomes: the number was copied, the number is known but could not be
                // copied, or no serial number is reported at all.
                status.Text = copied != null ? L.T("Серийный номер скопирован — вставьте его на странице (Ctrl+V).")
                    : serial != null ? L.T("Серийный номер: ") + serial + L.T(" — введите его на странице.")
                    : L.T("Серийный номер не сообщается — возьмите его с наклейки на дне.");
            }
            catch (Exception ex) { status.Text = Text.ErrorReason(ex); }
        };
        bar.Children.Add(b);
        var mark = Help(L.T("Открывает в браузере страницу проверки гарантии на сайте производителя компьютера и копирует серийный номер, "
            + "чтобы вставить его там. Срок гарантии знает только производитель — программа его не угадывает. Номер уходит производителю "
            + "только когда вы сами вставите его на странице."));
        mark.Margin = new Thickness(6, 9, 0, 0);
        bar.Children.Add(mark);
        // Set at build time, so a disabled button always has a reason next to it: either no page
        // for this maker or no maker reported.
        if (url == null)
            status.Text = maker != null
                ? L.F("Страницы проверки гарантии для «{0}» в программе нет — найдите её на сайте производителя.", maker)
                : L.T("Производитель не сообщается.");
        bar.Children.Add(status);
        var stack = new StackPanel();
        stack.Children.Add(bar);
        stack.Children.Add(section);
        return stack;
    }

    // ====== Сводка и пояснения ======

    /// <summary>Сводка: герой с кругом доли разделов и легендой + сетка карточек разделов по три в строку.</summary>
    public static FrameworkElement SummaryView(Report r, Action<string> open,
        System.Collections.Generic.IReadOnlyList<Core.PastRepair>? past = null, Action<string>? openOrder = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading(L.T("Сводка"), L.T(
            "Одна карточка на каждую часть компьютера. Цвет — общая оценка: зелёный — в порядке, жёлтый — внимание, красный — неисправно, "
            + "серый — только сведения. Нажмите карточку, чтобы открыть раздел.")));
        // The past-repair card goes above everything else and only when at least one earlier
        // repair is passed in.
        if (past != null && past.Count > 0)
            stack.Children.Add(PastRepairCard(past, openOrder));
        stack.Children.Add(Hero(r));
        // Three equal columns; the −6 side margins cancel the 6 margin each tile gets below, so
        // the outer tile edges line up with the cards above and below the grid.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(-6, 0, -6, 8) };
        foreach (var s in r.Sections)
        {
            var col = new StackPanel();
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(Brand.Glyph(Brand.NavGlyph(s.Id), 14));
            head.Children.Add(new TextBlock { Text = s.Title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 0, 0) });
            col.Children.Add(head);
            // Не больше двух строк: длинная сводка обрезается многоточием, полный текст — в подсказке.
            col.Children.Add(new TextBlock
            {
                Text = s.Summary,
                Margin = new Thickness(0, 4, 0, 8),
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 24,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                MaxHeight = 48,
                ToolTip = s.Summary,
            });
            // The grade word sits on a pill of the matching pale background, tinted in the grade
            // colour.
            col.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 2, 10, 3),
                Background = GradeBg(s.Grade),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = GradeWord(s.Grade), FontSize = 12.5, Foreground = GradeBrush(s.Grade), FontWeight = FontWeights.Bold },
            });
            // Card() даёт отступы для стека разделов: Margin:0,0,0,14 снизу и Padding 20,14,20,14. Для плитки
            // сетки сводки это избыточно и создаёт впечатление разрыва между одинаковыми строками, поэтому
            // задаём компактные поля и отступы с одинаковым зазором (6 px) со всех сторон.
            var card = Card(col);
            card.Margin = new Thickness(6);
            card.Padding = new Thickness(16, 12, 16, 14);
            card.Cursor = Cursors.Hand;
            // The section id is captured into a local string so each tile's click opens its own
            // section.
            string id = s.Id;
            card.MouseLeftButtonUp += (_, _) => open(id);
            grid.Children.Add(card);
        }
        stack.Children.Add(grid);

        // NotNeeded advice is left out of the summary and appears only in the "Советы" section.
        var advice = r.Advice.Where(a => a.Level != AdviceLevel.NotNeeded).ToList();
        stack.Children.Add(Heading(L.T("Что сделать"), L.T(
            "Советы по замене и улучшению. Совет появляется только если неисправность измерена, деталь можно заменить, совместимость подтверждена и "
            + "замена даст пользу. Все советы и список «менять не нужно» — в разделе «Советы»."), 18));
        if (advice.Count == 0)
        {
            stack.Children.Add(Card(new TextBlock
            {
                Text = L.T("Замен и улучшений, которые программа может обоснованно посоветовать, нет. Это не заменяет осмотр: "
                    + "вздутие батареи, разъёмы, петли и следы жидкости видны только глазами."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = B("Muted"),
            }));
        }
        // When advice is empty this loop adds nothing and the explanatory card above stands in its
        // place.
        foreach (var a in advice) stack.Children.Add(AdviceCard(a));
        return stack;
    }

    /// <summary>Карточка «уже чинили» в сводке: номер заказа, работы и дата выдачи.</summary>
    internal static FrameworkElement PastRepairCard(System.Collections.Generic.IReadOnlyList<Core.PastRepair> past, Action<string>? openOrder)
    {
        // Only the first entry's details are shown; past must not be empty, and the total count
        // appears only when there are more entries.
        var p = past[0];
        var o = p.Order;
        var stack = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // The glyph and the card border turn to the warning colour while the claim period still
        // runs, and use the accent colour otherwise.
        head.Children.Add(Brand.Glyph("\uE90F", 18, p.InClaim ? GradeBrush(Grade.Warning) : B("Accent")));
        head.Children.Add(new TextBlock { Text = p.InClaim
                ? L.T("Этот компьютер уже чинили здесь — срок претензий ещё идёт")
                : L.T("Этот компьютер уже чинили здесь"),
            FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(Help(L.T("Программа нашла выданный заказ с тем же серийным номером. Если клиент пришёл с той же жалобой, это может быть претензия к прошлому ремонту: "
            + "сначала откройте заказ и сравните. Что поменялось в деталях с прошлой проверки — в разделе «Ноутбук» (у настольного компьютера — «Компьютер»). "
            + "Срок претензий берётся из «Настроек», как в бланке выдачи.")));
        stack.Children.Add(head);

        var lines = new System.Collections.Generic.List<string>();
        // The order's IssuedUtc must have a value; it is converted to local time before it is
        // formatted as a date.
        lines.Add(string.Format(L.T("Заказ № {0}, выдан {1}."), o.Number, Core.Text.Date(o.IssuedUtc!.Value.ToLocalTime())));
        if (!string.IsNullOrWhiteSpace(o.Complaint)) lines.Add(L.T("Жалоба тогда: ") + o.Complaint!.Trim());
        if (!string.IsNullOrWhiteSpace(o.Work)) lines.Add(L.T("Работа: ") + o.Work!.Trim());
        // The claim line appears only when ClaimUntil has a value, and its wording depends on
        // whether InClaim is still true.
        if (p.ClaimUntil is DateTime until) lines.Add((p.InClaim ? L.T("Претензии принимаются до ") : L.T("Срок претензий закончился ")) + Core.Text.Date(until) + ".");
        if (past.Count > 1) lines.Add(string.Format(L.T("Всего ремонтов этого компьютера здесь: {0}."), past.Count));
        stack.Children.Add(new TextBlock
        {
            Text = string.Join(Environment.NewLine, lines),
            FontSize = 13.5, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, LineHeight = 20,
        });
        // Without an openOrder callback no button is added, so the card is shown for information
        // only.
        if (openOrder != null)
        {
            var b = new Button { Content = L.T("Открыть заказ"), Style = (Style)Application.Current.FindResource("BtnGhost"),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            // The order number is copied into a local so the click passes the number that was
            // current when the card was built.
            string num = o.Number;
            b.Click += (_, _) => openOrder(num);
            stack.Children.Add(b);
        }
        var card = Card(stack);
        card.BorderBrush = p.InClaim ? GradeBrush(Grade.Warning) : B("Accent");
        card.Margin = new Thickness(0, 0, 0, 10);
        return card;
    }

    /// <summary>Кольцо долей оценок: сколько разделов каждого цвета. Каждая доля — отдельная дуга со
    /// скруглёнными концами поверх серой подложки.</summary>
    static FrameworkElement Donut(System.Collections.Generic.IReadOnlyList<(Grade Grade, int)> parts, double size, double thick)
    {
        var cv = new Canvas { Width = size, Height = size };
        // parts holds a count per grade; the total is a double so the share sums below use
        // floating-point division.
        double total = parts.Sum(p => p.Item2);
        var c = new Point(size / 2, size / 2);
        // The stroke is centred on radius rr, so the ring's outer edge reaches the canvas edge
        // exactly: for size 120 and thick 12, rr is 54 and the stroke spans radii 48 to 60.
        double rr = (size - thick) / 2;
        // The margin of thick/2 keeps the grey base ring's stroke inside the canvas, matching the
        // arcs drawn at radius rr.
        cv.Children.Add(new System.Windows.Shapes.Ellipse { Width = size - thick, Height = size - thick, Stroke = B("Hover"), StrokeThickness = thick, Margin = new Thickness(thick / 2) });
        // With no sections counted only the grey base ring is drawn.
        if (total == 0) return cv;
        // Зазор между соседними дугами нужен, только когда цветов больше одного.
        double gap = parts.Count(p => p.Item2 > 0) > 1 ? 7.0 + thick / rr * 180 / Math.PI : 0;   // 7° плюс место под скруглённые концы дуг
        // −90° points straight up in screen coordinates, so the first share starts at twelve
        // o'clock and the arcs proceed clockwise.
        double angleStart = -90;
        foreach (var (grade, n) in parts)
        {
            if (n == 0) continue;
            // Each arc is its share of 360° minus the gap, never less than 0.5° so a tiny share
            // still shows; with 3 Good and 1 Bad and a 19.7° gap, Good sweeps 270 − 19.7 = 250.3°.
            double sweep = Math.Max(0.5, 360 * n / total - gap);
            if (sweep >= 359.9) sweep = 359.9;   // иначе дуга совпадает сама с собой и не рисуется
            // Each arc starts half a gap after its share's boundary, so the gaps are centred on
            // the boundaries between shares.
            double a1 = (angleStart + gap / 2) * Math.PI / 180;
            double a2 = (angleStart + gap / 2 + sweep) * Math.PI / 180;
            var figure = new PathFigure { StartPoint = new Point(c.X + rr * Math.Cos(a1), c.Y + rr * Math.Sin(a1)) };
            figure.Segments.Add(new ArcSegment(new Point(c.X + rr * Math.Cos(a2), c.Y + rr * Math.Sin(a2)),
                new Size(rr, rr), 0, sweep > 180, SweepDirection.Clockwise, true));
            var path = new System.Windows.Shapes.Path
            {
                Data = new PathGeometry([figure]),
                // Серая доля («сведения») полупрозрачна, чтобы отличаться и от цветных, и от подложки кольца.
                Stroke = grade == Grade.None ? B("None") : GradeBrush(grade),
                StrokeThickness = thick,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = grade == Grade.None ? 0.55 : 1.0,
            };
            cv.Children.Add(path);
            // The start advances by the full share, gap included, so the shares stay proportional
            // to their counts and the ring closes back at the top.
            angleStart += 360 * n / total;
        }
        return cv;
    }

    /// <summary>
    /// The grade returned here colours the dot, the level word and the border of advice cards; the
    /// default covers NotNeeded and any unlisted level.
    /// </summary>
    static (string Word, Grade Grade, string Help) LevelInfo(AdviceLevel l) => l switch
    {
        AdviceLevel.Required => (L.T("Сделать обязательно"), Grade.Bad,
            L.T("Неисправность, из-за которой можно потерять данные или компьютер может отказать.")),
        AdviceLevel.Recommended => (L.T("Желательно сделать"), Grade.Warning,
            L.T("Деталь работает заметно хуже новой, или есть признаки неисправности, которые стоит проверить.")),
        AdviceLevel.Optional => (L.T("Можно улучшить"), Grade.Good,
            L.T("Компьютер исправен, но недорогое улучшение даст заметную пользу.")),
        _ => (L.T("Менять не нужно или нельзя"), Grade.None,
            L.T("Проверено: замена не нужна или невозможна. Чтобы клиенту не продали лишнего.")),
    };

    public static FrameworkElement AdviceView(Report r)
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading(L.T("Советы"), L.T("Что заменить, на что, и почему. Под каждым советом — на чём он основан и насколько ему можно верить. "
            + "Программа не советует то, что нельзя проверить.")));
        // Groups are ordered by the numeric value of AdviceLevel, and each level gets a heading
        // only when it has at least one advice entry.
        foreach (var g in r.Advice.GroupBy(a => a.Level).OrderBy(g => g.Key))
        {
            var (word, _, help) = LevelInfo(g.Key);
            stack.Children.Add(Heading(word, help, 18));
            foreach (var a in g) stack.Children.Add(AdviceCard(a));
        }
        // When there is no advice at all, a single card says so in place of the empty groups.
        if (r.Advice.Count == 0)
            stack.Children.Add(Card(new TextBlock { Text = L.T("Советов нет."), Foreground = B("Muted") }));
        return stack;
    }

    static FrameworkElement AdviceCard(Advice a)
    {
        var (word, grade, _) = LevelInfo(a.Level);
        var inner = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(Dot(grade));
        head.Children.Add(new TextBlock { Text = a.Title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = "  ·  " + word, FontSize = 13, Foreground = GradeBrush(grade), VerticalAlignment = VerticalAlignment.Center });
        inner.Children.Add(head);
        // The first row is always labelled measured because it describes the part currently
        // installed; the suggestion and reason rows carry the advice's own confidence, and only
        // the reason row carries its source.
        var rows = new System.Collections.Generic.List<Item>
        {
            new(L.T("Сейчас"), a.Now, Confidence.Measured, L.T("Что стоит в компьютере сейчас."), Grade.None, null),
            new(L.T("Что делать"), a.Suggestion, a.Confidence, L.T("Что именно купить или сделать."), Grade.None, null),
            new(L.T("Почему"), a.Why, a.Confidence, L.T("На каком измерении или правиле основан совет."), Grade.None, a.Source),
        };
        // The warning row is added only when a warning exists and is coloured as a warning
        // whatever the advice level.
        if (a.Warning != null) rows.Add(new Item(L.T("Внимание"), a.Warning, Confidence.Measured,
            L.T("Что проверить до замены. Некоторые вещи программа не видит — их видно только при осмотре."), Grade.Warning, null));
        var g = new StackPanel();
        for (int k = 0; k < rows.Count; k++)
            g.Children.Add(Row(rows[k], k == rows.Count - 1, rows[k].Title == L.T("Сейчас") || rows[k].Title == L.T("Почему")));
        inner.Children.Add(g);
        var card = Card(inner);
        // The card border takes the level colour, repeating the dot and the word in the header.
        card.BorderBrush = GradeBrush(grade);
        return card;
    }

    /// <summary>Пояснение к меткам у значений.</summary>
    public static FrameworkElement Legend()
    {
        var stack = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Метки у значений"), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = B("Muted") });
        // Enum.GetValues lists every Confidence value in declaration order, so a new value gets a
        // legend entry from ConfidenceInfo automatically, falling to the manual-check text when it
        // has no branch of its own.
        string text = string.Join("\n\n", Enum.GetValues<Confidence>().Select(c => ConfidenceInfo(c))
            .Select(x => "«" + x.Word + "» — " + x.Help));
        head.Children.Add(Help(L.T("У каждого значения справа стоит метка — насколько ему можно верить. Программа никогда не выдаёт догадку за измерение. "
            + "Наведите мышь на метку у строки — появится её пояснение.\n\n") + text));
        stack.Children.Add(head);
        return stack;
    }

    // ====== Экран проверки ======

    public static (FrameworkElement View, CheckProgress Progress) ProgressView()
    {
        // The caller gets the CheckProgress back alongside the view and drives it while the check
        // runs; the view only hosts progress.View.
        var progress = new CheckProgress();
        // The fixed 560 width keeps the card the same size however long the progress text becomes.
        var stack = new StackPanel { Width = 560 };
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 22) };
        head.Children.Add(Brand.Logo(44, mono: true));
        head.Children.Add(new TextBlock
        {
            Text = L.T("Проверка компьютера"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            FontFamily = Brand.Display,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        });
        stack.Children.Add(head);
        stack.Children.Add(progress.View);
        var card = Card(stack);
        card.Padding = new Thickness(32, 28, 32, 26);
        // The 70 top margin and centred alignment place the progress card as a single panel a
        // little below the top of the window.
        card.Margin = new Thickness(0, 70, 0, 0);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        return (card, progress);
    }

}
