/*
 * Builds the WPF screen for judging a used computer before buying or selling it. Build passes the
 * report, the raw snapshot and the static Looks value to Purchase.Evaluate, then stacks three
 * parts: a verdict card, point cards grouped by level, and a condition-class card. The caller
 * supplies navigation, re-rendering and file generation as delegates (open, refresh, Actions), so
 * the only state held here is Looks. Choosing an appearance option writes Looks and calls refresh,
 * which must rebuild the screen so that Evaluate sees the new value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;
using SP = System.Windows.Controls.StackPanel;
using TB = System.Windows.Controls.TextBlock;

namespace GarmeLin.App;

/// <summary>Экран «Покупка б/у»: приговор, пункты по группам с переходом к проверке,
/// осмотр глазами, класс A/B/C с паспортом для продажи и печатью. Внешний вид оценивает мастер.</summary>
internal static class PurchaseView
{
    /// <summary>
    /// Looks up a brush in the application resources by key. The explicit cast throws when the
    /// resource under that key is not a Brush.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Shared by every Build call and passed straight to Evaluate. In this file only the appearance
    /// radio buttons in ClassCard assign it.
    /// </summary>
    public static Looks Looks { get; set; }

    /// <summary>
    /// Maps a purchase level to the shared grade used for dots and colours. Unknown, and any value
    /// not listed, becomes None.
    /// </summary>
    private static Grade GradeOf(PurchaseLevel l) => l switch
    {
        PurchaseLevel.Stop => Grade.Bad,
        PurchaseLevel.Caution => Grade.Warning,
        PurchaseLevel.Fine => Grade.Good,
        _ => Grade.None,
    };

    /// <summary>
    /// Callbacks that create the sale passport and the label files. Each one returns a file path,
    /// which Save then opens or turns into a PDF.
    /// </summary>
    public sealed record Actions(Func<string> Passport, Func<LabelSize, string> Label);

    /// <summary>
    /// open receives either a section id or an action id from a point card. refresh must rebuild
    /// this view, because nothing here updates in place.
    /// </summary>
    public static FrameworkElement Build(Report r, RawSnapshot snap,
        Action<string> open, Action refresh, Actions act)
    {
        // The result is computed once per Build, so the whole tree shows the Looks value from this
        // moment. A later change takes effect only through refresh.
        var res = Purchase.Evaluate(r, snap, Looks);
        var root = new StackPanel { MaxWidth = 980, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

        root.Children.Add(Head(L.T("Покупка б/у"), L.T(
            "Перед покупкой компьютера у человека или перед продажей: есть ли препятствия " +
            "(привязка к организации, неисправный диск), что учесть в цене, что программа не " +
            "смогла проверить. Только по измерениям этой проверки; цен программа не называет. " +
            "Осмотр глазами обязателен: корпус, петли, разъёмы, следы жидкости программа не видит."), 22));
        root.Children.Add(Hero(res));

        // This array fixes the on-screen order of groups as Stop, Caution, Unknown, Fine, whatever
        // order res.Points has. A point with any other level is never shown.
        foreach (var (level, heading, help) in new[]
        {
            (PurchaseLevel.Stop, L.T("Препятствия"),
                L.T("Пока это не решено, компьютер брать нельзя: его могут заблокировать или он неисправен.")),
            (PurchaseLevel.Caution, L.T("Учесть в цене или проверить"),
                L.T("Брать можно, но это стоит денег или времени: замена батареи, лицензия Windows, чистка.")),
            (PurchaseLevel.Unknown, L.T("Не проверено"),
                L.T("Программа не смогла проверить это сама: нужны права администратора, проверка под нагрузкой или ручная проверка.")),
            (PurchaseLevel.Fine, L.T("В порядке"), L.T("Проверено, препятствий нет.")),
        })
        {
            var group = res.Points.Where(x => x.Level == level).ToList();
            // A level with no points gets no heading, so an empty section never appears.
            if (group.Count == 0) continue;
            root.Children.Add(Head(heading, help, 17, new Thickness(0, 18, 0, 8)));
            // The title resolver returns null for "manual" or for an id with no matching section,
            // and PointCard then falls back to a generic label. For example, a point with section
            // "disk" whose report has no section "disk" gets the button "Открыть раздел".
            foreach (var pt in group)
                root.Children.Add(PointCard(pt, open, id =>
                    id == "manual" ? null : r.Sections.FirstOrDefault(s => s.Id == id)?.Title));
        }

        // The fixed help text and Purchase.ClassSource are joined with a blank line into one help
        // tooltip.
        root.Children.Add(Head(L.T("Класс состояния для продажи"),
            L.T("Класс A, B или C — как на площадках восстановленной техники. Техническую часть программа " +
                "берёт из измерений, внешний вид оценивает мастер: программа не видит царапин. A — как " +
                "новый, B — лёгкие следы использования, C — заметные следы или оговорки по технике. " +
                "Класс попадает в паспорт для продажи.") + "\n\n" + Purchase.ClassSource, 17,
            new Thickness(0, 22, 0, 8)));
        root.Children.Add(ClassCard(res, refresh, act));
        return root;
    }

    // ---------- блоки ----------

    private static FrameworkElement Hero(PurchaseResult res)
    {
        var g = GradeOf(res.Level);
        // An Unknown verdict maps to None, which is drawn in the warning colour. The hero's stripe
        // and icon therefore always use Bad, Warn or Good.
        var g2 = g == Grade.None ? Grade.Warning : g;
        // The grade brush must be a SolidColorBrush or this cast throws. Its RGB is reused at
        // alpha 40 for the circle fill and at alpha 140 for the card border.
        var stripe = ((SolidColorBrush)Ui.GradeBrush(g2)).Color;
        // Fine and any unlisted level share the last glyph.
        var glyph = res.Level switch
        {
            PurchaseLevel.Stop => "\uE711",
            PurchaseLevel.Caution => "\uE7BA",
            PurchaseLevel.Unknown => "\uE9CE",
            _ => "\uE73E",
        };
        var box = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(32), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(40, stripe.R, stripe.G, stripe.B)),
            Child = Brand.Glyph(glyph, 28, new SolidColorBrush(stripe))
        };
        var text = new SP { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0) };
        text.Children.Add(new TB { Text = res.Verdict, FontSize = 21, FontWeight = FontWeights.Bold,
            FontFamily = Brand.Display, TextWrapping = TextWrapping.Wrap });
        // The counts come from the same points list as the groups below, so each number matches
        // the number of cards under its heading.
        var block = res.Points.Count(x => x.Level == PurchaseLevel.Stop);
        var priced = res.Points.Count(x => x.Level == PurchaseLevel.Caution);
        var unknown = res.Points.Count(x => x.Level == PurchaseLevel.Unknown);
        text.Children.Add(new TB
        {
            Text = L.F("Препятствий: {0} · учесть в цене: {1} · не проверено: {2}", block, priced, unknown) +
                   "\n" + L.T("Осмотр глазами обязателен: корпус, петли, разъёмы, следы жидкости."),
            FontSize = 13, Foreground = B("Muted"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
            LineHeight = 19
        });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(box);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return Card(grid, new Thickness(24, 20, 24, 20), new SolidColorBrush(Color.FromArgb(140, stripe.R, stripe.G, stripe.B)));
    }

    private static FrameworkElement PointCard(PurchasePoint pt, Action<string> open, Func<string, string?> sectionTitle)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The dot uses the same level-to-grade mapping as the hero, so an Unknown point gets the
        // None dot.
        var dot = Ui.Dot(GradeOf(pt.Level));
        dot.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        dot.Margin = new Thickness(0, 7, 14, 0);
        grid.Children.Add(dot);

        var text = new SP();
        text.Children.Add(new TB
        {
            Text = pt.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TB
        {
            Text = pt.Text, FontSize = 13.5, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0), LineHeight = 19
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // A button appears only when the point names a section. A point that has an Act but no
        // Section gets no button at all.
        if (pt.Section != null)
        {
            // Act wins as the value sent to open. With Act "elevate" and Section "battery", the
            // click opens "elevate". An Act other than "elevate" or "loadtest" still goes to open,
            // but its label falls through to the section-based cases.
            var target = pt.Act ?? pt.Section;
            var label = pt.Act switch
            {
                "elevate" => L.T("Перезапустить с правами администратора"),
                "loadtest" => L.T("Запустить проверку под нагрузкой"),
                _ when pt.Section == "manual" => L.T("Перейти к ручным проверкам"),
                _ => sectionTitle(pt.Section) is { } t ? L.F("Открыть «{0}»", t) : L.T("Открыть раздел"),
            };
            var go = new Button
            {
                Content = label, Style = (Style)Application.Current.FindResource("BtnGhost"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0)
            };
            // Each card's handler captures its own target, so the buttons stay independent after
            // the loop.
            go.Click += (_, _) => open(target);
            Grid.SetColumn(go, 2);
            grid.Children.Add(go);
        }
        // Passing null as the border makes Card fall back to the default Border resource.
        var card = Card(grid, new Thickness(18, 12, 14, 12), null);
        card.Margin = new Thickness(0, 0, 0, 8);
        return card;
    }

    private static FrameworkElement ClassCard(PurchaseResult res, Action refresh, Actions act)
    {
        // A missing class is shown as a dash in the badge.
        var cls = res.Class?.ToString() ?? "—";
        // A and B both count as good and C as a warning. Any other character maps to None.
        var clsGrade = res.Class switch { 'A' or 'B' => Grade.Good, 'C' => Grade.Warning, _ => Grade.None };
        // Without a class the badge takes the Muted brush; otherwise it takes the grade colour.
        // Either way the brush must be solid for this cast.
        var col = ((SolidColorBrush)(res.Class is null ? B("Muted") : Ui.GradeBrush(clsGrade))).Color;
        var badge = new Border
        {
            Width = 108, Height = 108, CornerRadius = new CornerRadius(22), VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(34, col.R, col.G, col.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, col.R, col.G, col.B)), BorderThickness = new Thickness(1.5),
            Child = new TB
            {
                Text = cls, FontSize = 60, FontWeight = FontWeights.Bold, FontFamily = Brand.Display,
                Foreground = new SolidColorBrush(col), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, -6, 0, 0)
            }
        };

        var text = new SP { Margin = new Thickness(24, 0, 0, 0) };
        var head = new SP { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TB { Text = L.T("Внешний вид"), FontSize = 15, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T(
            "Оцените корпус, крышку, клавиатуру и экран глазами. Как новый — следов нет. Лёгкие следы — " +
            "мелкие потёртости, видные вблизи. Заметные следы — царапины, сколы, потёртые клавиши. " +
            "Дефекты удобно записать в заказе с фото.")));
        text.Children.Add(head);
        var choice = new System.Windows.Controls.WrapPanel();
        foreach (var (v, label) in new[]
        {
            (Looks.Good, L.T("Как новый")), (Looks.LightWear, L.T("Лёгкие следы")), (Looks.VisibleWear, L.T("Заметные следы")),
        })
        {
            // IsChecked is set in the initializer before the Checked handler is attached, so the
            // initial selection does not trigger refresh. The buttons share a parent and no
            // GroupName, so WPF treats them as one group.
            var rb = new RadioButton
            {
                Content = label, IsChecked = Looks == v, FontSize = 14, Foreground = B("Fg"),
                Margin = new Thickness(0, 0, 18, 6), VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // The equality guard stops a refresh when the option already matches Looks. This keeps
            // a rebuilt screen from looping on its own initial check.
            rb.Checked += (_, _) => { if (Looks != v) { Looks = v; refresh(); } };
            choice.Children.Add(rb);
        }
        text.Children.Add(choice);
        foreach (var w in res.ClassWhy)
            text.Children.Add(new TB
            {
                Text = "• " + w, FontSize = 13.5, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        // All four buttons share one status line, so the last save overwrites the message of the
        // previous one.
        var status = new TextBlock { FontSize = 13, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        var actions = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // make builds the file and returns its path. For PDF, the path and the status line go to
        // ReportView.SavePdf, which handles the rest. Otherwise the file is opened and the path is
        // shown. An exception from make, SavePdf or Ui.Open ends up in the catch, which shows its
        // reason instead.
        void Save(Func<string> make, bool pdf)
        {
            try
            {
                var path = make();
                if (pdf) ReportView.SavePdf(path, status);
                else
                {
                    Ui.Open(path);
                    status.Text = L.T("Сохранено: ") + path;
                }
            }
            catch (Exception ex) { status.Text = L.T("Не сохранено: ") + Text.ErrorReason(ex); }
        }
        // Both passport buttons use the same generator. The PDF variant differs only in the step
        // that runs after the file is created.
        void SavePassport() => Save(act.Passport, false);
        void SavePdf() => Save(act.Passport, true);

        // Each tuple gives a caption, help text, style key and handler, and becomes a button
        // followed by a help icon. The two label handlers capture their LabelSize in a lambda
        // before calling Save.
        foreach (var (caption, help, style, onClick) in new[]
        {
            (L.T("Паспорт для продажи"),
             L.T("Страница для покупателя: класс, оговорки, батарея и диски со всеми метками, история " +
                 "деталей по проверкам в мастерской. Пока класс не присвоен, в паспорте так и написано — " +
                 "«не присвоен» и почему."), "Btn", (Action)SavePassport),
            (L.T("Паспорт в PDF"),
             L.T("Тот же паспорт файлом PDF — удобно отправить покупателю или приложить к объявлению."), "BtnGhost",
             (Action)SavePdf),
            (L.T("Наклейка 62 мм"),
             L.T("Наклейка на компьютер для принтера наклеек с лентой 62 мм: модель, процессор, память, диск, " +
                 "батарея, класс и QR-код с теми же строками (читается телефоном без интернета). Откроется в " +
                 "браузере — печать через Ctrl+P."), "BtnGhost",
             (Action)(() => Save(() => act.Label(LabelSize.Tape62), false))),
            (L.T("Наклейка A4"),
             L.T("Та же наклейка на обычном листе A4: распечатать и вырезать по пунктиру."), "BtnGhost",
             (Action)(() => Save(() => act.Label(LabelSize.A4), false))),
        })
        {
            // The style key comes from the tuple: "Btn" marks the main passport action and
            // "BtnGhost" the rest. FindResource throws if either key is missing.
            var btn = new Button
            {
                Content = caption, Style = (Style)Application.Current.FindResource(style), Margin = new Thickness(0, 6, 4, 0)
            };
            btn.Click += (_, _) => onClick();
            actions.Children.Add(btn);
            var hint = Ui.Help(help);
            hint.Margin = new Thickness(0, 14, 12, 0);
            actions.Children.Add(hint);
        }
        text.Children.Add(actions);
        text.Children.Add(status);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(badge);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // No border brush is passed here, so the class card uses the default border, unlike the
        // hero.
        return Card(grid, new Thickness(24, 20, 24, 20));
    }

    // ---------- строительные кирпичи ----------

    private static Border Card(UIElement child, Thickness pad, Brush? border = null) => new()
    {
        Background = B("Panel"),
        BorderBrush = border ?? B("Border"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = pad,
        Margin = new Thickness(0, 0, 0, 10),
        Child = child,
    };

    /// <summary>
    /// Draws a bold title followed by a help icon on one row. The icon's top offset follows the
    /// font size. At the default 22 it is 7, and at the 17 used for section headings it is 3.
    /// Without a margin argument the row gets 12 below it.
    /// </summary>
    private static FrameworkElement Head(string text, string help, double size = 22, Thickness? margin = null)
    {
        var row = new SP { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = margin ?? new Thickness(0, 0, 0, 12) };
        row.Children.Add(new TB { Text = text, FontSize = size, FontWeight = FontWeights.Bold, FontFamily = Brand.Display });
        var h = Ui.Help(help);
        h.Margin = new Thickness(10, size > 20 ? 7 : 3, 0, 0);
        row.Children.Add(h);
        return row;
    }
}
