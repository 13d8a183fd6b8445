/*
 * Builds the settings screen and the data-sending consent prompt as WPF element trees made in
 * code, with no XAML. Build chooses which consent toggles and status lines to show from
 * Online.TrialMode, the app mode and ClientViews.On. Every toggle, field and logo action writes to
 * the shared App.Settings object, saves it, and in most cases then calls the caller's refresh
 * callback. Workshop fields save when the text box loses focus, and a chosen logo is re-encoded as
 * a PNG data URL kept inside the settings. AskConsent hosts ConsentContent in a modal window and
 * records the answer in the nullable SendData setting.
 */
using System;
using GarmeLin.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GarmeLin.App;

internal static class SettingsView
{
    /// <summary>
    /// Looks the key up in the application-level resources on every call, so each element gets the
    /// brush that is current when the view is built.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// canInstall is only passed on to CheckUpdateAsync. refresh runs after each settings change or
    /// server action. masterInfo only reaches ReportView.MasterOnly when the workshop section is
    /// not allowed for this mode.
    /// </summary>
    public static FrameworkElement Build(Online online, Func<bool> canInstall, Action refresh, AppMode mode = AppMode.Master, Action? masterInfo = null)
    {
        var root = new StackPanel { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = L.T("Настройки"), FontSize = 22, FontWeight = FontWeights.SemiBold });
        var headerHelp = Ui.Help(L.T("Связь программы с сервером: отправка проверок для улучшения и обновления. Всё работает только когда есть интернет; без него программа работает как обычно."));
        headerHelp.Margin = new Thickness(10, 7, 0, 0);
        header.Children.Add(headerHelp);
        root.Children.Add(header);
        // Three cases. In trial mode a client with ClientViews.On gets a SendData toggle, and any
        // other trial build gets a read-only line with no send option; both trial cases also get
        // the machine-fingerprint toggle. Outside trial mode there is one SendData toggle that
        // starts a send as soon as it is switched on.
        if (Online.TrialMode)
        {
            // SendData is nullable: comparing with true shows a setting that was never answered
            // (null) as unchecked.
            if (mode == AppMode.Client && ClientViews.On)
                root.Children.Add(Toggle(L.T("Отправлять сведения о компьютере и связываться с мастером"),
                    L.T("Включено: когда есть интернет, программа отправляет на сервер сведения о компьютере без личных данных (для улучшения советов) и может связываться с вашим мастером — только с тем, к которому вы сами привяжетесь в разделе «Мой техник». Серийные номера, имя компьютера и пользователя, ключ Windows и личные файлы НЕ отправляются. Выключено: ничего не отправляется."),
                    App.Settings.SendData == true,
                    on => { App.Settings.SendData = on; App.Settings.Save(); refresh(); }));
            else
                root.Children.Add(mode == AppMode.Client
                    ? Line(L.T("Клиентская версия: программа ничего не отправляет."),
                        L.T("Клиентская версия связывается с сервером только чтобы забрать лицензию мастера, если её выдали на этот носитель. Проверки и ошибки она не отправляет."))
                    : Line(L.T("Пробная версия: отправка проверок недоступна, программа ничего не отправляет."),
                        L.T("Отправка проверок работает только по лицензии этого носителя. Пробная версия связывается с сервером лишь для счёта пробного срока и чтобы забрать лицензию, когда её выдадут.")));
            // Turning this off starts ForgetMachineAsync without awaiting it, so refresh runs
            // before the server call has finished.
            root.Children.Add(Toggle(L.T("Учитывать пробный срок и по отпечатку этого компьютера"),
                L.T("Включено: сервер запоминает не только носитель, но и этот компьютер — на другой флешке пробный срок здесь не начнётся заново. На сервер уходит только отпечаток (зашифрованная сводка номера Windows), сам номер не передаётся. Выключено: пробный срок считается только по носителю. Согласие можно дать и отозвать в любой момент."),
                App.Settings.TrialMachineConsent,
                on => { App.Settings.TrialMachineConsent = on; App.Settings.Save(); if (!on) _ = online.ForgetMachineAsync(); refresh(); }));
        }
        else
            root.Children.Add(Toggle(L.T("Отправлять проверки и ошибки для улучшения программы"),
                L.T("Включено: результаты проверок и сообщения об ошибках программы отправляются на сервер, когда есть интернет. По ним исправляются ошибки и улучшаются советы. Серийные номера, имя компьютера и пользователя, ключ Windows и личные файлы НЕ отправляются. Выключено: ничего не отправляется."),
                App.Settings.SendData == true,
                on => { App.Settings.SendData = on; App.Settings.Save(); if (on) _ = online.SendAsync(); refresh(); }));
        // The workshop section is gated by feature and mode; otherwise a master-only placeholder
        // takes its place.
        if (Features.Allowed(Feature.Workshop, mode))
            root.Children.Add(Workshop(refresh));
        else
            root.Children.Add(ReportView.MasterOnly(L.T("Реквизиты мастерской для отчётов и бланков — функция мастера."), masterInfo));

