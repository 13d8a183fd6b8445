/*
 * Builds the manual-checks tab: a panel that lists the checks for the current device in two fixed
 * groups, program-assisted tests first and then visual inspection. Each row shows a title with
 * help, a tool area chosen by check id, and two mutually exclusive mark buttons. The buttons take
 * their starting state from the snapshot's Manual dictionary and report every change through the
 * mark callback as true, false or null for cleared. The microphone and USB tools each own a
 * DispatcherTimer on the UI thread that stops when its panel unloads, and the USB tool scans
 * drives on a background task under a lock shared with its start handler.
 */
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// Вкладка «Ручные проверки». Программа даёт инструменты для проверки, а мастер
/// отмечает итог каждой проверки.
/// </summary>
internal static class ManualTestsView
{
    /// <summary>
    /// B uses the application dictionary indexer, so a missing key gives a null brush, while S uses
    /// FindResource, which throws when the key is absent.
    /// </summary>
    private static Brush B(string key) => (Brush)System.Windows.Application.Current.Resources[key];
    private static Style S(string key) => (Style)System.Windows.Application.Current.FindResource(key);

    // Переключатель «В порядке»/«Неисправно». Отмечаются оба исхода, чтобы отличить
    // «не проверено» от «проверено и исправно». Повторное нажатие снимает отметку.
    private sealed class ToggleButton
    {
        /// <summary>
        /// Resource key of the brush painted while the button is on; the off state always uses the
        /// Hover and Fg brushes.
        /// </summary>
        private readonly string _brush;
        public Button View { get; }
        public bool On { get; private set; }
        public event Action? Click;
        /// <summary>
        /// The check title is appended to the automation name, so a screen reader can tell apart
        /// the identical mark buttons in different rows.
        /// </summary>
        public ToggleButton(string text, bool on, string brush, string check)
        {
            _brush = brush;
            View = new Button { Content = text, Style = S("BtnGhost"), Margin = new Thickness(6, 0, 0, 0), MinWidth = 110 };
            AutomationProperties.SetName(View, text + ": " + check);
            // The click only forwards; the button never changes its own state, so the subscriber
            // decides the new state through Set.
            View.Click += (_, _) => Click?.Invoke();
            Set(on);
        }

        /// <summary>
        /// Set raises no event, so one button's handler can switch the other off without a feedback
        /// loop.
        /// </summary>
        public void Set(bool on)
        {
            On = on;
            View.Background = on ? B(_brush) : B("Hover");
            View.Foreground = on ? Brushes.White : B("Fg");
        }
    }

