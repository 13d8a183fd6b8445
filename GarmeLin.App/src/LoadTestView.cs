/*
 * Builds a WPF panel that lets the user choose a load duration and whether to also load the video
 * card, then replaces that same panel's contents with a live progress view while LoadTester.Run
 * executes on a thread-pool thread. The constructor builds the start screen once, and its button
 * calls RunAsync. RunAsync owns a CancellationTokenSource for the length of the run, calls the
 * busy callback with true before and false after, and passes the result to the done callback. The
 * Stop button and Cancel() both cancel that one token source, and Running is true only while it
 * exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// "Verification under load": lets the user pick the duration and whether to load the video card,
/// runs the integrated max-speed test and shows live frequencies, utilization and temperatures;
/// on finish the result goes back to the caller. <see cref="LoadTester"/> does the loading.
/// </summary>
sealed class LoadTestView
{
    /// <summary>
    /// Looks up a theme brush in the application resources by key; the cast throws if the resource
    /// is not a Brush.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// An expression-bodied property, so the array and its L.T texts are rebuilt on each access.
    /// Each tuple holds the seconds, the radio-button label and its help text; BuildStart
    /// preselects the 60-second entry.
    /// </summary>
    static (int sec, string title, string note)[] Durations =>
    [
        (30, L.T("30 секунд — быстро"), L.T("Хватает, чтобы увидеть сильный перегрев. Небольшую нехватку охлаждения может не показать: компьютер ещё не прогрелся до конца.")),
        (60, L.T("1 минута — обычно"), L.T("Рекомендуется. За минуту процессор переходит с кратковременного разгона на длительный режим, и видно, держит ли он частоту.")),
        (180, L.T("3 минуты — тщательно"), L.T("Для жалоб «тормозит в играх через несколько минут» и после чистки охлаждения: видно поведение уже прогретого компьютера.")),
    ];

    readonly Func<IReadOnlyList<CoreInfo>> _cores;
    readonly Action<LoadTestResult> _done;
    readonly Action<bool> _busy;
    /// <summary>
    /// Non-null only between the start of RunAsync and its finally block.
    /// </summary>
    CancellationTokenSource? _cts;
    readonly bool _laptop;
    public FrameworkElement View { get; }
    public bool Running => _cts != null;

    /// <summary>
    /// cores is called only when a run starts, so the core list is read at that moment, not when
    /// the view is built. laptop only chooses which warning text is shown.
    /// </summary>
    public LoadTestView(Func<IReadOnlyList<CoreInfo>> cores, Action<LoadTestResult> done, Action<bool> busy, bool laptop = true)
    {
        _cores = cores; _done = done; _busy = busy; _laptop = laptop;
        View = BuildStart();
    }

    FrameworkElement BuildStart()
    {
        var root = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        head.Children.Add(new TextBlock { Text = L.T("Проверка под нагрузкой"), FontSize = 22, FontWeight = FontWeights.SemiBold });
        var help = Ui.Help(L.T("Программа полностью загружает процессор простыми вычислениями и раз в секунду записывает частоту ядер, датчик платы и температуру видеокарты. Так видно, справляется ли охлаждение. На диск ничего не пишется."));
        help.Margin = new Thickness(10, 7, 0, 0);
        head.Children.Add(help);
        root.Children.Add(head);
        // The thresholds in the text come from LoadTester's constants, so the message follows
        // whatever limits the tester enforces.
        root.Children.Add(Note((_laptop ? L.T("Перед проверкой: подключите зарядку, закройте программы клиента. Ноутбук будет шуметь и греться — это нормально. ")
                                        : L.T("Перед проверкой: закройте программы клиента. Компьютер будет шуметь и греться — это нормально. "))
                               + L.F("Проверка сама остановится, если датчик платы дойдёт до {0} °C или видеокарта до {1} °C.", Text.Num(LoadTester.StopZoneC, "0"), LoadTester.StopGpuC)
                               + " " + L.F("Если датчика платы нет (так бывает у настольных компьютеров), остановить при перегреве нечем — тогда проверка длится не дольше {0} мин.", LoadTester.NoSensorMaxSec / 60)));

        var durPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 14) };
        var durHead = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        durHead.Children.Add(new TextBlock { Text = L.T("Длительность"), FontSize = 15, FontWeight = FontWeights.SemiBold });
        durHead.Children.Add(Ui.Help(L.T("Сколько времени держать нагрузку. Дольше — точнее, но дольше ждать. По умолчанию — 1 минута.")));
        durPanel.Children.Add(durHead);
        RadioButton? selected = null;
        // A fresh group name per instance keeps these radio buttons from sharing a group with the
        // buttons of any other LoadTestView.
        var group = "dur" + Guid.NewGuid().ToString("N");
        foreach (var (sec, title, note) in Durations)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            var rb = new RadioButton { Content = title, Tag = sec, GroupName = group, FontSize = 14, Foreground = B("Fg"), IsChecked = sec == 60, VerticalContentAlignment = VerticalAlignment.Center };
            // IsChecked is set before the Checked handler is attached, so the handler never
            // records the default; this line does it instead.
            if (sec == 60) selected = rb;
            rb.Checked += (_, _) => selected = rb;
            row.Children.Add(rb);
            row.Children.Add(Ui.Help(note));
            durPanel.Children.Add(row);
        }
        root.Children.Add(durPanel);
        var gpuRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 14) };
        var gpu = new CheckBox
        {
            Content = L.T("Нагрузить и видеокарту"),
            IsChecked = true,
            FontSize = 14,
            Foreground = B("Fg"),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        gpuRow.Children.Add(gpu);
        gpuRow.Children.Add(Ui.Help(L.T("Вместе с процессором программа нагружает видеокарту вычислениями на ней (у ноутбука с двумя видеокартами — отдельную). В игровых ноутбуках у процессора и видеокарты общее охлаждение, поэтому так проверка честнее: видно, не перегревается ли видеокарта и не сбрасывает ли частоту. Нагружаются только видеокарты NVIDIA: у остальных программа не видит температуру и не смогла бы вовремя остановить нагрузку. Выключите, если нужно проверить только процессор.")));
        root.Children.Add(gpuRow);
        var start = new Button { Content = L.T("Начать проверку"), Style = (Style)Application.Current.FindResource("Btn"), HorizontalAlignment = HorizontalAlignment.Left };
        // Tag holds the seconds, with a fallback of 60 if nothing is recorded. An indeterminate
        // checkbox (null) counts as unchecked. root is passed so the run screen replaces the start
        // screen inside the same View element.
        start.Click += async (_, _) => await RunAsync(root, (int)(selected?.Tag ?? 60), gpu.IsChecked == true);
        root.Children.Add(start);
        return root;
    }

    static Border Note(string text) => new()
    {
        Background = B("WarnBg"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 10, 14, 10),
        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = B("Fg"), FontSize = 14 },
    };

    async Task RunAsync(StackPanel root, int seconds, bool withGpu)
    {
        _cts = new CancellationTokenSource();
        _busy(true);
        // Clearing removes the Start button, so a second run cannot start while one is in
        // progress. The start screen is not rebuilt afterwards.
        root.Children.Clear();

        root.Children.Add(new TextBlock { Text = L.T("Проверка под нагрузкой"), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        var bar = new ProgressBar { Height = 14, Maximum = 100, Foreground = B("Accent"), Background = B("Hover"), Margin = new Thickness(0, 0, 0, 10) };
        var pct = new TextBlock { FontSize = 28, FontWeight = FontWeights.SemiBold };
        var time = new TextBlock { FontSize = 14, Foreground = B("Muted") };
        var stage = new TextBlock { FontSize = 14, Foreground = B("Muted") };
        var now = new TextBlock { FontSize = 15, Margin = new Thickness(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap };
        var stop = new Button { Content = L.T("Стоп"), Style = (Style)Application.Current.FindResource("BtnGhost"), HorizontalAlignment = HorizontalAlignment.Left };
        // This only requests cancellation. The button is disabled so it cannot be pressed again,
        // and the run ends when LoadTester observes the token.
        stop.Click += (_, _) => { _cts?.Cancel(); stop.IsEnabled = false; stop.Content = L.T("Останавливаю…"); };
        foreach (var el in new UIElement[] { bar, pct, time, stage, now, stop })
            root.Children.Add(el);

        // Progress<T> is created here on the UI thread, so the callback runs on the UI thread and
        // can touch the controls directly.
        var progress = new Progress<LoadProgress>(p =>
        {
            bar.Value = p.Fraction * 100;
            pct.Text = Text.Num(p.Fraction * 100, "0") + " %";
            // Remaining time is a linear extrapolation: at 15 s elapsed and a fraction of 0.25, it
            // gives 15 / 0.25 × 0.75 = 45 s. Below 2 % no estimate is shown, because dividing by a
            // tiny fraction gives wild values.
            TimeSpan? left = p.Fraction > 0.02 ? TimeSpan.FromSeconds(p.Elapsed.TotalSeconds / p.Fraction * (1 - p.Fraction)) : null;
            time.Text = L.T("Прошло: ") + p.Elapsed.ToString(@"mm\:ss") + L.T("   |   Осталось: ") + (left != null ? "~" + left.Value.ToString(@"mm\:ss") : L.T("оценивается…"));
            stage.Text = L.T("Этап: ") + p.Stage;
            // Last can be null before the first sample arrives. A missing frequency, load or board
            // reading shows as a dash; the efficiency-core and video-card parts are left out
            // entirely.
            if (p.Last is { } s)
                now.Text = L.T("Сейчас: частота ") + (s.PMhz is { } mhz ? Text.Num(mhz / 1000.0, "0.00") + L.T(" ГГц") : "—")
                         + (s.EMhz is { } e ? L.T(" (экономичные ") + Text.Num(e / 1000.0, "0.00") + L.T(" ГГц)") : "")
                         + L.T(", загрузка ") + (s.Utility is { } u ? Text.Num(u, "0") + " %" : "—")
                         + L.T(", датчик платы ") + (s.ZoneC is { } c ? Text.Num(c, "0") + " °C" : "—")
                         + (s.GpuC is { } g ? L.T(", видеокарта ") + g + " °C" : "");
        });
        LoadTestResult result;
        try
        {
            // The core list and the token are taken on the UI thread, before the work moves to the
            // thread pool.
            var cores = _cores();
            var ct = _cts.Token;
            result = await Task.Run(() => LoadTester.Run(cores, seconds, progress, ct, false, withGpu, Online.AppDir));
        }
        finally
        {
            // The finally block runs even if LoadTester.Run throws. In that case the busy state is
            // still cleared, but _done is skipped and the exception propagates out of the Click
            // handler.
            _cts.Dispose();
            // Resetting to null makes Running false and turns Cancel into a no-op, so the disposed
            // source is never cancelled.
            _cts = null;
            _busy(false);
        }
        _done(result);
    }

    /// <summary>
    /// Unlike the Stop button, this cancels without updating the button's text or enabled state.
    /// </summary>
    public void Cancel() => _cts?.Cancel();
}
