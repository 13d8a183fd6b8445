using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Экран «Заказы»: журнал ремонтов с поиском и напоминаниями, карточка заказа с дефектами и фото,
/// бланки приёма, выдачи и европейский, корзина, пароль на журнал, копии и таблица CSV.</summary>
internal static class OrdersView
{
    static Brush B(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// The expression body runs OrderStore.Default on every access. Build keeps one result in store
    /// for its own handlers.
    /// </summary>
    static OrderStore Store => OrderStore.Default(App.DataDir);

    /// <summary>The open card and the same order as last saved (null while a new order is unsaved).</summary>
    static Order? _edit, _saved;
    /// <summary>
    /// These statics outlive each rebuild. refresh rebuilds the whole view from them, so the search
    /// text, trash mode and open card survive it.
    /// </summary>
    static string _query = "";
    static bool _trash;
    /// <summary>
    /// Set by Select and consumed by the next Build, whether or not a matching order is found.
    /// </summary>
    static string? _select;
    /// <summary>
    /// Replaced on every Build with that build's handler.
    /// </summary>
    static Action<Order>? _onSaved;

    /// <summary>
    /// Unsaved edits. A new order counts only once something is entered: the device and serial
    /// taken from the check alone leave it blank.
    /// </summary>
    public static bool Dirty => _edit is not null && (_saved is null ? !_edit.IsBlank : !_edit.SameAs(_saved));

    /// <summary>Asks «сохранить?» when there are unsaved edits; false keeps the user on the screen.</summary>
    public static bool CanLeave()
    {
        if (!Dirty) return true;
        var answer = MessageBox.Show(L.F("Сохранить изменения в заказе № {0}?", _edit!.Number), "GarmeLin",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // && binds tighter than ||. Cancel keeps the user here, and Yes keeps them here only when
        // the save fails. No falls through and drops the edits.
        if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && !Save()) return false;
        // Both are cleared, so Dirty turns false and the card is no longer shown.
        _edit = _saved = null;
        return true;
    }

    /// <summary>The next build opens this order.</summary>
    public static void Select(string number)
    {
        _select = number;
        // The card is drawn only outside the trash, and the list shows only rows that match the
        // query, so both are reset. Build then replaces _edit with the picked order without
        // asking.
        _trash = false;
        _query = "";
    }

    /// <summary>Writes the open card; the saved copy goes on to <c>saved</c> (upload).</summary>
    static bool Save()
    {
        try
        {
            Store.Save(_edit!);
            // A clone, so Dirty measures later typing into _edit against this copy.
            _saved = _edit!.Clone();
            // The handler gets the saved copy, not the card being edited.
            _onSaved?.Invoke(_saved);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(L.T("Заказ не сохранён: ") + Text.ErrorReason(ex), "GarmeLin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    static bool Ask(string question)
        => MessageBox.Show(question, "GarmeLin", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

    /// <summary>
    /// The exception is shown and swallowed, so the caller carries on, for example to refresh.
    /// </summary>
    static void Try(Action act, string failed)
    {
        try { act(); }
        catch (Exception ex) { MessageBox.Show(failed + Text.ErrorReason(ex), "GarmeLin", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// <paramref name="masterFeatures"/> off (client version with its own orders): the journal
    /// stays in use, but no blanks are printed and no photos added.
    /// </summary>
    public static FrameworkElement Build(RawSnapshot? snap, Report? report, Action refresh, Action<Order> saved, bool masterFeatures)
    {
        _onSaved = saved;
        var store = Store;
        var root = new StackPanel { MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Ui.Heading(L.T("Заказы"), L.T(
            "Журнал ремонтов: приём компьютера с дефектами и фото, состояние заказа, цена и бланки для подписи клиента. "
            + "Заказы хранятся в папке «zakazy» рядом с программой, удалённые — в «zakazy\\korzina»; раз в день делается копия в «zakazy\\kopii».")));
        // While the journal is locked nothing else is built: no backup, no list and no card.
        if (store.Locked)
        {
            root.Children.Add(Unlock(store, refresh));
            return root;
        }
        try { OrderBackup.Auto(store, DateTime.Now); } catch { /* копия — при следующем открытии */ }
        var all = store.All();
        // A number missing from the journal, including one that is only in the trash, leaves the
        // open card as it was. _select is cleared either way, so it applies to one build only.
        if (_select is { } wanted && all.FirstOrDefault(o => o.Number == wanted) is { } picked)
        {
            _edit = picked;
            _saved = picked.Clone();
        }
        _select = null;

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        void Act(string text, string help, Action act, bool main = false)
        {
            var b = new Button { Content = text, Style = (Style)Application.Current.FindResource(main ? "Btn" : "BtnGhost"), Margin = new Thickness(0, 0, 6, 6) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
            var mark = Ui.Help(help);
            mark.Margin = new Thickness(0, 9, 14, 0);
            bar.Children.Add(mark);
        }
        if (!_trash)
            Act(L.T("Новый заказ"), L.T("Открывает пустую карточку с номером по порядку. Компьютер и серийный номер берутся из текущей проверки."), () =>
            {
                if (!CanLeave()) return;
                _edit = New(store, snap);
                _saved = null;
                refresh();
            }, true);
        // The count is read when the view is built and changes only on refresh.
        Act(_trash ? L.T("К заказам") : L.F("Корзина ({0})", store.Deleted().Count),
            L.T("Удалённые заказы лежат в корзине, пока их не вернут."), () =>
            {
                if (!CanLeave()) return;
                _trash = !_trash;
                refresh();
            });
        Act(L.T("Таблица CSV"), L.T("Все заказы одной таблицей для Excel или LibreOffice, старые сверху, с данными клиентов."), () =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "zakazy.csv", Filter = "CSV (*.csv)|*.csv" };
            if (dlg.ShowDialog() != true) return;
            // Exports the orders read at this build. The UTF-8 encoder writes a byte order mark,
            // which lets Excel detect the encoding of Cyrillic text.
            Try(() => SafeFile.WriteText(dlg.FileName, OrderCsv.Build(all, true), new System.Text.UTF8Encoding(true)), L.T("Таблица не сохранена: "));
        });
        Act(L.T("Копия заказов"), L.T("Сохраняет все заказы, корзину и фото одним архивом ZIP — например, на другой диск. Закрытые паролем заказы остаются закрытыми и в копии."), () =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"zakazy_{DateTime.Now:yyyy-MM-dd}.zip", Filter = "ZIP (*.zip)|*.zip" };
            if (dlg.ShowDialog() != true) return;
            Try(() => OrderBackup.Export(store, dlg.FileName), L.T("Копия не сохранена: "));
        });
        Act(L.T("Вернуть из копии"), L.T("Записывает заказы из архива ZIP поверх заказов с теми же номерами. Перед этим нынешние заказы сохраняются в «zakazy\\kopii»."), () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ZIP (*.zip)|*.zip" };
            // Short-circuit order: a file must be picked, then unsaved edits are settled, then the
            // overwrite is confirmed. Stopping at any step writes nothing.
            if (dlg.ShowDialog() != true || !CanLeave() || !Ask(L.T("Заказы из копии заменят заказы с теми же номерами. Продолжить?"))) return;
            Try(() =>
            {
                OrderBackup.Restore(store, dlg.FileName, DateTime.Now);
                // A copy may bring its own password; the journal asks for it again.
                store.Key = null;
                _edit = _saved = null;
            }, L.T("Копия не записана: "));
            // The view is rebuilt even when the restore failed.
            refresh();
        });
        Ui.KeepHelpWithControls(bar);
        root.Children.Add(bar);

        if (!_trash)
        {
            // Reminders appear only in the journal view, never in the trash.
            var reminders = OrderStore.Reminders(all, DateTime.UtcNow).ToList();
            if (reminders.Count > 0)
            {
                var list = new StackPanel();
                foreach (var r in reminders)
                {
                    // With no client name the device stands in. With neither, the text after "·"
                    // is empty.
                    var line = new TextBlock { Text = $"№ {r.Order.Number} · {r.Order.ClientName ?? r.Order.Device} — {r.Text}", FontSize = 14,
                        Foreground = r.Urgent ? B("Warn") : B("Fg"), Cursor = Cursors.Hand, Margin = new Thickness(0, 2, 0, 2) };
                    var o = r.Order;
                    line.MouseLeftButtonUp += (_, _) => Open(o, refresh);
                    list.Children.Add(line);
                }
                root.Children.Add(Ui.Card(list));
            }
            if (_edit is not null)
            {
                root.Children.Add(Card(_edit, masterFeatures, refresh));
                root.Children.Add(Ui.Card(Defects(_edit, store, masterFeatures, refresh)));
            }
        }

        var search = new TextBox { Text = _query, Width = 420, FontSize = 14, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 8),
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(search, L.T("Поиск"));
        var searchRow = new StackPanel { Orientation = Orientation.Horizontal };
        searchRow.Children.Add(search);
        searchRow.Children.Add(Ui.Help(L.T("Поиск по номеру, клиенту, почте, компьютеру, серийному номеру или жалобе. По телефону — по цифрам, от трёх подряд.")));
        root.Children.Add(searchRow);
        var rows = new StackPanel();
        void Fill()
        {
            rows.Children.Clear();
            // The journal filters the list read at build time. The trash is read from the store
            // again on each fill.
            var shown = (_trash ? store.Deleted() : all).Where(o => o.Matches(_query)).ToList();
            if (shown.Count == 0)
                rows.Children.Add(new TextBlock { Text = _trash ? L.T("Корзина пуста.") : L.T("Заказов нет."), Foreground = B("Muted"), FontSize = 14 });
            foreach (var o in shown) rows.Children.Add(ListRow(o, store, refresh));
        }
        // Typing rebuilds only the rows, not the whole view, so the search box stays the same
        // control.
        search.TextChanged += (_, _) => { _query = search.Text; Fill(); };
        Fill();
        root.Children.Add(Ui.Card(rows));
        root.Children.Add(Ui.Card(Password(store, refresh)));
        return root;
    }

    static void Open(Order o, Action refresh)
    {
        if (!CanLeave()) return;
        _edit = o;
        _saved = o.Clone();
        refresh();
    }

    /// <summary>A new order numbered «year-0001» on from the highest number of the year, trash included.</summary>
    static Order New(OrderStore store, RawSnapshot? snap)
    {
        // A number is the year, a dash and at least four digits. Orders in the trash count too, so
        // a restored order never shares a number. For example, if this year's highest is 0012 and
        // it sits in the trash, the new order gets 0013. A suffix that is not a number counts as
        // 0. Past 9999 the format gives five digits, for example 10000.
        var year = DateTime.Now.Year + "-";
        var last = store.All().Concat(store.Deleted()).Select(o => o.Number).Where(n => n.StartsWith(year))
            .Select(n => int.TryParse(n[year.Length..], out var i) ? i : 0).DefaultIfEmpty(0).Max();
        var cs = snap?.Get("root\\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault();
        // Missing parts are dropped. When both are missing the joined string is empty and becomes
        // null below.
        var device = cs is null ? null : string.Join(" ", new[] { Text.Clean(Text.Get(cs, "Manufacturer")), Text.Clean(Text.Get(cs, "Model")) }.Where(s => s is not null));
        var o = new Order
        {
            Number = year + (last + 1).ToString("0000"), CreatedUtc = DateTime.UtcNow,
            Device = string.IsNullOrEmpty(device) ? null : device, Serial = snap is null ? null : ReportStore.Serial(snap),
        };
        // The history starts with Accepted at the creation time.
        o.SetStatus(OrderStatus.Accepted, o.CreatedUtc);
        return o;
    }

    static FrameworkElement ListRow(Order o, OrderStore store, Action refresh)
    {
        var g = new Grid();
        // A width of 0 means a star column, and the two star columns (client and device) share the
        // rest. The five cells fill columns 0 to 4. The last column, 110 wide, holds the return
        // button in the trash.
        foreach (var w in new[] { 110.0, 100, 0, 0, 170, 110 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        var cells = new[] { o.Number, Text.Date(o.CreatedUtc.ToLocalTime()), o.ClientName, o.Device, OrderStore.StatusName(o.Status) };
        for (int i = 0; i < cells.Length; i++)
        {
            var t = new TextBlock { Text = cells[i] ?? "", FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 10, 0),
                FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal, Foreground = i == 1 ? B("Muted") : B("Fg"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }
        // The open order is highlighted only in the journal, because the card is not shown in the
        // trash.
        var row = new Border { Child = g, Padding = new Thickness(8, 6, 8, 6), BorderBrush = B("Border"), BorderThickness = new Thickness(0, 0, 0, 1),
            Background = _edit?.Number == o.Number && !_trash ? B("Hover") : Brushes.Transparent };
        if (_trash)
        {
            // From the trash an order only goes back; it is not opened there.
            var back = new Button { Content = L.T("Вернуть"), Style = (Style)Application.Current.FindResource("BtnGhost") };
            // The list is rebuilt even when the move failed.
            back.Click += (_, _) => { Try(() => store.Move(o, false), L.T("Заказ не возвращён: ")); refresh(); };
            Grid.SetColumn(back, 5);
            g.Children.Add(back);
        }
        else
        {
            row.Cursor = Cursors.Hand;
            row.MouseLeftButtonUp += (_, _) => Open(o, refresh);
        }
        return row;
    }

    /// <summary>The password box shown instead of the journal while it is closed.</summary>
    static FrameworkElement Unlock(OrderStore store, Action refresh)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = L.T("Заказы закрыты паролем. Введите пароль, чтобы открыть их до конца работы программы."),
            FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var pb = Pass(L.T("Пароль"));
        var info = new TextBlock { Foreground = B("Bad"), FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };
        var open = new Button { Content = L.T("Открыть заказы"), Style = (Style)Application.Current.FindResource("Btn"), Margin = new Thickness(10, 0, 0, 0), IsDefault = true };
        open.Click += (_, _) =>
        {
            // A missing lock file and a wrong password both end as a null key and the same
            // message.
            var key = OrderLock.Load(store.Root)?.Unlock(pb.Password);
            if (key is null) { info.Text = L.T("Пароль не подошёл."); return; }
            store.Key = key;
            refresh();
        };
        Line(panel, info, pb, open);
        return Ui.Card(panel);
    }

    /// <summary>Turning the password on or off for the whole journal.</summary>
    static FrameworkElement Password(OrderStore store, Action refresh)
    {
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Пароль на заказы"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("С паролем заказы и фото хранятся зашифрованными: без пароля их не прочесть ни программе, ни с носителя. "
            + "Забытый пароль восстановить нельзя — заказы останутся закрытыми.")));
        panel.Children.Add(head);
        // Build returned earlier while the journal was locked, so a null Key here means the
        // journal has no password.
        if (store.Key is not null)
        {
            var off = new Button { Content = L.T("Снять пароль"), Style = (Style)Application.Current.FindResource("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left };
            off.Click += (_, _) =>
            {
                if (!Ask(L.T("Снять пароль? Заказы и фото будут снова храниться открыто."))) return;
                Try(() => OrderLock.Disable(store), L.T("Пароль не снят: "));
                refresh();
            };
            panel.Children.Add(off);
            return panel;
        }
        var pb = Pass(L.T("Пароль"));
        var again = Pass(L.T("Пароль ещё раз"));
        again.Margin = new Thickness(8, 0, 0, 0);
        var on = new Button { Content = L.T("Закрыть паролем"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(8, 0, 0, 0) };
        var info = new TextBlock { Foreground = B("Bad"), FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };
        on.Click += (_, _) =>
        {
            // An empty password is refused, and so are two entries that differ.
            if (pb.Password.Length == 0 || pb.Password != again.Password) { info.Text = L.T("Введите один и тот же пароль в оба поля."); return; }
            // Unsaved edits are settled before the journal is locked. Cancel leaves the password
            // off.
            if (!CanLeave()) return;
            Try(() => OrderLock.Enable(store, pb.Password), L.T("Пароль не поставлен: "));
            refresh();
        };
        Line(panel, info, pb, again, on);
        return panel;
    }

    /// <summary>Password boxes and their button in one line, the message under them.</summary>
    static void Line(Panel p, TextBlock info, params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var i in items) row.Children.Add(i);
        p.Children.Add(row);
        p.Children.Add(info);
    }

    static PasswordBox Pass(string name)
    {
        var pb = new PasswordBox { Width = 220, FontSize = 14, Padding = new Thickness(4, 3, 4, 3),
            Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg") };
        AutomationProperties.SetName(pb, name);
        return pb;
    }

    static TextBox Box(string? value, bool multi = false, double width = 460) => new()
    {
        Text = value ?? "", Width = width, FontSize = 14, Padding = new Thickness(4, 3, 4, 3),
        Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"), CaretBrush = B("Fg"),
        AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multi ? 54 : 0,
    };

    /// <summary>«Подпись — поле» in one column of labels.</summary>
    static void Row(Panel p, string label, FrameworkElement control)
    {
        AutomationProperties.SetName(control, label);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, Width = 200, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        row.Children.Add(control);
        p.Children.Add(row);
    }

    // Every field writes into the order as it is typed, so Dirty is right even when the window
    // closes without the field losing focus.
    static void Field(Panel p, string label, string? value, Action<string?> set, bool multi = false)
    {
        var tb = Box(value, multi);
        // Text that is only whitespace is stored as null, the same as an empty field.
        tb.TextChanged += (_, _) => set(string.IsNullOrWhiteSpace(tb.Text) ? null : tb.Text);
        Row(p, label, tb);
    }

    /// <summary>An amount as «12 995,55»; a wrong one is marked red and not taken, an empty one clears it.</summary>
    static void Money(Panel p, string label, decimal? value, Action<decimal?> set)
    {
        // Shown without a currency sign, because the currency goes into the label instead.
        var tb = Box(value is { } v ? OrderHtml.Money(v, "") : null, false, 140);
        tb.TextChanged += (_, _) =>
        {
            decimal m = 0;
            var empty = string.IsNullOrWhiteSpace(tb.Text);
            // A wrong amount only turns the border red. The order keeps its last valid value.
            var ok = empty || Text.TryMoney(tb.Text, out m);
            tb.BorderBrush = ok ? B("Border") : B("Bad");
            if (ok) set(empty ? null : m);
        };
        var cur = App.Settings.Currency;
        Row(p, string.IsNullOrWhiteSpace(cur) ? label : label + ", " + cur.Trim(), tb);
    }

    static void Check(Panel p, string text, bool value, Action<bool> set)
    {
        // The left margin of 200 lines check boxes up with the fields that follow the 200-wide
        // labels.
        var cb = new CheckBox { Content = text, IsChecked = value, FontSize = 14, Foreground = B("Fg"), Margin = new Thickness(200, 4, 0, 4) };
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        p.Children.Add(cb);
    }

    static void Choice<T>(Panel p, string label, T value, IEnumerable<(T Value, string Text)> items, Action<T> set) where T : struct, Enum
    {
        var list = items.ToList();
        var box = new ComboBox { Width = 300, FontSize = 14, ItemsSource = list.Select(i => i.Text).ToList(),
            SelectedIndex = list.FindIndex(i => i.Value.Equals(value)) };
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(list[box.SelectedIndex].Value); };
        Row(p, label, box);
    }

    static ReportHtml.Workshop Shop()
    {
        var s = App.Settings;
        return new(s.WorkshopName, s.WorkshopAddress, s.WorkshopContact, s.WorkshopLogo);
    }

    /// <summary>The three blanks of an order, in the order intake, handover, European form.</summary>
    static (string Intake, string Handover, string Eu) Blanks(Order o, Func<string, byte[]?>? photo)
    {
        // With no currency set, the blanks get an empty string.
        var cur = App.Settings.Currency ?? "";
        return (OrderHtml.Intake(o, Shop(), cur, DateTime.Now, photo),
            OrderHtml.Handover(o, Shop(), cur, App.Settings.ClaimMonths, DateTime.Now),
            OrderHtml.EuRepairForm(o, Shop(), cur, DateTime.Now));
    }

    /// <summary>Saves the order if it was changed or never saved, writes the blank outside the journal
    /// (the temp folder, so the lock and anonymising leave nothing readable) and opens it to print.</summary>
    static void Print(string name, Func<(string Intake, string Handover, string Eu), string> pick)
    {
        // Printing needs a saved order. A changed or never-saved card is saved first, and a failed
        // save stops printing.
        if ((Dirty || _saved is null) && !Save()) return;
        Try(() =>
        {
            // One fixed folder in the temp path. Printing the same blank again overwrites
            // "number_name.html".
            var dir = Path.Combine(Path.GetTempPath(), "GarmeLin_pechat");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{_edit!.Number}_{name}.html");
            SafeFile.WriteText(path, pick(Blanks(_edit, Store.Photo)));
            Ui.Open(path);
        }, L.T("Бланк не сохранён: "));
    }

    /// <summary>The order card: state, client, computer, prices and the actions on the order.</summary>
    static FrameworkElement Card(Order o, bool master, Action refresh)
    {
        var p = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(new TextBlock { Text = L.F("Заказ № {0}", o.Number), FontSize = 18, FontWeight = FontWeights.Bold });
        head.Children.Add(new TextBlock { Text = L.T("принят ") + Text.Date(o.CreatedUtc.ToLocalTime()), FontSize = 14, Foreground = B("Muted"),
            Margin = new Thickness(12, 4, 0, 0) });
        p.Children.Add(head);
        Choice(p, L.T("Состояние"), o.Status, Enum.GetValues<OrderStatus>().Select(s => (s, OrderStore.StatusName(s))),
            s => o.SetStatus(s, DateTime.UtcNow));
        Field(p, L.T("Клиент"), o.ClientName, v => o.ClientName = v);
        Field(p, L.T("Телефон"), o.ClientPhone, v => o.ClientPhone = v);
        Field(p, L.T("Электронная почта"), o.ClientEmail, v => o.ClientEmail = v);
        Field(p, L.T("Компьютер"), o.Device, v => o.Device = v);
        Field(p, L.T("Серийный номер"), o.Serial, v => o.Serial = v);
        Field(p, L.T("Неисправность со слов клиента"), o.Complaint, v => o.Complaint = v, true);
        Field(p, L.T("Сдано вместе с компьютером"), o.Accessories, v => o.Accessories = v);
        Field(p, L.T("Внешний вид при приёме"), o.Condition, v => o.Condition = v, true);
        Choice(p, L.T("Данные на диске"), o.Backup, new[]
        {
            (BackupAnswer.NotAsked, L.T("не спрашивали")),
            (BackupAnswer.ClientHasCopy, L.T("клиент сохранил копию")),
            (BackupAnswer.NotNeeded, L.T("копия не нужна")),
            (BackupAnswer.CopyRequested, L.T("клиент просит сделать копию")),
        }, v => o.Backup = v);
        Money(p, L.T("Без согласования до"), o.PriceLimit, v => o.PriceLimit = v);
        Field(p, L.T("Предлагаемый ремонт"), o.ProposedRepair, v => o.ProposedRepair = v, true);
        Money(p, L.T("Цена ремонта по бланку"), o.QuotePrice, v => o.QuotePrice = v);
        Check(p, L.T("Это верхняя граница цены"), o.QuoteIsMaximum, v => o.QuoteIsMaximum = v);
        var days = Box(o.RepairDays?.ToString(), false, 80);
        // Parsed on every keystroke. Unlike Money, a wrong entry gets no red border.
        days.TextChanged += (_, _) => o.RepairDays = Text.Int(days.Text.Trim());
        Row(p, L.T("Срок ремонта, дн."), days);
        Check(p, L.T("Замена на время ремонта"), o.ReplacementDevice, v => o.ReplacementDevice = v);
        Money(p, L.T("Цена замены"), o.ReplacementCost, v => o.ReplacementCost = v);
        Field(p, L.T("Дополнительные услуги"), o.ExtraServices, v => o.ExtraServices = v);
        Field(p, L.T("Дополнительно"), o.ExtraInfo, v => o.ExtraInfo = v, true);
        Field(p, L.T("Выполненные работы"), o.Work, v => o.Work = v, true);
        Money(p, L.T("Цена"), o.Price, v => o.Price = v);
        // Codes are split on commas, trimmed, and blank entries dropped, so "A1, ,B2 " becomes A1
        // and B2. An empty field gives an empty list.
        Field(p, L.T("Коды отчётов"), string.Join(", ", o.ReportCodes),
            v => o.ReportCodes = (v ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
        p.Children.Add(new TextBlock { Text = string.Join("  ·  ", o.History.Select(h => Text.Date(h.TimeUtc.ToLocalTime()) + " " + OrderStore.StatusName(h.Status))),
            FontSize = 12.5, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        var bar = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        void Act(string text, Action act, bool main = false)
        {
            var b = new Button { Content = text, Style = (Style)Application.Current.FindResource(main ? "Btn" : "BtnGhost"), Margin = new Thickness(0, 0, 6, 6) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
        }
        Act(L.T("Сохранить"), () => { if (Save()) refresh(); }, true);
        Act(L.T("Закрыть"), () => { if (CanLeave()) { _edit = _saved = null; refresh(); } });
        if (master)
        {
            Act(L.T("Бланк приёма"), () => Print("priem", b => b.Intake));
            Act(L.T("Бланк выдачи"), () => Print("vydacha", b => b.Handover));
            Act(L.T("Европейский бланк"), () => Print("evropeyskiy", b => b.Eu));
        }
        // Only a closed order that still holds client data gets this button, and the erasure is
        // saved at once.
        if (o.Closed && !o.Anonymized)
            Act(L.T("Обезличить"), () =>
            {
                if (!Ask(L.T("Стереть имя, телефон и почту клиента? Компьютер, жалоба и работы останутся."))) return;
                o.Anonymize();
                if (Save()) refresh();
            });
        Act(L.T("В корзину"), () =>
        {
            if (!Ask(L.F("Переложить заказ № {0} в корзину?", o.Number))) return;
            // The last saved state goes to the trash and later edits are dropped. A never-saved
            // order is only discarded.
            if (_saved is not null) Try(() => Store.Move(_saved, true), L.T("Заказ не удалён: "));
            _edit = _saved = null;
            refresh();
        });
        p.Children.Add(bar);
        return Ui.Card(p);
    }

    /// <summary>Defects marked at intake, each with its photos. The demo has no store and so no photos.</summary>
    static FrameworkElement Defects(Order o, OrderStore? store, bool addPhotos, Action refresh)
    {
        var p = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Дефекты при приёме"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("Что видно на корпусе и экране при приёме: что, где и пояснение, с фото. Всё это печатается в бланке приёма — клиент подписывает, что так и было.")));
        p.Children.Add(head);
        foreach (var d in o.Defects)
        {
            var box = new StackPanel();
            Field(box, L.T("Что"), d.Kind, v => d.Kind = v);
            Field(box, L.T("Где"), d.Where, v => d.Where = v);
            Field(box, L.T("Пояснение"), d.Note, v => d.Note = v, true);
            var pics = new WrapPanel { Margin = new Thickness(200, 4, 0, 0) };
            // Photos that fail to load are not shown but stay linked to the defect.
            foreach (var id in d.Photos.ToList())
            {
                if (Thumb(store?.Photo(id)) is not { } img) continue;
                img.ToolTip = L.T("Щёлкните, чтобы убрать фото из дефекта");
                // This only unlinks the photo from the defect. The order on disk changes only when
                // it is saved.
                img.MouseLeftButtonUp += (_, _) => { d.Photos.Remove(id); refresh(); };
                pics.Children.Add(img);
            }
            if (store is not null && addPhotos)
            {
                var add = new Button { Content = L.T("Добавить фото"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 6, 6) };
                add.Click += (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg", Multiselect = true };
                    if (dlg.ShowDialog() != true) return;
                    // If one file fails, the files added before it stay in the defect.
                    Try(() => { foreach (var f in dlg.FileNames) d.Photos.Add(store.AddPhoto(File.ReadAllBytes(f))); }, L.T("Фото не добавлено: "));
                    refresh();
                };
                pics.Children.Add(add);
            }
            var remove = new Button { Content = L.T("Убрать дефект"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 6, 6) };
            // Removed from the card only. The order file changes on Save.
            remove.Click += (_, _) => { o.Defects.Remove(d); refresh(); };
            pics.Children.Add(remove);
            box.Children.Add(pics);
            p.Children.Add(new Border { Child = box, BorderBrush = B("Border"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 4, 0, 8) });
        }
        var more = new Button { Content = L.T("Добавить дефект"), Style = (Style)Application.Current.FindResource("BtnGhost"),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        more.Click += (_, _) => { o.Defects.Add(new Defect()); refresh(); };
        p.Children.Add(more);
        return p;
    }

    static Image? Thumb(byte[]? jpeg)
    {
        if (jpeg is null) return null;
        // OnLoad reads the whole stream during EndInit, so the image does not need the stream
        // afterwards. DecodePixelHeight decodes straight to 80 pixels high instead of the full
        // photo. A JPEG that cannot be decoded gives null, and the caller skips it.
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(jpeg);
            bi.DecodePixelHeight = 80;
            bi.EndInit();
            return new Image { Source = bi, Height = 80, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand };
        }
        catch { return null; }
    }

    /// <summary>A sample order for the screenshots: its card, its defects and its three blanks. Nothing is saved.</summary>
    public static (FrameworkElement Card, FrameworkElement Defects, string Intake, string Handover, string Eu) Demo()
    {
        var now = DateTime.UtcNow;
        var o = new Order
        {
            Number = now.Year + "-0042", CreatedUtc = now.AddDays(-3), ClientName = "Иван Петров", ClientPhone = "+49 171 2345678",
            ClientEmail = "ivan@example.com", Device = "Lenovo ThinkPad T14 Gen 2", Serial = "PF2ABC12",
            Complaint = "Не заряжается, сильно греется", Accessories = "Зарядное устройство", Backup = BackupAnswer.ClientHasCopy,
            PriceLimit = 150m, ProposedRepair = "Замена разъёма питания, чистка охлаждения", QuotePrice = 140m, RepairDays = 5,
            Work = "Заменён разъём питания, охлаждение почищено, термопаста заменена", Price = 129.5m,
            Defects =
            {
                new Defect { Kind = "Скол крышки", Where = "левый задний угол" },
                new Defect { Kind = "Царапины", Where = "на подставке для рук", Note = "Мелкие, видны под углом" },
            },
        };
        // The two status steps give the sample a history line with two entries.
        o.SetStatus(OrderStatus.Accepted, o.CreatedUtc);
        o.SetStatus(OrderStatus.Ready, now);
        var (intake, handover, eu) = Blanks(o, null);
        // With a no-op refresh and a null store, the buttons repaint nothing and no photos are
        // read or added.
        return (Card(o, true, () => { }), Ui.Card(Defects(o, null, false, () => { })), intake, handover, eu);
    }
}