    /// <summary>
    /// The owner window is only used as the owner of the keyboard test dialog.
    /// </summary>
    public static FrameworkElement Build(Window owner, RawSnapshot snap, Action<string, bool?> mark)
    {
        var panel = new StackPanel { MaxWidth = 900, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        const string manualTitle = "Ручные проверки";
        const string manualHelp = "То, что программа не может узнать сама: работают ли клавиши, динамики, разъёмы, нет ли битых пикселей, вздутия батареи и следов жидкости. Мастер проверяет и отмечает итог — он попадает в отчёт и в советы.";
        var manualHead = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        manualHead.Children.Add(new TextBlock { Text = L.T(manualTitle), FontSize = 22, FontWeight = System.Windows.FontWeights.SemiBold });
        var manualInfo = Ui.Help(L.T(manualHelp));
        manualInfo.Margin = new Thickness(10, 7, 0, 0);
        manualHead.Children.Add(manualInfo);
        panel.Children.Add(manualHead);

        foreach (var kind in new[] { ManualKind.Test, ManualKind.Inspection })
        {
            panel.Children.Add(new TextBlock { Text = kind == ManualKind.Test ? L.T("Проверки с помощью программы") : L.T("Осмотр"), FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) });
            var group = new Border { Background = B("Panel"), BorderBrush = B("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6, 14, 6) };
            var rows = new StackPanel();
            // Device.Of picks the device whose checks ManualChecks returns, and only those of the
            // current kind are kept; a kind with no checks still gets its heading and an empty
            // box.
            foreach (var c in ManualChecks.For(Device.Of(snap).Item1).Where(x => x.Kind == kind))
                rows.Children.Add(Row(owner, snap, c, mark));
            group.Child = rows;
            panel.Children.Add(group);
        }
        return panel;
    }

    private static FrameworkElement Row(Window owner, RawSnapshot snap, ManualCheck c, Action<string, bool?> mark)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        // Three columns: a fixed 260 for the title, where the text width of 220 leaves room for
        // the help icon; star width for the tool; and auto width for the mark buttons.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(260) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = c.Title, FontSize = 14, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 220, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        left.Children.Add(Ui.Help(c.Help));
        grid.Children.Add(left);

        FrameworkElement tool = Tool(owner, c);
        Grid.SetColumn(tool, 1);
        grid.Children.Add(tool);

        // mr is null when Manual is null or has no entry for this id, and then both comparisons
        // below are false, so an unmarked check starts with both buttons off.
        var mr = snap.Manual?.GetValueOrDefault(c.Id);
        var marks = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var ok = new ToggleButton(L.T("В порядке"), mr?.Ok == true, "Good", c.Title);
        var bad = new ToggleButton(L.T("Неисправно"), mr?.Ok == false, "Bad", c.Title);
        // At most one button stays on. Pressing «В порядке» while «Неисправно» is on turns ok on,
        // bad off and sends true. Pressing «В порядке» again turns it off and sends null, which
        // clears the result.
        ok.Click += () => { var on = !ok.On; ok.Set(on); bad.Set(false); mark(c.Id, on ? true : null); };
        bad.Click += () => { var on = !bad.On; bad.Set(on); ok.Set(false); mark(c.Id, on ? false : null); };
        marks.Children.Add(ok.View);
        marks.Children.Add(bad.View);
        Grid.SetColumn(marks, 2);
        grid.Children.Add(marks);

        var rowOuter = new StackPanel();
        rowOuter.Children.Add(grid);
        // A thin separator under each row.
        rowOuter.Children.Add(new Border { Height = 1, Background = B("Border"), Opacity = 0.6 });
        return rowOuter;
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Content = text, Style = S("Btn"), Margin = new Thickness(0, 0, 6, 0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The tool is chosen by check id; an id with no case yields an empty panel, so the middle
    /// column stays in place.
    /// </summary>
    private static FrameworkElement Tool(Window owner, ManualCheck c)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        switch (c.Id)
        {
            case "screen":
                panel.Children.Add(Btn(L.T("Начать тест экрана"), () => new ScreenTestWindow().ShowDialog()));
                break;
            case "keyboard":
                var res = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = B("Muted") };
                panel.Children.Add(Btn(L.T("Начать тест клавиатуры"), () =>
                {
                    var w = new KeyboardTestWindow { Owner = owner };
                    w.ShowDialog();
                    // The count is read after the modal dialog closes, so pressing 85 of 87 keys
                    // shows «85 из 87».
                    res.Text = L.F("{0} из {1}", w.PressedCount, w.Total);
                }));
                panel.Children.Add(res);
                break;
            case "speakers":
                // PlayAsync is not awaited, so the click handler returns at once.
                panel.Children.Add(Btn(L.T("Левый"), () => AudioTest.PlayAsync(AudioTest.Channel.Left)));
                panel.Children.Add(Btn(L.T("Правый"), () => AudioTest.PlayAsync(AudioTest.Channel.Right)));
                panel.Children.Add(Btn(L.T("Оба"), () => AudioTest.PlayAsync(AudioTest.Channel.Both)));
                break;
            case "microphone":
                panel.Children.Add(MicTool());
                break;
            case "usb":
                panel.Children.Add(UsbTool());
                break;
            case "camera":
                panel.Children.Add(Btn(L.T("Открыть камеру"), () =>
                {
                    // The camera app is launched through its URI scheme via the shell, and any
                    // exception from Start ends in the message box.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true }); }
                    catch { System.Windows.MessageBox.Show(L.T("Приложение «Камера» не найдено в этой Windows. Проверьте камеру любой программой видеосвязи."), "GarmeLin"); }
                }));
                break;
        }
        return panel;
    }

    /// <summary>Микрофон вживую: полоска реагирует на любой звук. Таймер крутится
    /// только пока идёт прослушивание - при закрытии вкладки всё останавливается само.</summary>
    private static FrameworkElement MicTool()
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var bar = new ProgressBar { Width = 180, Height = 14, Maximum = 1, VerticalAlignment = System.Windows.VerticalAlignment.Center, Visibility = System.Windows.Visibility.Collapsed };
        var info = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = B("Muted"), Margin = new Thickness(8, 0, 0, 0) };
        // A null meter means the tool is not listening, and the button toggles on that.
        AudioTest.MicMeter? meter = null;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(60) };
        // Every 60 ms the meter is polled and its level is shown against a bar maximum of 1; with
        // no meter the bar drops to 0.
        timer.Tick += (_, _) => { meter?.Poll(); bar.Value = meter?.Level ?? 0; };
        // Declared before assignment so the click lambda can change its own button's caption.
        Button btn = null!;
        btn = Btn(L.T("Слушать"), () =>
        {
            if (meter is null)
            {
                meter = new AudioTest.MicMeter();
                // A meter that failed to open is released at once, and the bar stays hidden.
                if (!meter.Ok)
                {
                    meter.Dispose(); meter = null;
                    info.Text = L.T("микрофон не найден или доступ к нему запрещён в настройках Windows");
                    return;
                }
                bar.Visibility = System.Windows.Visibility.Visible;
                info.Text = "";
                btn.Content = L.T("Стоп");
                timer.Start();
            }
            else
            {
                timer.Stop();
                meter.Dispose(); meter = null;
                bar.Visibility = System.Windows.Visibility.Collapsed;
                btn.Content = L.T("Слушать");
            }
        });
        // Leaving the tab stops the timer and releases the microphone even if the user never
        // pressed «Стоп».
        panel.Unloaded += (_, _) => { timer.Stop(); meter?.Dispose(); meter = null; };
        panel.Children.Add(btn);
        panel.Children.Add(bar);
        panel.Children.Add(info);
        return panel;
    }

    /// <summary>Разъёмы USB: флешка по очереди во все разъёмы. Каждое новое
    /// устройство добавляется в список с признаком USB 2.0/3.x (см. UsbSpeed).
    /// Уже найденные не дублируются.</summary>
    private static FrameworkElement UsbTool()
    {
        var wrap = new StackPanel();
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var info = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = B("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360, Margin = new Thickness(8, 0, 0, 0) };
        var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The root of the system drive is skipped, so the Windows disk is never counted as a
        // plugged-in stick.
        string system = System.IO.Path.GetPathRoot(Environment.SystemDirectory)!;
        // usb caches the UsbSpeed result for each drive root, with null meaning no speed was
        // reported. seen holds the roots from the previous scan, and count numbers the connections
        // shown.
        var usb = new Dictionary<string, UsbPortInfo?>();
        var seen = new HashSet<string>();
        var count = 0;

        // Опрос идёт в фоне, чтобы медленная проверка дисков не замораживала окно.
        // Флаг polling запрещает перекрытие опросов.
        bool polling = false;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(900) };
        HashSet<string> Scan()
        {
            var roots = new HashSet<string>();
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    // Only removable and fixed drives pass; a fixed drive is kept only when
                    // UsbSpeed returns a result for it, which is how an external fixed disk is
                    // accepted.
                    if (drive.Name == system || drive.DriveType is not (System.IO.DriveType.Removable or System.IO.DriveType.Fixed)) continue;
                    if (!drive.IsReady) continue;
                    // Speed is queried once per root while the drive stays present.
                    if (!usb.ContainsKey(drive.Name)) usb[drive.Name] = UsbSpeed.ForDrive(drive.Name);
                    var speed = usb[drive.Name];
                    if (drive.DriveType == System.IO.DriveType.Removable || speed is not null) roots.Add(drive.Name);
                }
                catch { }
            }
            // Dropping vanished roots makes a re-plugged drive get a fresh speed query, so the
            // same letter in another port can report a different speed.
            foreach (var gone in usb.Keys.Except(roots).ToList()) usb.Remove(gone);
            return roots;
        }
        timer.Tick += async (_, _) =>
        {
            // The flag is read and set on the UI thread, so a slow scan makes later ticks return
            // early instead of stacking scans.
            if (polling) return;
            polling = true;
            HashSet<string> roots;
            // Scan runs on the thread pool under lock(usb), the same lock the start handler takes.
            try { roots = await System.Threading.Tasks.Task.Run(() => { lock (usb) return Scan(); }); }
            catch { polling = false; return; }
            polling = false;
            // If polling was stopped while the scan ran, its result is dropped and nothing is
            // added to the list.
            if (!timer.IsEnabled) return;
            // With seen {E:\} and roots {E:\, F:\}, only F:\ is new, so count goes from 1 to 2.
            // Removing E:\ and inserting it again counts it anew, because it was absent from the
            // scan in between.
            foreach (var root in roots.Except(seen))
            {
                count++;
                info.Text = L.F("подключений флешки: {0}", count);
                var speed = usb.GetValueOrDefault(root);
                var (label, grade) = speed is null ? (L.T("скорость не сообщается"), Grade.None) : UsbSpeed.Describe(speed);
                var line = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                line.Children.Add(Ui.Dot(grade));
                // TrimEnd turns a root such as "F:\" into "F:" for display; a warning grade also
                // colours the text.
                line.Children.Add(new TextBlock { Text = L.F("{0}. {1} — {2}", count, root.TrimEnd('\\'), label), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 560, Foreground = grade == Grade.Warning ? Ui.GradeBrush(Grade.Warning) : B("Fg") });
                list.Children.Add(line);
            }
            // seen is replaced rather than merged, which is what lets a removed and reinserted
            // drive count again.
            seen = roots;
        };

        Button btn = null!;
        btn = Btn(L.T("Следить за разъёмами"), () =>
        {
            // The button toggles between watching and stopped.
            if (timer.IsEnabled)
            {
                timer.Stop();
                btn.Content = L.T("Следить за разъёмами");
                return;
            }
            // A baseline scan taken at start means drives already plugged in are not counted as
            // connections. Clearing usb first forces a fresh speed query for each drive. The lock
            // waits for a scan still running from before Stop, which shares usb.
            try { lock (usb) { usb.Clear(); seen = Scan(); } }
            catch { seen = []; }
            // A new session restarts numbering and clears the previous list.
            count = 0;
            list.Children.Clear();
            info.Text = L.T("вставляйте флешку по очереди в каждый разъём");
            btn.Content = L.T("Стоп");
            timer.Start();
        });
        // Unloading stops polling; a scan already in flight finishes and its result is discarded
        // by the IsEnabled check.
        panel.Unloaded += (_, _) => timer.Stop();
        panel.Children.Add(btn);
        panel.Children.Add(info);
        wrap.Children.Add(panel);
        wrap.Children.Add(list);
        return wrap;
    }
}