        var status = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The count is a snapshot of the outbox files taken at build time; it changes on screen
        // only when the view is built again.
        status.Children.Add(Line(L.T("Ждут отправки: ") + online.Box.Files().Count,
            L.T("Сколько проверок лежит в «исходящих» и ждёт интернета. После отправки они удаляются с этого компьютера.")));
        status.Children.Add(Line(L.T("Версия программы: ") + Online.Version,
            L.T("Номер установленной версии.")));
        // An empty UpdateStatus means no check has reported anything, so the line is left out.
        if (online.UpdateStatus.Length > 0)
            status.Children.Add(Line(online.UpdateStatus,
                L.T("Результат последней проверки обновлений.")));
        root.Children.Add(status);

        // Version check, plus an immediate send.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        var upd = new Button { Content = L.T("Проверить обновления сейчас"), Style = (Style)Application.Current.FindResource("Btn"), Margin = new Thickness(0, 0, 8, 0) };
        // The button is disabled before the await so that a second click cannot start a parallel
        // check while one is running.
        upd.Click += async (_, _) => { upd.IsEnabled = false; await online.CheckUpdateAsync(canInstall); refresh(); };
        actions.Children.Add(upd);
        // Enabled only if SendData is exactly true when the view is built; null or false leaves it
        // greyed out.
        var send = new Button { Content = L.T("Отправить сейчас"), Style = (Style)Application.Current.FindResource("BtnGhost"), IsEnabled = App.Settings.SendData == true };
        send.Click += async (_, _) => { send.IsEnabled = false; await online.SendAsync(); refresh(); };
        actions.Children.Add(send);
        actions.Children.Add(Ui.Help(L.T("«Проверить обновления сейчас» — спросить у сервера, есть ли новая версия программы (уходит только номер версии). «Отправить сейчас» — сразу отправить накопленные проверки и ошибки, не дожидаясь следующего раза; работает, только если отправка включена галочкой выше.")));
        root.Children.Add(actions);
        return root;
    }

    /// <summary>
    /// Every closure below captures the same settings object st, so edits and the Save calls act on
    /// one instance.
    /// </summary>
    private static FrameworkElement Workshop(Action refresh)
    {
        var st = App.Settings;
        var panel = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Мастерская (для отчётов и бланков)"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("Эти сведения печатаются в шапке отчёта для клиента и бланков заказов. Можно оставить пустыми — тогда документы без шапки мастерской.")));
        panel.Children.Add(head);
        // Save on leaving a field: one Settings save per change, no save button.
        panel.Children.Add(Field(L.T("Название"), L.T("Название мастерской, как на вывеске или в документах."),
            st.WorkshopName, v => st.WorkshopName = v));
        panel.Children.Add(Field(L.T("Адрес"), L.T("Улица, дом, индекс и город — одной строкой."),
            st.WorkshopAddress, v => st.WorkshopAddress = v));
        panel.Children.Add(Field(L.T("Контакты"), L.T("Телефон, электронная почта или сайт — то, по чему клиент свяжется с мастерской."),
            st.WorkshopContact, v => st.WorkshopContact = v));
        panel.Children.Add(Field(L.T("Валюта"), L.T("Знак или код валюты для цен в бланках заказов, например € или EUR. Можно оставить пустым — тогда цены без знака."),
            st.Currency, v => st.Currency = v));
        // The stored number is shown as text. The setter parses it with Text.TryClaimMonths and
        // keeps the old value if parsing fails. The same parser serves as the validator, so the
        // warning and what gets saved always agree.
        panel.Children.Add(Field(L.T("Срок претензий, мес."), L.T("Сколько месяцев после выдачи клиент может заявить о недостатке выполненной работы — печатается в бланке выдачи. В Германии по закону это 2 года (24 месяца). 0 — строка в бланк не печатается."),
            st.ClaimMonths.ToString(), v => st.ClaimMonths = Text.TryClaimMonths(v, out var c) ? c : st.ClaimMonths,
            v => Text.TryClaimMonths(v, out _)));
        var logo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // The caption depends on whether a logo is already stored: null means none.
        var pick = new Button { Content = st.WorkshopLogo == null ? L.T("Выбрать логотип") : L.T("Заменить логотип"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };
        pick.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Картинка") + " (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
            // ShowDialog returns bool?, so cancelling or closing the dialog (false or null) leaves
            // the settings untouched.
            if (dlg.ShowDialog() != true) return;
            var dataUrl = Logo(dlg.FileName);
            // A null result from Logo (unreadable file or too large) changes nothing and shows no
            // message.
            if (dataUrl != null) { st.WorkshopLogo = dataUrl; st.Save(); refresh(); }
        };
        logo.Children.Add(pick);
        if (st.WorkshopLogo != null)
        {
            var clear = new Button { Content = L.T("Убрать логотип"), Style = (Style)Application.Current.FindResource("BtnGhost") };
            clear.Click += (_, _) => { st.WorkshopLogo = null; st.Save(); refresh(); };
            logo.Children.Add(clear);
        }
        logo.Children.Add(Ui.Help(L.T("Картинка с логотипом мастерской для шапки отчёта. Хранится в файле настроек рядом с программой и переезжает вместе с флешкой.")));
        panel.Children.Add(logo);
        return panel;
    }

    // A labelled single-line field. `valid` is optional: fields without it save whatever is typed;
    // a validated field keeps showing the typed value (you can still see your mistake), shows an
    // inline warning while the value is wrong, and falls back to the last good value if you click
    // away instead of saving the mistake.
    private static FrameworkElement Field(string label, string help, string value, Action<string> set,
        Func<string, bool>? valid = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14, TextWrapping = TextWrapping.Wrap });
        // A null value is shown as an empty box. MaxLength caps typed input at 200 characters.
        var tb = new TextBox { Text = value ?? "", Width = 420, FontSize = 14, Padding = new Thickness(4, 3, 4, 3),
            MaxLength = 200, Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border"),
            CaretBrush = B("Fg") };
        AutomationProperties.SetName(tb, label);
        // The warning repeats the field's help text after a fixed prefix and stays collapsed until
        // the text fails validation.
        var error = new TextBlock { Text = L.T("Неверное значение — оно не сохранится. ") + help,
            Foreground = B("Bad"), FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 530,
            Margin = new Thickness(170, 0, 0, 4), Visibility = Visibility.Collapsed };
        tb.TextChanged += (_, _) =>
        {
            // Runs on every keystroke. Without a validator bad is always false, so the border and
            // the warning never change.
            var bad = valid != null && !valid(tb.Text);
            tb.BorderBrush = bad ? B("Bad") : B("Border");
            error.Visibility = bad ? Visibility.Visible : Visibility.Collapsed;
        };
        tb.LostFocus += (_, _) =>
        {
            if (valid != null && !valid(tb.Text)) return; // wrong value: the saved one stays
            set(string.IsNullOrWhiteSpace(tb.Text) ? null! : tb.Text.Trim());
            App.Settings.Save();
        };
        row.Children.Add(tb);
        row.Children.Add(Ui.Help(help));
        // Unvalidated fields return just the row; the warning block is only placed under validated
        // ones.
        if (valid == null) return row;
        var column = new StackPanel();
        column.Children.Add(row);
        column.Children.Add(error);
        return column;
    }

    // Fitted to 500px width and kept as a data URL, so the logo travels inside the settings file.
    private static string? Logo(string path)
    {
        // Any exception during decoding or encoding, such as a missing file or a non-image, makes
        // Logo return null.
        try
        {
            var fitted = new System.Windows.Media.Imaging.BitmapImage();
            fitted.BeginInit();
            // OnLoad reads the whole image at EndInit, so the file is not held open after this
            // method returns.
            fitted.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            fitted.UriSource = new Uri(path);
            // Only the width is set, so WPF scales the height to keep the image's aspect ratio.
            fitted.DecodePixelWidth = 500;
            fitted.EndInit();
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(fitted));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            // The limit applies to the PNG bytes. At 400000 bytes the Base64 text is
            // ceil(400000/3)×4 = 533336 characters plus the prefix, which is the most a logo can
            // add to the settings file.
            return ms.Length > 400000 ? null : "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>
    /// A labelled checkbox followed by a help element; changed receives the new checked state.
    /// </summary>
    private static FrameworkElement Toggle(string text, string help, bool value, Action<bool> changed)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        var cb = new CheckBox { Content = text, IsChecked = value, FontSize = 15, Foreground = B("Fg"),
            VerticalContentAlignment = VerticalAlignment.Center };
        // The handlers are attached after IsChecked is set in the initializer, so the initial
        // value does not fire changed; only user clicks do.
        cb.Checked += (_, _) => changed(true);
        cb.Unchecked += (_, _) => changed(false);
        panel.Children.Add(cb);
        panel.Children.Add(Ui.Help(help));
        return panel;
    }

    /// <summary>
    /// A read-only status row: muted, wrapping text capped at 720 px, followed by a help element.
    /// </summary>
    private static FrameworkElement Line(string text, string help)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        panel.Children.Add(new TextBlock { Text = text, FontSize = 14, Foreground = B("Muted"),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 720 });
        panel.Children.Add(Ui.Help(help));
        return panel;
    }

    // One question, once: real wording, what we collect, what we do not, a way out.
    public static void AskConsent(Window owner)
    {
        // A modal dialog centered on its owner, with no taskbar button, sized to its content and
        // not resizable.
        var win = new Window { Owner = owner, Title = "GarmeLin", SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = B("Panel"), Foreground = B("Fg"), FontFamily = new FontFamily("Segoe UI"),
            ShowInTaskbar = false };
        // Clicking a button stores the answer and closes the window, which lets ShowDialog return.
        win.Content = ConsentContent(send =>
        {
            App.Settings.SendData = send;
            win.Close();
        });
        win.ShowDialog();
        // Closed without an answer counts as "not now"; never ask again from here.
        if (App.Settings.SendData == null) App.Settings.SendData = false;
        // Settings are saved whether the user answered or closed the window.
        App.Settings.Save();
    }

    // The same wording without the window shell, for the Welcome screen to show in situ.
    public static FrameworkElement ConsentContent(Action<bool> answer)
    {
        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 560 };
        panel.Children.Add(new TextBlock { Text = L.T("Помогать улучшать программу?"), FontSize = 20,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        // The bullet texts shown in order, one wrapping TextBlock each.
        string[] items =
        {
            L.T("Когда есть интернет, программа может отправлять результаты проверок и сообщения об ошибках на сервер. По ним исправляются ошибки и улучшаются советы в следующих версиях."),
            L.T("Отправляется: сведения о железе, журналы сбоев Windows, результаты проверок."),
            L.T("Не отправляется: серийные номера, имя компьютера и пользователя, ключ Windows, личные файлы."),
            L.T("Хранится 24 месяца. Если проверяете компьютер клиента — сообщите клиенту об этом. Решение можно изменить в разделе «Настройки».")
        };
        foreach (var item in items)
            panel.Children.Add(new TextBlock { Text = item, TextWrapping = TextWrapping.Wrap, FontSize = 14,
                Margin = new Thickness(0, 0, 0, 8) });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var yes = new Button { Content = L.T("Отправлять"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };
        var no = new Button { Content = L.T("Не отправлять"), Style = (Style)Application.Current.FindResource("BtnGhost") };
        // answer runs on every click. Nothing here disables the buttons, so the caller decides
        // what happens after the first answer.
        yes.Click += (_, _) => answer(true);
        no.Click += (_, _) => answer(false);
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        panel.Children.Add(buttons);
        // The Border gives the content its own background, so it reads the same inside the dialog
        // and when embedded elsewhere.
        var root = new Border { Background = B("Panel") };
        root.Child = panel;
        // Foreground and font family are inherited attached properties, so the TextBlocks inside
        // take them from this Border even when the host window sets neither.
        TextElement.SetForeground(root, B("Fg"));
        TextElement.SetFontFamily(root, new FontFamily("Segoe UI"));
        return root;
    }
}
