/*
 * Runs the main window of a computer-diagnostics program. It reads the licence file next to the
 * executable, and Start then decides between full master, trial master, client, blocked and
 * no-licence modes. It picks the data folder, collects a RawSnapshot of this machine and turns it
 * into a Report through Analyze. BuildNav makes one navigation radio button per section and per
 * work screen, and checking a button calls Show, which builds the view for that id. Manual marks,
 * load tests, battery runs and surface scans write into _snapshot, re-run Analyze and repaint the
 * navigation grades. Server traffic goes through the shared Online instance, whose events are
 * marshalled back to the UI thread with Dispatcher.Invoke.
 */
using GarmeLin.Core;
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace GarmeLin.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raw machine data from the last successful collection, null before it. Manual marks, the
    /// load-test result, battery runs and surface scans are stored into this object, so every later
    /// Analyze sees them.
    /// </summary>
    RawSnapshot? _snapshot;
    /// <summary>
    /// Output of Analyze over _snapshot. It is replaced after every change to the snapshot and
    /// drives both the navigation grades and the section views.
    /// </summary>
    Report? _report;
    /// <summary>
    /// Maps a section id to its navigation radio button. It is always cleared together with
    /// Nav.Children. A "nolicense" key tells RebuildNav that the no-licence screen is showing.
    /// </summary>
    readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// The load-test screen that is open, if any. Its Running flag blocks restarts, navigation
    /// rebuilds and re-analysis while the processor is under load.
    /// </summary>
    LoadTestView? _loadView;
    /// <summary>
    /// Id of the section currently shown. Show compares against it to tell a repaint of the same
    /// screen from a switch to a new one.
    /// </summary>
    string? _current;
    /// <summary>
    /// Set once the licence decision is made. Until then LicenseeName is null and the licence
    /// caption stays empty.
    /// </summary>
    bool _decided;
    /// <summary>
    /// Set by ShowCore when the id changes. The content-changed handler consumes it, so only a
    /// switch to a different screen fades in.
    /// </summary>
    bool _fadeNext;
    /// <summary>
    /// Set when the server confirmed a licence but the restart was deferred because the user was
    /// active. LicenseCheck_Click then restarts directly.
    /// </summary>
    bool _trialLicensed;
    /// <summary>
    /// Gate state that made a licence that must connect fall asleep at start. While it is set the
    /// mode is forced to Client and the lapsed bar is shown.
    /// </summary>
    GateState? _lapsed;
    /// <summary>
    /// The three lookup databases start empty and are reloaded from the data folder on every check,
    /// before Analyze runs.
    /// </summary>
    CpuDatabase _cpuDb = CpuDatabase.Empty;
    WifiDatabase _wifiDb = WifiDatabase.Empty;
    /// <summary>
    /// Stays false while the constructor sets the saved theme radio, so Theme_Checked does not
    /// re-apply and re-save the choice it just loaded.
    /// </summary>
    bool _themeReady;
    readonly Online _online = new();
    /// <summary>
    /// Starts as Master. Start lowers it to TrialMaster or Client on the trial path, and
    /// StartTrial, TrialTick and ToClient change it later.
    /// </summary>
    AppMode _mode = AppMode.Master;
    LicenseState _licState;
    LicenseInfo? _lic;
    /// <summary>
    /// Non-null only for the screenshot file run. In that run uploads, part history and past
    /// repairs are skipped, and the window closes after saving images.
    /// </summary>
    readonly string? _shotsDir;
    /// <summary>
    /// These three values come from RememberParts and are merged into every report by Analyze.
    /// </summary>
    List<ForeignPart> _foreign = new();
    PartChanges? _since;
    List<TrendItem> _trends = new();
    /// <summary>
    /// Any mouse, key, wheel or touch input sets this flag. A server-triggered restart happens
    /// silently only while it is still false.
    /// </summary>
    bool _touched;
    TrialResult? _trial;
    /// <summary>
    /// Created once by TrialRecheck. It re-evaluates the trial every ten minutes on the UI thread.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _trialTimer;
    /// <summary>
    /// True for the whole of RunCheck. RebuildNav returns early while it is set, so a theme or
    /// language change cannot rebuild the navigation mid-collection.
    /// </summary>
    bool _checking;
    /// <summary>
    /// Stays false while BuildLangBar marks the current language, so the Checked event raised by
    /// that assignment does not call ApplyLanguage.
    /// </summary>
    bool _langReady;
    /// <summary>
    /// Set when a gate check after start blocks the licence. From then on RunCheck and
    /// OnLoadTestDone do nothing.
    /// </summary>
    bool _blocked;
    /// <summary>
    /// Last gate result passed to ShowBlocked, kept so RebuildNav can redraw the blocked screen
    /// after a theme or language change.
    /// </summary>
    GateResult? _blockedGate;
    /// <summary>
    /// Prebuilt content for the "gate" id. TrialView fills it in non-master modes and ShowBlocked
    /// fills it on the blocked screen.
    /// </summary>
    FrameworkElement? _gateView;
    ModelDatabase _models = ModelDatabase.Empty;
    /// <summary>
    /// Tag value on the navigation buttons of closed master features. ShowCore checks for it and
    /// shows TrialView instead of the feature.
    /// </summary>
    const string LockedTag = "locked";

    /// <summary>
    /// Feature rules take the current mode and also whether the data folder already holds orders
    /// from a trial.
    /// </summary>
    bool Allowed(Feature f) => Features.Allowed(f, _mode, Trial.HasOrders(App.DataDir));

    /// <summary>
    /// Null until the licence decision is made, outside full mode, or unless the licence file
    /// checked Valid.
    /// </summary>
    string? LicenseeName =>
        !_decided || _mode != AppMode.Master || _licState != LicenseState.Valid ? null : _lic?.Licensee;

    /// <summary>
    /// Only reads the licence file and wires up events; the licence decision and data collection
    /// happen later in Start, or in the Loaded handler for a screenshot run.
    /// </summary>
    public MainWindow(string? shotsDir = null)
    {
        InitializeComponent();
        LogoHost.Content = Brand.Logo(44);
        _shotsDir = shotsDir;
        // The licence file state is read synchronously here, before any window text is built,
        // because ApplyTexts and LicenseeName depend on it.
        _licState = Licensing.CheckFile(
            Path.Combine(AppContext.BaseDirectory, "GarmeLin.lic"), out _lic);
        // The event may fire off the UI thread. Invoke applies the new state there. The new
        // licence is read from Online.LicensePath, the same GarmeLin.lic next to the exe.
        _online.LicenseReplaced += () =>
            Dispatcher.Invoke(() => _licState = Licensing.CheckFile(Online.LicensePath, out _lic));
        // All four preview events only mark that the user has interacted, which later decides
        // between a silent restart and a restart button.
        PreviewMouseDown += (_, _) => _touched = true;
        PreviewKeyDown += (_, _) => _touched = true;
        PreviewMouseWheel += (_, _) => _touched = true;
        PreviewTouchDown += (_, _) => _touched = true;
        // Runs before the licence decision, so the licence caption stays empty and the model line
        // shows the collecting text only for a valid licence.
        ApplyTexts();
        if (shotsDir is not null || Environment.GetEnvironmentVariable("ANPD_ZA_EKRANOM") == "1")
        {
            // Файловый прогон: окно рендерится, но уходит с экрана. И со скриншотами, и без них.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // An x position of -4000 puts the window left of the desktop. Together with no
            // activation and no taskbar entry, a file run stays invisible.
            Left = -4000;
            Top = 0;
            ShowActivated = false;
            ShowInTaskbar = false;
        }
        // Help marks and the language bar are built while _langReady is still false, so marking
        // the saved language does not trigger a language switch.
        RebuildMarks();
        BuildLangBar();
        _langReady = true;
        (App.Settings.Theme switch
        {
            ThemeChoice.Light => ThemeLight,
            ThemeChoice.Dark => ThemeDark,
            _ => ThemeSystem,
        }).IsChecked = true;
        // Set only after the saved theme radio is checked; Theme_Checked ignores that first
        // Checked event.
        _themeReady = true;
        // The two Closing handlers run in the order they were added. This one may cancel the close
        // when the orders screen has unsaved edits.
        Closing += (_, e) =>
        {
            if (_current == "orders" && !OrdersView.CanLeave())
                e.Cancel = true;
        };
        // Runs second, so it sees whether the first handler cancelled; the load test is stopped
        // only when the window really closes.
        Closing += (_, e) =>
        {
            // Если закрытие не отменено, идущую проверку под нагрузкой останавливаем.
            if (!e.Cancel) _loadView?.Cancel();
        };
        // The Loaded path is attached only when a screenshot directory was given; a normal start
        // goes through StartAsync instead.
        if (shotsDir is not null)
            Loaded += async (_, _) =>
            {
                // The decision is marked as made at once, because this path has no trial or
                // data-folder logic.
                _decided = true;
                if (_licState != LicenseState.Valid)
                {
                    ShowNoLicense();
                    if (_shotsDir is not null) SaveShotsAndClose(_shotsDir);
                    return;
                }
                if (_shotsDir is null)
                {
                    // After a successful check-in the gate is read again, since the check-in can
                    // change the local licence state that Gate evaluates.
                    var g0 = _online.Gate(_lic!);
                    if (Blocks(g0.State) && await _online.CheckinAsync())
                        g0 = _online.Gate(_lic!);
                    if (Blocks(g0.State)) { ShowBlocked(g0); return; }
                    ShowLicenseBar(g0);
                }
                if (_shotsDir is null && App.Settings.SendData is null)
                    SettingsView.AskConsent(this);
                await RunCheck();
                if (_shotsDir is not null) SaveShotsAndClose(_shotsDir);
                else BackgroundOnline();
            };
        // The update event can arrive off the UI thread; Invoke runs ShowUpdateBar on the
        // dispatcher.
        _online.Changed += () => Dispatcher.Invoke(ShowUpdateBar);

        // Плавное появление каждого следующего экрана: анимируются только прозрачность
        // и сдвиг, без макета. В файловом прогоне экраны не анимируются.
        var contentProp = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            ContentControl.ContentProperty, typeof(ContentControl));
        // Fires on every content assignment, including repaints of the same section; the _fadeNext
        // check limits the animation to real screen switches.
        contentProp?.AddValueChanged(ContentHost, (_, _) =>
        {
            if (!_fadeNext || _shotsDir is not null) return;
            _fadeNext = false;
            // The scroll position is reset before the animation starts, so a new screen fades in
            // from its heading.
            ContentScroll.ScrollToTop();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Opacity goes from 0 to 1 in 220 ms while a fresh transform slides the content from 8
            // px below to its place in 260 ms with an ease-out curve.
            ContentHost.BeginAnimation(OpacityProperty, new DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(220)));
            var slide = new TranslateTransform();
            ContentHost.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                8, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        });
    }

    // Окно показывается только после проверки лицензии; если сбор сведений упал,
    // окно всё равно показывается — с сообщением об ошибке.
    internal async Task StartAsync(SplashWindow splash)
    {
        // Every exception from the start sequence lands here, including failures in collection on
        // the splash path.
        try { await Start(splash); }
        catch (Exception ex)
        {
            // If the window was not shown yet, it is shown now as the main window and the splash
            // closes, so the error text is visible.
            if (!IsVisible)
            {
                Show();
                Application.Current.MainWindow = this;
                // With OnMainWindowClose the application exits when this window closes, even
                // though the splash window was opened first.
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                splash.Finish();
            }
            ContentHost.Content = new TextBlock
            {
                Text = L.T("Не удалось собрать сведения: ") + ex.ErrorReason(),
                TextWrapping = TextWrapping.Wrap, FontSize = 16,
            };
            // Refresh is offered only when the licence decision was already reached before the
            // failure.
            RefreshBtn.IsEnabled = _decided;
        }
    }

    /// <summary>
    /// Order matters here: find the medium, decide trial or licence, pick the data folder, handle
    /// terms and consent, collect, then start background server work.
    /// </summary>
    async Task Start(SplashWindow splash)
    {
        // The same stopwatch is passed to the collection, so the splash timer keeps counting from
        // the licence check.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        splash.Stage(L.T("проверка лицензии"), 0.02, sw.Elapsed);
        // Online.Here, the medium the program runs from, is read on a worker thread. It may be
        // null, and several later branches test for that.
        var here = await Task.Run(() => Online.Here);
        // True when the licence file is valid but bound to a different medium than this one.
        var wrongHere = _licState == LicenseState.Valid &&
            LicenseGate.WrongMedium(_lic!, here);
        App.Settings.AdoptMedium(here?.Id,
            wrongHere || _licState != LicenseState.Valid);
        // The trial decision takes the licence state, the medium and server-side facts: revoked,
        // ended, moved, or not one of the licence's seats.
        var trial = Trial.Applies(_licState, _lic, here,
            _online.Local.Revoked || _online.Local.EndedOn is not null || _online.Local.Moved,
            _online.NotSeatNow);
        // Only licences that must connect get this gate check before collection. A sleeping gate
        // gets one check-in retry and, if still asleep, falls back to trial with _lapsed recorded.
        if (!trial && _licState == LicenseState.Valid && LicenseGate.MustConnect(_lic!))
        {
            var g = await Task.Run(() => _online.Gate(_lic!));
            if (LicenseGate.Sleeps(g.State) && await _online.CheckinAsync())
                g = _online.Gate(_lic!);
            if (LicenseGate.Sleeps(g.State)) { trial = true; _lapsed = g.State; }
        }
        // The data folder is the program folder when this run owns the data there; otherwise it is
        // the probnaya subfolder next to it.
        var dataMedium = _online.Local.DataMedium;
        var ownsData = Trial.OwnsData(dataMedium, here?.Id,
            trial, Trial.HasData(AppContext.BaseDirectory));
        App.DataDir = ownsData
            ? AppContext.BaseDirectory
            : Path.Combine(AppContext.BaseDirectory, "probnaya");
        // The read-only bar appears when the chosen data folder cannot be written; checks still
        // work, but nothing is saved.
        ReadOnlyBar.Visibility = ReportStore.CanWrite(App.DataDir)
            ? Visibility.Collapsed : Visibility.Visible;
        // The first owning run on a known medium records that medium as the data's medium and
        // saves it with the local online state.
        if (ownsData && dataMedium is null && here is not null)
        {
            _online.Local.DataMedium = here.Id;
            _online.Local.Save(Online.AppDir);
        }
        // From here on LicenseeName and the licence caption reflect the decision.
        _decided = true;

        // Trial path: server state is marked as trial, the trial is only peeked at rather than
        // started, and a lapsed licence always ends up in Client mode.
        if (trial)
        {
            Online.TrialMode = true;
            _trial = _online.TrialPeek();
            _mode = _lapsed is null ? Features.ModeOf(true, _trial) : AppMode.Client;
            ApplyTexts();
            if (!TermsAccepted(here!))
            {
                // The window must be shown and placed before TermsWindow opens with it as owner;
                // declining the terms closes the program.
                await WaitForWindowPlaced(splash);
                if (!TermsWindow.Ensure(this, _online.Local, here!.Id, trial: true))
                { Close(); return; }
            }
            if (_mode == AppMode.TrialMaster) ShowTrialBar();
            if (_lapsed is not null) ShowLapsedBar();
            // The data-sending consent is asked here only in client mode, when the client passport
            // feature is on and the question was never answered.
            if (ClientPassport.Enabled && _mode == AppMode.Client && App.Settings.SendData is null)
            { await WaitForWindowPlaced(splash); SettingsView.AskConsent(this); }
            // If a dialog already showed the window, progress goes into the window; otherwise it
            // stays on the splash and the window appears after collection.
            if (IsVisible) await RunCheck();
            else
            {
                await RunCheck(splash, sw);
                await WaitForWindowPlaced(splash);
            }
            // Trial server work is started without awaiting, so Start returns once the first check
            // is on screen.
            TrialOnline();
            return;
        }
        // An invalid licence that did not lead to a trial ends at the no-licence screen with
        // activation options.
        if (_licState != LicenseState.Valid)
        {
            // Нет лицензии: окно «Нет действующей лицензии» с вводом кода и файлов лицензии.
            ShowNoLicense();
            await WaitForWindowPlaced(splash);
            return;
        }
        var lic = _lic!;
        // Full-licence gate: a blocking state gets one check-in retry before the window is locked.
        var gate = await Task.Run(() => _online.Gate(lic));
        if (Blocks(gate.State) && await _online.CheckinAsync())
            gate = _online.Gate(lic);
        if (Blocks(gate.State))
        {
            ShowBlocked(gate);
            await WaitForWindowPlaced(splash);
            return;
        }

        // The splash shows the licensee only after the gate let the licence through.
        splash.ShowLicensee(lic.Licensee);
        ApplyTexts();
        if (here is not null && !TermsAccepted(here))
        {
            await WaitForWindowPlaced(splash);
            if (!TermsWindow.Ensure(this, _online.Local, here.Id, trial: false))
            { Close(); return; }
        }

        ShowLicenseBar(gate);
        // When consent was never answered, the window is shown first so the consent dialog has an
        // owner, and collection progress then appears in the window instead of on the splash.
        if (App.Settings.SendData is null)
        {
            await WaitForWindowPlaced(splash);
            SettingsView.AskConsent(this);
            await RunCheck();
        }
        else
        {
            await RunCheck(splash, sw);
            await WaitForWindowPlaced(splash);
        }
        // Runs without awaiting: check-in, licence bar, upload of queued items and update check.
        BackgroundOnline();
    }

    // Показывает окно (сначала за краем экрана), а после первой отрисовки ставит его
    // по центру рабочей области и закрывает заставку.
    Task WaitForWindowPlaced(SplashWindow splash)
    {
        // The returned task completes after the window's first render, or at once if it is already
        // visible.
        var placed = new TaskCompletionSource();
        if (IsVisible)
        {
            placed.TrySetResult();
            return placed.Task;
        }
        // With ANPD_ZA_EKRANOM set to "1" the window keeps the off-screen position given in the
        // constructor and is not moved or activated.
        var offscreen = Environment.GetEnvironmentVariable("ANPD_ZA_EKRANOM") == "1";
        if (!offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is parked far outside the desktop, so its first render is not seen at a
            // default position before centring.
            Left = -10000;
            Top = 0;
        }
        EventHandler? rendered = null;
        // The handler removes itself first, so centring and closing the splash happen once only.
        rendered = (_, _) =>
        {
            ContentRendered -= rendered;
            if (!offscreen)
            {
                var area = SystemParameters.WorkArea;
                // Centres on the work area; for example left 0, width 1920 and a 1200-wide window
                // give left 360. Math.Max keeps the top-left corner inside the area when the
                // window is larger.
                Left = Math.Max(area.Left, area.Left + (area.Width - ActualWidth) / 2);
                Top = Math.Max(area.Top, area.Top + (area.Height - ActualHeight) / 2);
                Activate();
            }
            splash.Finish();
            placed.TrySetResult();
        };
        ContentRendered += rendered;
        Show();
        Application.Current.MainWindow = this;
        Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return placed.Task;
    }

    /// <summary>
    /// Maps the server's reason code for a rejected seat list to a message. Known codes are
    /// "holder", "revoked", "older" and "future"; any other value gets the general text.
    /// </summary>
    static string SeatsRejectedText(string? why) => why switch
    {
        "holder" => L.T("Сервер не принял новый список мест: эту лицензию закрепил за собой " +
            "другой человек (его кабинет первым назначил места). Места меняет только " +
            "обладатель лицензии в своём кабинете. Если обладатель указан неверно — " +
            "сбросьте места в веб-кабинете («Перенести») и назначьте их заново."),
        "revoked" => L.T("Сервер не принял новый список мест: ключ кабинета на этом " +
            "компьютере отозван. Создайте новый ключ: «Кабинет» → «Связь» → " +
            "«Создать новый ключ кабинета», подключите его и назначьте флешку заново."),
        "older" => L.T("Сервер не принял новый список мест: уже есть более новый (например, " +
            "места назначали на другом месте или сбрасывали в веб-кабинете). " +
            "Назначьте флешку заново: «Кабинет» → «Мои рабочие места»."),
        "future" => L.T("Сервер не принял новый список мест: на этом компьютере неверно стоят " +
            "дата или время. Исправьте часы Windows и назначьте флешку заново."),
        _ => L.T("Сервер не принял новый список мест: его подписал кабинет, который не подключён " +
            "как кабинет компьютера, или этот компьютер не место лицензии. Подключите " +
            "кабинет на этом компьютере («Кабинет» → «Связь») и назначьте флешку заново."),
    };

    /// <summary>
    /// Terms count as accepted for this medium only when the stored version equals the current
    /// TermsWindow.Version, so a new version asks again.
    /// </summary>
    bool TermsAccepted(MediumId here) =>
        _online.Local.AcceptedTerms.TryGetValue(here.Id, out var v) && v == TermsWindow.Version;

    /// <summary>
    /// Requires _trial to be set; it shows the days left and the last day of the trial.
    /// </summary>
    void ShowTrialBar()
    {
        LicenseText.Text = L.T("Пробный месяц мастера");
        LicenseBarText.Text = L.F("Пробная версия: осталось дней — {0} (последний день — {1}). " +
            "Потом функции мастера закроются, проверка компьютера останется.",
            _trial!.DaysLeft, GarmeLin.Core.Text.Date(_trial.LastDay));
        LicenseCheckBtn.Content = L.T("Получить лицензию");
        LicenseBar.Visibility = Visibility.Visible;
    }

    void ShowLapsedBar()
    {
        // Expired means no contact for too long. Any other state means the licence is
        // active on another copy.
        LicenseBarText.Text = _lapsed == GateState.Expired
            ? L.T("Функции мастера уснули: программа больше 30 дней не связывалась с сервером. " +
                  "Проверка компьютера работает, ваши заказы открыты. Подключите интернет и " +
                  "нажмите «Проверить связь» — функции мастера вернутся сами.")
            : L.T("Лицензия мастера сейчас работает на другой копии программы: последний вход через " +
                  "Google был там. Проверка компьютера и ваши заказы доступны. Чтобы работать здесь, " +
                  "нажмите «Перенести сюда» и войдите через Google.");
        // The button caption matches the message, and LicenseCheck_Click acts differently for
        // Expired and for other lapsed states.
        LicenseCheckBtn.Content = _lapsed == GateState.Expired
            ? L.T("Проверить связь")
            : L.T("Перенести сюда");
        LicenseBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Order of attempts: check-in with a valid licence file, then a re-read of the licence file,
    /// then a trial sync, then a licence pickup, and finally an update check.
    /// </summary>
    async Task TrialOnline()
    {
        var onCheckin = _licState == LicenseState.Valid && await _online.CheckinAsync();
        // After a check-in the file at Online.LicensePath is checked again. It counts only if it
        // is valid, fits this medium, and the licence neither moved nor left this medium out of
        // its seats.
        if (onCheckin && Licensing.CheckFile(Online.LicensePath, out var lic) == LicenseState.Valid &&
            !LicenseGate.WrongMedium(lic, Online.Here) && !_online.MovedNow && !_online.NotSeatNow)
        { Dispatcher.Invoke(TrialLicensed);
          return; }
        // The trial sync and its ten-minute timer start only when a trial record exists.
        if (_trial is not null) await TrialRecheck();
        if (await _online.PickupAsync())
        { Dispatcher.Invoke(TrialLicensed); return; }
        // The update check gets a callback that allows a restart only while no load test runs.
        await _online.CheckUpdateAsync(() => _loadView?.Running != true);
    }

    // Сервер подтвердил лицензию: если пользователь ещё ничего не трогал, программа
    // перезапускается сама, иначе предлагает перезапуск кнопкой.
    void TrialLicensed()
    {
        // No input since start and no running load test lets the program restart at once.
        // Otherwise the bar offers the restart and _trialLicensed makes the bar button perform it.
        if (!_touched && _loadView?.Running != true) { Restart_Click(this, new RoutedEventArgs()); return; }
        LicenseBarText.Text = L.T("Сервер подтвердил лицензию мастера для этого носителя. " +
            "Функции мастера откроются, когда программа запустится заново: это займёт несколько " +
            "секунд, сведения о компьютере она соберёт снова.");
        LicenseCheckBtn.Content = L.T("Открыть функции мастера");
        LicenseBar.Visibility = Visibility.Visible;
        _trialLicensed = true;
    }

    /// <summary>
    /// Builds the master-features screen for client and trial modes. A non-null locked argument
    /// names the closed feature in the heading.
    /// </summary>
    FrameworkElement TrialView(string? locked = null)
    {
        var view = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var isClient = _mode == AppMode.Client;
        view.Children.Add(new TextBlock
        {
            Text = locked is not null ? L.F("«{0}» — функция мастера", locked)
                : isClient ? L.T("Функции мастера") : L.T("Пробный месяц мастера"),
            FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        });
        // Client text adds the end date of a past trial when one exists. The trial-master text
        // needs _trial set for its days count and last day.
        var text = (isClient
            ? L.T("Это клиентская версия: проверять компьютер можно без срока — все разделы " +
                "проверки, советы, проверка под нагрузкой, проверка поверхности диска, " +
                "ручные проверки и отчёт.") + "\n\n" +
                L.T("Для мастеров по ремонту закрыты: заказы и бланки, покупка б/у с паспортом и " +
                "наклейкой, отчёты приёмки и выдачи, фото состояния, таблица проверок, реквизиты " +
                "мастерской. Их открывает лицензия мастера — та же программа, переустанавливать " +
                "ничего не нужно.") +
                (_trial is null ? "" : "\n\n" + L.F("Пробный месяц мастера на этом носителе закончился {0}.",
                    GarmeLin.Core.Text.Date(_trial.LastDay)))
            : L.F("Открыты все функции мастера: осталось дней — {0}, последний день — {1}. " +
              "Потом программа станет клиентской: проверка компьютера останется, функции мастера " +
              "закроются, ваши заказы останутся доступны.",
              _trial!.DaysLeft, GarmeLin.Core.Text.Date(_trial.LastDay))) + "\n\n" +
              L.T("Лицензию выдаёт правообладатель или уполномоченный им лицензиар. Назовите тому, кто выдаёт, номер " +
              "носителя (ниже). Есть интернет — после выдачи программа заберёт лицензию сама при " +
              "следующем запуске или по кнопке «Проверить, выдана ли лицензия». Нет интернета — вам " +
              "передадут файлы лицензии.") + "\n\n" +
              L.T("Заказы, отчёты и кабинет, которые лежат в скопированной папке, принадлежат тому, кому выдана " +
              "та лицензия — здесь их не видно.");
        view.Children.Add(new Border
        {
            Background = (Brush)FindResource(isClient ? "Panel" : "WarnBg"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
            Child = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15,
                Foreground = (Brush)FindResource("Fg"),
            },
        });
        // The 30-day trial button appears only in client mode when no trial record exists for this
        // medium.
        if (isClient && _trial is null)
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                         Margin = new Thickness(0, 14, 0, 0) };
            var start = new Button { Style = (Style)FindResource("Btn"),
                                     Content = L.T("Я мастер — попробовать 30 дней") };
            start.Click += (_, _) => StartTrial();
            panel.Children.Add(start);
            panel.Children.Add(Ui.Help(L.T("Открывает все функции мастера на 30 дней на этом носителе — один " +
                "раз. Потом программа снова станет клиентской: проверка компьютера останется, заказы " +
                "пробного месяца — тоже.")));
            view.Children.Add(panel);
        }
        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
                                     Foreground = (Brush)FindResource("Muted") };
        var btn = new Button { Style = (Style)FindResource("Btn"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                               Margin = new Thickness(0, 14, 0, 0), Content = L.T("Проверить, выдана ли лицензия") };
        // Uses the same acceptance test as TrialOnline: check-in with a valid file that fits this
        // medium, otherwise a pickup; either success restarts the program.
        btn.Click += async (_, _) =>
        {
            btn.IsEnabled = false;
            status.Text = L.T("Связываюсь с сервером…");
            var onCheckin = _licState == LicenseState.Valid && await _online.CheckinAsync();
            if (onCheckin && Licensing.CheckFile(Online.LicensePath, out var lic) == LicenseState.Valid && !LicenseGate.WrongMedium(lic, Online.Here) && !_online.MovedNow && !_online.NotSeatNow)
            { Restart_Click(this, new RoutedEventArgs()); return; }
            if (await _online.PickupAsync())
            { Restart_Click(this, new RoutedEventArgs()); return; }
            status.Text = L.T("Для этого носителя лицензия пока не выдана или нет связи с сервером. " +
                "Назовите номер носителя тому, кто выдаёт лицензию, и попробуйте позже.");
            btn.IsEnabled = true;
        };
        view.Children.Add(btn);
        // Вход через Google: лицензия, выданная на почту, закрепляется за этим носителем без кода.
        var gPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                      Margin = new Thickness(0, 10, 0, 0) };
        var gBtn = new Button { Style = (Style)FindResource("BtnGhost"),
                                Content = L.T("Войти через Google") };
        // Google sign-in needs a known medium. The server start returns a page to open and a value
        // for polling, and null means no connection.
        gBtn.Click += async (_, _) =>
        {
            var here = Online.Here;
            if (here is null) return;
            gBtn.IsEnabled = false;
            status.Text = L.T("Связываюсь с сервером…");
            var start = await _online.Server.GoogleStartAsync(here.Id);
            if (start is null)
            { status.Text = L.T("Нет связи с сервером. Проверьте интернет и попробуйте ещё раз."); gBtn.IsEnabled = true; return; }
            // The browser is opened through the shell; a failure to launch is ignored and polling
            // still runs.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(start.Value.Item1)
            { UseShellExecute = true }); } catch { }
            status.Text = L.T("В браузере выберите свою учётную запись Google. Программа ждёт…");
            // Polls every 2 seconds for at most 10 minutes while the answer is "pending"; a null
            // poll answer counts as pending.
            var deadline = DateTime.UtcNow.AddMinutes(10);
            var res = "pending";
            while (res == "pending" && DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);
                res = await _online.Server.GooglePollAsync(start.Value.Item2) ?? "pending";
            }
            // Only "bound" followed by a successful pickup restarts. "none" and "limit" get their
            // own messages, and anything else asks to try again.
            if (res == "bound" && await _online.PickupAsync())
            { Restart_Click(this, new RoutedEventArgs()); return; }
            status.Text = res switch
            {
                "none" => L.T("На эту почту Google лицензия мастера не выдана. Попросите выдать лицензию на вашу почту Google."),
                "limit" => L.T("Лицензию уже переносили на другую копию 3 раза за 30 дней — сейчас она остаётся там, где работает. Перенос снова станет доступен позже."),
                _ => L.T("Вход не завершён. Нажмите кнопку ещё раз."),
            };
            gBtn.IsEnabled = true;
        };
        gPanel.Children.Add(gBtn);
        gPanel.Children.Add(Ui.Help(L.T("Если лицензию выдали на вашу почту Google: нажмите, войдите в браузере — и " +
            "лицензия сама закрепится за этим носителем, без кода и номера. Пароль Google вводится " +
            "только на странице Google.")));
        view.Children.Add(gPanel);
        view.Children.Add(status);
        view.Children.Add(ActivationPanel());
        return view;
    }

    /// <summary>
    /// Returns if already in client mode. Otherwise it hides the licence bar and rebuilds texts and
    /// navigation, so master screens become locked entries.
    /// </summary>
    void ToClient()
    {
        if (_mode == AppMode.Client) return;
        _mode = AppMode.Client;
        LicenseBar.Visibility = Visibility.Collapsed;
        ApplyTexts();
        RebuildNav();
    }

    /// <summary>
    /// TrialNow starts or fetches the trial for this medium. If the resulting mode is not
    /// TrialMaster, only the navigation is rebuilt.
    /// </summary>
    void StartTrial()
    {
        _trial = _online.TrialNow();
        _mode = Features.ModeOf(true, _trial);
        if (_mode != AppMode.TrialMaster) { RebuildNav(); return; }
        ApplyTexts();
        ShowTrialBar();
        RebuildNav(open: "summary");
        // Not awaited; the sync and the ten-minute timer run in the background.
        TrialRecheck();
    }

    async Task TrialRecheck()
    {
        // The trial state is synced with the server first, then re-evaluated on the UI thread.
        await _online.TrialSyncAsync();
        Dispatcher.Invoke(() =>
        {
            TrialTick();
            // The timer is created on the first call only; later calls just tick once.
            if (_trialTimer is not null) return;
            _trialTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            _trialTimer.Tick += (_, _) => TrialTick();
            _trialTimer.Start();
        });
    }

    void TrialTick()
    {
        // Only the trial-master mode is re-evaluated: an active trial refreshes the days on the
        // bar, an ended one drops to client.
        if (_mode != AppMode.TrialMaster) return;
        _trial = _online.TrialPeek();
        if (_trial is { Active: true }) ShowTrialBar();
        else ToClient();
    }

    void RebuildNav(string? open = null)
    {
        // Skipped while the processor is under load or a check is collecting, so neither is
        // disturbed by a theme or language change.
        if (_loadView?.Running == true || _checking) return;
        // Reopens the requested section, or the current one when none is given.
        var target = open ?? _current;
        // The no-licence and blocked screens keep their reduced navigation and are rebuilt through
        // their own methods, not from the report.
        if (_nav.ContainsKey("nolicense")) ShowNoLicense();
        else if (_blocked)
        {
            if (_blockedGate is not null) ShowBlocked(_blockedGate);
        }
        else if (_report is not null && _loadView?.Running != true)
        {
            Nav.Children.Clear();
            _nav.Clear();
            BuildNav(_report);
        }
        if (target is not null) Open(target);
    }

    // Окно «Нет действующей лицензии» — только разделы «Лицензия» и «О программе».
    void ShowNoLicense()
    {
        // Check and load-test buttons are disabled because no report will be built in this state.
        RefreshBtn.IsEnabled = false;
        LoadTestBtn.IsEnabled = false;
        ModelText.Text = L.T("Нет действующей лицензии");
        AdminBar.Visibility = Visibility.Collapsed;
        Nav.Children.Clear();
        _nav.Clear();
        AddNav("nolicense", L.T("Лицензия"), Grade.Bad, false);
        AddNav("about", L.T("О программе"), Grade.Good, false);
        Open("nolicense");
    }

    // Файловый прогон для снимков: экраны, печатные формы и диалоги, затем окно закрывается.
    void SaveShotsAndClose(string dir)
    {
        Directory.CreateDirectory(dir);
        // The serial from the snapshot is used when there is one; otherwise the fixed string below
        // seeds the sample sticker.
        var serialSeed = _snapshot is not null ? ReportStore.Serial(_snapshot) : null;
        serialSeed ??= "NHQFXEG0021470A3B97600";
        var serial = serialSeed;
        // For serials longer than three characters the third character is replaced by the letter
        // O, as in "AB1CD" becoming "ABOCD"; shorter ones stay as they are.
        var display = serial.Length > 3 ? serial[..2] + "O" + serial[3..] : serial;
        if (_snapshot is not null)
            ReportView.SeedSticker(_snapshot, new List<string>
            {
                "Model No: N20C3",
                "Acer Nitro AN517-55",
                display,
                "PIN NH.QFXEG.002",
            }, serial);
        // Keys are copied first, then each section is opened and the whole window saved as PNG.
        foreach (var key in _nav.Keys.ToList())
        {
            Open(key);
            SavePng((FrameworkElement)Content, Path.Combine(dir, key + ".png"));
            // Экран длиннее окна дополнительно снимается целиком.
            var shown = (FrameworkElement)ContentHost.Content;
            shown.UpdateLayout();
            // When the shown screen is taller than the viewport by more than one pixel, a second
            // full-height image is saved.
            if (shown.ActualHeight > ContentScroll.ViewportHeight + 1)
                SavePng(shown, Path.Combine(dir, key + "_polnostyu.png"));
        }
        // OrdersView.Demo returns a sample card, a defects control and three printable forms as
        // HTML.
        var (card, defects, htmlIntake, htmlHandover, htmlEu) = OrdersView.Demo();
        // Elements outside the window tree get their own background and foreground, then Measure
        // with unbounded height and Arrange at the desired size, so they have a real size before
        // SavePng.
        var cardDemo = new Border { Background = (Brush)FindResource("Bg"), Child = card,
            Padding = new Thickness(16), Width = 640 };
        TextElement.SetForeground(cardDemo, (Brush)FindResource("Fg"));
        cardDemo.Measure(new Size(640, double.PositiveInfinity));
        cardDemo.Arrange(new Rect(cardDemo.DesiredSize));
        SavePng(cardDemo, Path.Combine(dir, "zakaz_kartochka.png"));
        var demoCtl = new Border { Background = (Brush)FindResource("Bg"), Child = defects,
            Padding = new Thickness(16), Width = 760 };
        TextElement.SetForeground(demoCtl, (Brush)FindResource("Fg"));
        demoCtl.Measure(new Size(760, double.PositiveInfinity));
        demoCtl.Arrange(new Rect(demoCtl.DesiredSize));
        SavePng(demoCtl, Path.Combine(dir, "zakaz_defekty.png"));
        SafeFile.WriteText(Path.Combine(dir, "blank_priema.html"), htmlIntake);
        SafeFile.WriteText(Path.Combine(dir, "blank_vydachi.html"), htmlHandover);
        SafeFile.WriteText(Path.Combine(dir, "blank_evropeyskiy.html"), htmlEu);
        if (_report is not null && _snapshot is not null)
        {
            // The sample label is evaluated with good looks; the stickers in two sizes and the
            // passport are written only when a report and snapshot exist.
            var label = Purchase.Evaluate(_report, _snapshot, Looks.Good);
            SafeFile.WriteText(Path.Combine(dir, "naklejka_62mm.html"),
                LabelHtml.Build(_report, label, serial, null, DateTime.Now, LabelSize.Tape62));
            SafeFile.WriteText(Path.Combine(dir, "naklejka_a4.html"),
                LabelHtml.Build(_report, label, serial, null, DateTime.Now, LabelSize.A4));
            SafeFile.WriteText(Path.Combine(dir, "pasport.html"),
                PassportHtml.Build(_report, serial, new List<PartChanges>(), null, DateTime.Now, "DEMO01", label));
        }
        var claimBox = new Border { Background = (Brush)FindResource("Bg"), Padding = new Thickness(16), Width = 900 };
        // The repeat-repair card is rendered from one sample order issued four months ago.
        claimBox.Child = Ui.PastRepairCard(
            [new PastRepair(new Order { Number = "2026-0007", Status = OrderStatus.Issued,
                IssuedUtc = DateTime.UtcNow.AddMonths(-4), Complaint = "Не включается",
                Work = "Замена разъёма питания" },
                DateTime.Today.AddMonths(20), true)],
            _ => { });
        TextElement.SetForeground(claimBox, (Brush)FindResource("Fg"));
        claimBox.Measure(new Size(900, double.PositiveInfinity));
        claimBox.Arrange(new Rect(claimBox.DesiredSize));
        SavePng(claimBox, Path.Combine(dir, "uzhe_chinili.png"));
        // The battery dialog window is created only to borrow its content; after the content is
        // rendered the window is closed.
        var batteryForm = new BatteryRunWindow(this);
        var batteryDlg = (FrameworkElement)batteryForm.Content;
        batteryForm.Content = null;   // без смены родителя не окажет
        var batteryBox = new Border { Width = 620, Background = (Brush)FindResource("Bg"), Child = batteryDlg };
        TextElement.SetForeground(batteryBox, (Brush)FindResource("Fg"));
        batteryBox.Measure(new Size(620, double.PositiveInfinity));
        batteryBox.Arrange(new Rect(batteryBox.DesiredSize));
        SavePng(batteryBox, Path.Combine(dir, "zamer_batarei.png"));
        batteryForm.Close();
        var splashForm = new SplashWindow(_lic?.Licensee);
        // The splash shows a fixed progress of 9 of 30 steps after 7 seconds, and is rendered at
        // exactly its own window size.
        splashForm.Update(new CollectProgress(9, 30, L.T("память")), TimeSpan.FromSeconds(7));
        var splashDlg = (FrameworkElement)splashForm.Content;
        splashForm.Content = null;
        var splashBox = new Border { Width = splashForm.Width, Height = splashForm.Height,
            Background = (Brush)FindResource("Bg"), Child = splashDlg };
        TextElement.SetForeground(splashBox, (Brush)FindResource("Fg"));
        splashBox.Measure(new Size(splashForm.Width, splashForm.Height));
        splashBox.Arrange(new Rect(0, 0, splashForm.Width, splashForm.Height));
        SavePng(splashBox, Path.Combine(dir, "zastavka.png"));
        splashForm.Finish();
        // The consent content gets a 600-wide measure with unbounded height.
        var consent = SettingsView.ConsentContent(_ => { });
        consent.Measure(new Size(600, double.PositiveInfinity));
        consent.Arrange(new Rect(consent.DesiredSize));
        consent.UpdateLayout();
        SavePng(consent, Path.Combine(dir, "soglasie.png"));
        var kbdForm = new KeyboardTestWindow();
        var kbdDlg = (FrameworkElement)kbdForm.Content;
        kbdForm.Content = null;
        var kbdBox = new Border { Background = (Brush)FindResource("Bg"), Child = kbdDlg };
        TextElement.SetForeground(kbdBox, (Brush)FindResource("Fg"));
        kbdBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        kbdBox.Arrange(new Rect(kbdBox.DesiredSize));
        SavePng(kbdBox, Path.Combine(dir, "klaviatura.png"));
        kbdForm.Close();
        // The load-test start screen is captured only with a valid licence; LoadTest_Click itself
        // needs a snapshot.
        if (_licState == LicenseState.Valid)
        {
            LoadTest_Click(this, new RoutedEventArgs());
            SavePng((FrameworkElement)Content, Path.Combine(dir, "nagruzka_start.png"));
        }
        // Closing the window ends the file run.
        Close();
    }

    /// <summary>
    /// Renders an element to a PNG at screen resolution over the theme background.
    /// </summary>
    static void SavePng(FrameworkElement el, string path)
    {
        el.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(el);
        // Pixel size is the layout size times the DPI scale; for example an 800-unit-wide element
        // at scale 1.5 gives a 1200-pixel image.
        var bmp = new RenderTargetBitmap((int)(el.ActualWidth * dpi.DpiScaleX), (int)(el.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Фон снимка — из текущей темы.
            var bg = (System.Windows.Media.Brush)Application.Current.Resources["Bg"];
            // The theme background is painted first, so transparent parts of the element are not
            // transparent in the file.
            dc.DrawRectangle(bg, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            dc.DrawRectangle(new VisualBrush(el), null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
        }
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    async Task RunCheck(SplashWindow? splash = null,
        System.Diagnostics.Stopwatch? sw = null)
    {
        // Nothing is collected once the licence is blocked.
        if (_blocked) return;
        _checking = true;
        // The finally block clears _checking even when collection throws, so RebuildNav works
        // again afterwards.
        try { await RunCheckCore(splash, sw); }
        finally { _checking = false; }
    }

    async Task RunCheckCore(SplashWindow? splash = null,
        System.Diagnostics.Stopwatch? sw = null)
    {
        // All check-related buttons and the navigation are cleared while collecting; only success
        // or failure enables them again.
        RefreshBtn.IsEnabled = false;
        SaveSlepokBtn.IsEnabled = false;
        LoadTestBtn.IsEnabled = false;
        Nav.Children.Clear(); _nav.Clear();
        ModelText.Text = L.T("Сбор сведений…");
        sw ??= System.Diagnostics.Stopwatch.StartNew();
        // Живой отсчёт во время сбора: на заставке или на полоске в окне.
        Action<CollectProgress, TimeSpan> show;
        // Progress goes to the splash when one is given, otherwise to a progress panel placed in
        // the window.
        if (splash is not null) show = splash.Update;
        else
        {
            var (panel, prog) = Ui.ProgressView();
            ContentHost.Content = panel;
            show = prog.Update;
        }
        var last = new CollectProgress(0, 1, L.T("подготовка"));
        // Every 250 ms the last progress is redrawn with the current elapsed time, so the clock
        // keeps moving between collector reports.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        timer.Tick += (_, _) => show(last, sw.Elapsed);
        timer.Start();
        // Progress invokes its handler through the context it was created on, here the UI thread,
        // and records the latest step for the timer.
        var progress = new Progress<CollectProgress>(p => { last = p; show(p, sw.Elapsed); });
        try
        {
            // Manual marks are taken from the old snapshot before it is replaced.
            var manual = _snapshot?.Manual;
            // Файловый прогон для снимков может грузить сведения готовой выгрузки (ANPD_SLEPOK),
            // а не живого Windows. В обычном запуске собирается всё с этого компьютера.
            var snapshotFile = _shotsDir is null ? null : Environment.GetEnvironmentVariable("ANPD_SLEPOK");
            // The ANPD_SLEPOK variable is read only in a screenshot run; an empty value falls back
            // to live collection.
            _snapshot = snapshotFile is { Length: > 0 }
                ? RawSnapshot.FromJson(File.ReadAllText(snapshotFile))
                : await Task.Run(() => Collector.Collect(progress));
            _snapshot.Manual = manual;  // ручные пометки сохраняются при новом опросе
            // The databases are reloaded on every check; only the processor database reports a
            // load failure, and that warning appears after the analysis.
            _cpuDb = LoadCpuDb(out var warning);
            _wifiDb = LoadWifiDb();
            _models = LoadModels();
            // В файловом прогоне история деталей не трогается.
            (_foreign, _since, _trends) = _shotsDir is null
                ? RememberParts(_snapshot)
                : (new List<ForeignPart>(), null, new List<TrendItem>());
            _report = Analyze();
            if (warning is not null)
                MessageBox.Show(this, warning, L.T("Справочник"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            timer.Stop();
            ContentHost.Content = new TextBlock
            {
                Text = L.T("Не удалось собрать сведения: ") + ex.ErrorReason(),
                TextWrapping = TextWrapping.Wrap, FontSize = 16,
            };
            RefreshBtn.IsEnabled = true;
            return;
        }
        timer.Stop();
        // Срез для онлайна ставится в очередь сразу после проверки; файловый прогон туда не попадает.
        if (_shotsDir is null)
            _online.Enqueue("check", Outbox.ForUpload(_snapshot));
        if (_shotsDir is null && _mode == AppMode.Client)
            ClientViews.AutoUpload(_online.Server, _snapshot, _report);
        // The bar about missing administrator rights shows when the report says the run is not
        // elevated.
        AdminBar.Visibility = _report.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
        // The header line needs the report to contain a section with id "system".
        ModelText.Text = _report.Sections.First(s => s.Id == "system").Summary;
        BuildNav(_report);
        Open("summary");
        RefreshBtn.IsEnabled = true;
        SaveSlepokBtn.IsEnabled = true;
        LoadTestBtn.IsEnabled = true;
    }

    void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (!_themeReady) return;
        // Any sender other than the light or dark radio means the system theme.
        App.Settings.Theme = sender == ThemeLight ? ThemeChoice.Light
            : sender == ThemeDark ? ThemeChoice.Dark : ThemeChoice.System;
        App.ApplyTheme(App.Settings.Theme);
        App.Settings.Save();
        // Help marks and navigation are recreated after the theme change.
        RebuildMarks();
        RebuildNav();   // точки оценок перерисовываются цветами новой темы
    }

    /// <summary>
    /// Sets every fixed caption in the current language; it runs at start, after a mode change and
    /// after a language switch.
    /// </summary>
    void ApplyTexts()
    {
        ThemeSystem.Content = L.T("Как в Windows");
        ThemeLight.Content = L.T("Светлая");
        ThemeDark.Content = L.T("Тёмная");
        SaveSlepokBtn.Content = L.T("Сохранить сведения в файл");
        LoadTestBtn.Content = L.T("Проверка под нагрузкой");
        RefreshBtn.Content = L.T("Проверить заново");
        ElevateBtn.Content = L.T("Перезапустить с правами администратора");
        ReadOnlyRun1.Text = L.T("Сохранять некуда.") + " ";
        ReadOnlyRun2.Text = L.T("Папка программы закрыта для записи (флешка защищена переключателем или нет прав). Проверять компьютер " +
            "можно, но отчёты, заказы и настройки не сохранятся. Снимите защиту флешки и запустите программу снова.");
        AdminRun1.Text = L.T("Программа работает без прав администратора.") + " ";
        AdminText(_report);
        Title = "GarmeLin — " + L.T("диагностика компьютера");
        // Caption priority: sleeping master features, then client, then trial, then the licensee
        // name, then "without licence" once decided, and empty before the decision.
        LicenseText.Text = _lapsed is not null ? L.T("Функции мастера спят")
            : _mode == AppMode.Client ? L.T("Клиентская версия")
            : _mode == AppMode.TrialMaster ? L.T("Пробный месяц мастера")
            : LicenseeName is { } name ? L.T("Лицензия: ") + name
            : _decided ? L.T("Без лицензии") : "";
        // Before a report exists the model line shows the collecting text only for a valid
        // licence; with a report it shows the system section summary.
        if (_report is null && _licState == LicenseState.Valid)
            ModelText.Text = L.T("Сбор сведений…");
        else if (_report is not null)
            ModelText.Text = _report.Sections.First(x => x.Id == "system").Summary;
    }

    /// <summary>
    /// One radio button per language, upper-case code as label and full name as tooltip; the
    /// current language starts checked.
    /// </summary>
    void BuildLangBar()
    {
        LangBar.Children.Clear();
        foreach (var (code, name) in L.Languages)
        {
            var rb = new RadioButton
            {
                Content = code.ToUpperInvariant(), GroupName = "lang", ToolTip = name, FontSize = 13,
                Style = (Style)FindResource("NavButton"), IsChecked = code == L.Lang,
            };
            // Ignored while _langReady is false, which covers the moment of building the bar.
            rb.Checked += (_, _) => { if (_langReady) ApplyLanguage(code); };
            LangBar.Children.Add(rb);
        }
        LangBar.Children.Add(Ui.Help(L.T("Язык программы: DE — немецкий, EN — английский, FF — пулар, RU — русский. " +
            "Выбор запоминается. Юридически действующий текст лицензии — всегда немецкий.")));
    }

    void ApplyLanguage(string code)
    {
        // Loads the strings for the language from the data folder and saves the choice.
        L.Use(code, Path.Combine(AppContext.BaseDirectory, "data"));
        App.Settings.Language = code;
        App.Settings.Save();
        // The report is re-analyzed after a language switch unless a load test is running.
        if (_snapshot is not null && _loadView?.Running != true)
            _report = Analyze();
        ApplyTexts();
        // The bar is rebuilt under the same guard, so the new radio's Checked event does not
        // switch again.
        _langReady = false;
        BuildLangBar();
        _langReady = true;
        RebuildMarks();
        RebuildNav();
    }

    /// <summary>
    /// Help popups and the legend are built from localized text and theme brushes, so they are
    /// recreated after a language or theme change.
    /// </summary>
    void RebuildMarks()
    {
        ThemeHelp.Child = Ui.Help(L.T("Цвета программы. «Как в Windows» — светлая или тёмная, как настроено в Windows. " +
            "Светлая удобнее при ярком свете, тёмная — вечером. Выбор запоминается в файле рядом с программой и " +
            "переезжает вместе с флешкой."));
        SaveSlepokHelp.Child = Ui.Help(L.T("Что делает: сохраняет в один файл всё, что программа узнала об этом компьютере, — " +
            "те самые ответы Windows, из которых собраны все разделы. Серийных номеров, имени компьютера, имени " +
            "пользователя и ключа Windows в файле нет.") + "\n\n" +
            L.T("Зачем: если программа на каком-то компьютере показала неверное значение или дала странный совет, по этому " +
            "файлу разработчик программы видит то же, что видела программа, — и может найти и исправить ошибку без самого " +
            "компьютера. Файл с нового, ещё не знакомого программе компьютера помогает научить её этой модели.") + "\n\n" +
            L.T("Как: нажмите кнопку, выберите, куда сохранить (сразу предлагается папка программы), и передайте файл " +
            "разработчику любым удобным способом. Нажимать после каждой проверки не нужно — только когда что-то показано " +
            "неверно или разработчик просит файл.") + "\n\n" +
            L.T("Без кнопки: в версии мастера, если в «Настройках» разрешена отправка и есть интернет, такие же сведения " +
            "после каждой проверки уходят разработчику сами."));
        RefreshHelp.Child = Ui.Help(L.T("Программа ещё раз опрашивает Windows и строит все разделы заново — та же проверка, " +
            "что при запуске: без нагрузки на компьютер, ход виден на полоске. Нужна, когда что-то изменилось: подключили " +
            "или отключили зарядку, поставили или вынули деталь, флешку или монитор.") + "\n\n" +
            L.T("Ручные отметки (клавиатура, звук, внешний вид) сохраняются. Результат проверки под нагрузкой и замер " +
            "работы от батареи относятся к прошлой проверке — после «Проверить заново» их нужно повторить."));
        LoadTestHelp.Child = Ui.Help(L.T("Проверяет охлаждение: полностью загружает процессор на выбранное время и смотрит, " +
            "держит ли он частоту и не перегревается ли. Запускается только этой кнопкой, есть кнопка «Стоп» и защита " +
            "от перегрева."));
        Legend.Children.Clear();
        Legend.Children.Add(Ui.Legend());
    }

    /// <summary>
    /// Runs only in full master mode. It saves settings, checks in, and on success applies the new
    /// gate state on the UI thread before uploading and checking for updates.
    /// </summary>
    async Task BackgroundOnline()
    {
        if (_mode != AppMode.Master) return;
        App.Settings.Save();
        if (_lic is not null && await _online.CheckinAsync())
            Dispatcher.Invoke(() =>
            {
                var g = _online.Gate(_lic!);
                // A licence that must connect and now sleeps moved to another copy: a silent
                // restart when the user has not interacted, otherwise a bar that lets the current
                // work finish.
                if (LicenseGate.Sleeps(g.State) && LicenseGate.MustConnect(_lic!))
                {
                    if (!_touched && _loadView?.Running != true)
                    { Restart_Click(this, new RoutedEventArgs()); return; }
                    LicenseBarText.Text = L.T("Лицензию мастера перенесли на другую копию программы (вход через Google " +
                        "был там). Эту работу можно закончить, со следующего запуска здесь будет клиентская версия.");
                    LicenseBar.Visibility = Visibility.Visible;
                    return;
                }
                // A blocking state cancels any load test and replaces the whole window with the
                // blocked screen.
                if (Blocks(g.State))
                {
                    _blocked = true;
                    _loadView?.Cancel();
                    ShowBlocked(g);
                    return;
                }
                // Seat problems take precedence over the normal licence bar; a rejected seat list
                // is reported once and then cleared and saved.
                if (_online.Local.SeatsRejected is not null || _online.NotSeatNow)
                {
                    var parts = new List<string>();
                    if (_online.Local.SeatsRejected is { } why)
                    {
                        parts.Add(SeatsRejectedText(why));
                        _online.Local.SeatsRejected = null;
                        _online.Local.Save(Online.AppDir);
                    }
                    if (_online.NotSeatNow)
                        parts.Add(L.T("Этот носитель не входит в места лицензии. Со следующего запуска программа будет " +
                            "работать здесь как пробная (30 дней). Если это ваш компьютер — подключите на нём кабинет сейчас " +
                            "(«Кабинет» → «Связь»): компьютер станет местом. Если это ваша флешка — назначьте её на " +
                            "компьютере: «Кабинет» → «Мои рабочие места»."));
                    LicenseBarText.Text = string.Join(" ", parts);
                    LicenseBar.Visibility = Visibility.Visible;
                    return;
                }
                ShowLicenseBar(g);
            });
        // Both steps run after the check-in, even when it failed.
        await _online.SendAsync();
        await _online.CheckUpdateAsync(() => _loadView?.Running != true);
    }

    void ShowUpdateBar()
    {
        // The bar appears only after an update was actually installed.
        if (_online.InstalledVersion is null) return;
        UpdateText.Text = _online.UpdateStatus;
        RestartBtn.Content = L.T("Перезапустить");
        UpdateBar.Visibility = Visibility.Visible;
    }

    void Restart_Click(object sender, RoutedEventArgs e)
    {
        // Refused while a load test runs. Otherwise a new instance of the same executable starts
        // and this one shuts down; if the start fails, the program just keeps running.
        if (_loadView?.Running == true) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
            });
            Application.Current.Shutdown();
        }
        catch { }
    }

    /// <summary>
    /// Needs a snapshot. All navigation buttons are unchecked, since the load-test screen is not
    /// one of them.
    /// </summary>
    void LoadTest_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is null || _loadView?.Running == true) return;
        foreach (var rb in _nav.Values) rb.IsChecked = false;
        // The view gets the core count from the current snapshot, the completion callback and
        // SetBusy. The last flag is true for laptops.
        _loadView = new LoadTestView(() => _snapshot?.Cores, OnLoadTestDone, SetBusy,
            _snapshot is null || Device.Of(_snapshot).Item1 == DeviceKind.Laptop);
        ContentHost.Content = _loadView.View;
        ContentScroll.ScrollToTop();
    }

    /// <summary>
    /// While busy, navigation, theme, language and all action buttons are disabled, so nothing can
    /// change the snapshot during the test.
    /// </summary>
    void SetBusy(bool busy)
    {
        Nav.IsEnabled = !busy;
        ThemeSystem.IsEnabled = ThemeLight.IsEnabled = ThemeDark.IsEnabled = !busy;
        RefreshBtn.IsEnabled = !busy;
        LoadTestBtn.IsEnabled = !busy;
        SaveSlepokBtn.IsEnabled = !busy;
        LangBar.IsEnabled = !busy;
    }

    void OnLoadTestDone(LoadTestResult result)
    {
        // A blocked licence discards the result.
        if (_snapshot is null || _blocked) return;
        _snapshot.LoadTest = result;
        // The snapshot with the load-test result is queued and sent in the background, then the
        // report and navigation are rebuilt and the cooling section opened.
        _online.Enqueue("loadtest", Outbox.ForUpload(_snapshot));
        _online.SendAsync();
        _report = Analyze();
        Nav.Children.Clear();
        _nav.Clear();
        BuildNav(_report);
        Open("cooling");
    }

    /// <summary>
    /// A null result removes the mark for that test; true or false stores it with the current UTC
    /// time.
    /// </summary>
    void OnManualMark(string id, bool? ok)
    {
        if (_snapshot is null) return;
        _snapshot.Manual ??= new Dictionary<string, ManualResult>();
        if (ok is { } value)
            _snapshot.Manual[id] = new ManualResult { Ok = value, TimeUtc = DateTime.UtcNow };
        else
            _snapshot.Manual.Remove(id);
        // Grades are refreshed in place instead of rebuilding the navigation, so the open screen
        // and its selection stay as they are.
        _report = Analyze();
        RefreshNavGrades();
    }

    void RefreshNavGrades()
    {
        if (_report is null) return;
        var r = _report;
        foreach (var s in r.Sections)
            SetNav(s.Id, null, s.Grade);
        // Summary takes the highest Grade value of all sections; no sections gives Good.
        SetNav("summary", null, r.Sections.Select(s => s.Grade).DefaultIfEmpty(Grade.Good).Max());
        // Any Required advice gives Bad, else any Recommended gives Warning. The count leaves out NotNeeded advice.
        var adviceGrade = r.Advice.Any(a => a.Level == AdviceLevel.Required) ? Grade.Bad
            : r.Advice.Any(a => a.Level == AdviceLevel.Recommended) ? Grade.Warning : Grade.Good;
        var adviceCount = r.Advice.Count(a => a.Level != AdviceLevel.NotNeeded);
        SetNav("advice", adviceCount > 0 ? L.T("Советы (") + adviceCount + ")" : L.T("Советы"), adviceGrade);
        // Purchase gets a grade only when the feature is allowed: Stop is Bad, Caution is Warning,
        // Unknown is None, and anything else is Good.
        if (_snapshot is not null && Allowed(Feature.Purchase))
            SetNav("purchase", null, Purchase.Evaluate(r, _snapshot, PurchaseView.Looks).Level switch
            {
                PurchaseLevel.Stop => Grade.Bad,
                PurchaseLevel.Caution => Grade.Warning,
                PurchaseLevel.Unknown => Grade.None,
                _ => Grade.Good,
            });
    }

    void SetNav(string id, string? title, Grade g)
    {
        // Column 1 holds the title and column 2 the dot, as AddNav builds them. Good removes the dot
        // without adding one.
        if (!_nav.TryGetValue(id, out var rb) || rb.Content is not Grid grid) return;
        if (title is not null &&
            grid.Children.OfType<TextBlock>().FirstOrDefault(x => Grid.GetColumn(x) == 1) is { } label)
            label.Text = title;
        foreach (var old in grid.Children.OfType<FrameworkElement>().Where(x => Grid.GetColumn(x) == 2).ToList())
            grid.Children.Remove(old);
        if (g == Grade.Good) return;
        var dot = Ui.Dot(g);
        dot.Margin = new Thickness(8, 0, 2, 0);
        Grid.SetColumn(dot, 2);
        grid.Children.Add(dot);
    }

    /// <summary>
    /// Depends on the declared order of GateState: every value from Expired to WrongMedium
    /// blocks. Reordering or inserting enum members changes which states lock the window.
    /// </summary>
    static bool Blocks(GateState s) => s is >= GateState.Expired and <= GateState.WrongMedium;

    string? EndDay()
    {
        var ended = _online.Local.EndedOn;
        // The server-reported end day wins over the file's expiry. Only 10-character values, the
        // length of yyyy-MM-dd, are used; the form itself is not checked.
        if (ended is { Length: 10 }) return ended;
        // Falls back to the licence file's expiry under the same 10-character rule; null when
        // neither value qualifies.
        var expires = _lic?.Expires;
        return expires is { Length: 10 } ? expires : null;
    }

    void ShowLicenseBar(GateResult g)
    {
        // The expiry text needs exact yyyy-MM-dd form; a missing or unparsable value shows the
        // unlimited-licence text.
        if (_lic is not null)
            LicenseText.Text = L.T("Лицензия: ") + _lic.Licensee + " · " +
                (DateTime.TryParseExact(_lic.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var until)
                    ? L.T("до ") + GarmeLin.Core.Text.Date(until)
                    : L.T("бессрочная"));
        LicenseCheckBtn.Content = L.T("Проверить связь");
        // Only Warning shows the bar; every other state hides it.
        if (g.State == GateState.Warning)
        {
            // ValidUntil is parsed with the invariant culture; an unparsable or missing value
            // shows a dash instead of a date.
            LicenseBarText.Text = L.F("Нужна связь с сервером: без неё программа работает по {0} включительно. " +
                "Подключите интернет — лицензия продлится сама.",
                g.ValidUntil is { } valid && DateTime.TryParse(valid, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day)
                    ? GarmeLin.Core.Text.Date(day) : "—");
            LicenseBar.Visibility = Visibility.Visible;
            return;
        }
        LicenseBar.Visibility = Visibility.Collapsed;
    }

    async void LicenseCheck_Click(object sender, RoutedEventArgs e)
    {
        // Outside master mode the button either restarts after a confirmed licence, retries the
        // connection for an expired lapse, or opens the gate screen.
        if (_mode != AppMode.Master)
        {
            if (_trialLicensed) { Restart_Click(this, new RoutedEventArgs()); return; }
            if (_lapsed == GateState.Expired)
            {
                LicenseCheckBtn.IsEnabled = false;
                // Awake means the check-in succeeded and the gate no longer sleeps; only then does
                // the program restart.
                var awake = await _online.CheckinAsync() && !LicenseGate.Sleeps(_online.Gate(_lic!).State);
                LicenseCheckBtn.IsEnabled = true;
                if (awake) { Restart_Click(this, new RoutedEventArgs()); return; }
                MessageBox.Show(L.T("Сервер не ответил. Проверьте подключение к интернету и попробуйте ещё раз."),
                    "GarmeLin");
                return;
            }
            Open("gate");
            return;
        }
        LicenseCheckBtn.IsEnabled = false;
        // Master mode checks in, then re-reads the gate; a blocking state locks the window even
        // when the check-in failed.
        var ok = _lic is not null && await _online.CheckinAsync();
        LicenseCheckBtn.IsEnabled = true;
        if (_lic is not null)
        {
            var gate = _online.Gate(_lic);
            if (gate is not null && Blocks(gate.State))
            {
                _blocked = true;
                _loadView?.Cancel();
                ShowBlocked(gate);
                return;
            }
        }
        if (_lic is not null)
            ShowLicenseBar(_online.Gate(_lic));
        if (!ok)
            MessageBox.Show(L.T("Сервер не ответил. Проверьте подключение к интернету и попробуйте ещё раз."),
                "GarmeLin");
    }

    /// <summary>
    /// Replaces the navigation with a reduced set and shows a screen that depends on the gate
    /// state; it is also called again by RebuildNav.
    /// </summary>
    void ShowBlocked(GateResult g)
    {
        _blockedGate = g;
        RefreshBtn.IsEnabled = false;
        LoadTestBtn.IsEnabled = false;
        ModelText.Text = L.T("Работа приостановлена");
        AdminBar.Visibility = Visibility.Collapsed;
        Nav.Children.Clear();
        _nav.Clear();
        var panel = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        string title, text;
        switch (g.State)
        {
            case GateState.Revoked:
            {
                var reason = _online.Local.Reason;
                title = L.T("Лицензия отозвана");
                text = L.T("Правообладатель отозвал эту лицензию. Пользоваться программой нельзя. Если это ошибка — " +
                    "обратитесь к тому, кто выдал лицензию.") +
                    (reason is { Length: > 0 } ? "\n\n" + L.T("Причина: ") + reason : "");
                break;
            }
            case GateState.WrongMedium:
            {
                // A moved licence gets one text for licences that can issue and another for the
                // rest. Without a move, an unknown medium and a copied program get separate texts.
                var why = _online.Local.Moved
                    ? (_lic?.CanIssue ?? false
                        ? L.T("Этот носитель больше не место вашей личной лицензии: места изменили (флешку заменили как " +
                            "потерянную или украденную, или места сбросили в веб-кабинете). Работать по лицензии с него " +
                            "нельзя, кабинет на нём отключён. Если флешка нашлась — снова назначьте её на компьютере: " +
                            "«Кабинет» → «Мои рабочие места». Если это ваш компьютер и места сбросили — введите ниже " +
                            "новый код активации.")
                        : L.T("Эту лицензию перенесли на другой носитель (флешку или диск). На этом носителе работать " +
                            "по ней больше нельзя."))
                    : Online.Here is null
                        ? L.T("Не удалось определить носитель, с которого запущена программа. Запустите программу с " +
                            "флешки или диска компьютера, а не из сетевой папки.")
                        : L.T("Лицензия привязана к другому носителю: программу, видимо, скопировали с флешки, для " +
                            "которой она выдана.");
                var medium = Online.Here;
                title = L.T("Лицензия выдана для другого носителя");
                // The medium code is appended so the user can pass it on; weak binding is noted
                // when the medium has no factory serial.
                text = why + "\n\n" +
                    L.T("Чтобы работать с этого носителя, попросите у того, кто выдал лицензию, перенос или новую " +
                        "лицензию и назовите номер носителя:") +
                    (medium is not null
                        ? "\n" + medium.Code + (medium.Weak
                            ? " " + L.T("(слабая привязка: у носителя нет заводского номера)") : "")
                        : "");
                break;
            }
            case GateState.Ended:
                // An end caused by the clock going back shows the last seen time and the current
                // time instead of the expiry.
                if (_lic is not null && _online.EndedByClock(_lic))
                {
                    title = L.T("Часы этого компьютера расходятся с прошлыми запусками");
                    text = L.F("Программа уже видела на часах {0} — позже, чем сейчас ({1}). Так бывает, если флешку " +
                        "запускали на компьютере, у которого часы ушли вперёд. Подключите интернет и нажмите «Проверить " +
                        "связь»: сервер сообщит точное время, и лицензия снова заработает. Ваши заказы остаются " +
                        "доступны — раздел «Заказы» слева.",
                        GarmeLin.Core.Text.Date(_online.Local.LastSeenUtc!.Value.ToLocalTime()),
                        GarmeLin.Core.Text.Date(DateTime.Now));
                }
                else
                {
                    var end = EndDay();
                    title = L.T("Срок лицензии закончился");
                    // The expiry day is shown only when EndDay found one.
                    text = (end is not null
                            ? L.F("Последний день лицензии — {0}. ", GarmeLin.Core.Text.Date(
                                DateTime.ParseExact(end, "yyyy-MM-dd", CultureInfo.InvariantCulture)))
                            : "") +
                        L.T("Проверять компьютеры можно снова после продления. Продлить лицензию или выдать новый код " +
                            "может тот, кто её выдал. Ваши заказы остаются доступны — раздел «Заказы» слева.");
                }
                break;
            case GateState.NeedsUpdate:
                title = L.T("Нужно обновление");
                text = L.F("Эта версия программы устарела, работать ею нельзя. Нужна версия {0} или новее. " +
                    "Подключите интернет и нажмите «Обновить сейчас».", g.MinVersion ?? "");
                break;
            default:
                title = L.T("Нужна связь с сервером");
                text = L.T("Программа больше 30 дней не связывалась с сервером. Подключите компьютер к интернету и " +
                    "нажмите «Проверить связь» — лицензия продлится сама, это займёт несколько секунд.") + "\n\n" +
                    L.F("Интернета нет совсем? Попросите у того, кто выдал лицензию, файл продления, положите его рядом " +
                    "с программой под именем {0} и нажмите «Проверить связь».", "GarmeLin_prodlenie.json");
                break;
        }
        panel.Children.Add(new TextBlock
        {
            Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new Border
        {
            Background = (Brush)FindResource(g.State == GateState.Revoked ? "BadBg" : "WarnBg"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
            Child = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15,
                Foreground = (Brush)FindResource("Fg"),
            },
        });
        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap,
                                     Foreground = (Brush)FindResource("Muted") };
        // A revoked licence gets no button. NeedsUpdate gets an update button, and every other
        // state gets a connection check.
        if (g.State != GateState.Revoked)
        {
            var btn = new Button
            {
                Style = (Style)FindResource("Btn"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 0),
                Content = g.State == GateState.NeedsUpdate ? L.T("Обновить сейчас") : L.T("Проверить связь"),
            };
            btn.Click += async (_, _) =>
            {
                btn.IsEnabled = false;
                status.Text = L.T("Связываюсь с сервером…");
                // For NeedsUpdate the button installs an update and restarts only once a
                // version was installed.
                if (g.State == GateState.NeedsUpdate)
                {
                    // The update check is allowed unconditionally, and a restart follows only when
                    // a version was installed.
                    await _online.CheckUpdateAsync(() => true);
                    status.Text = _online.UpdateStatus;
                    if (_online.InstalledVersion is not null)
                        Restart_Click(this, new RoutedEventArgs());
                }
                else if (await _online.CheckinAsync() && !Blocks(_online.Gate(_lic!).State))
                    Restart_Click(this, new RoutedEventArgs());
                else
                    status.Text = L.T("Сервер не ответил. Проверьте подключение к интернету и попробуйте ещё раз.");
                btn.IsEnabled = true;
            };
            panel.Children.Add(btn);
        }
        panel.Children.Add(status);
        // Activation by code or files is offered for expired, ended and wrong-medium states.
        if (g.State is GateState.Expired or GateState.Ended or GateState.WrongMedium)
            panel.Children.Add(ActivationPanel());
        _gateView = panel;
        // Orders and About stay reachable; the cabinet appears only when the licence did not move
        // and the cabinet applies to this licence.
        AddNav("gate", L.T("Лицензия"), Grade.Bad, false);
        AddNav("orders", L.T("Заказы"), Grade.Good, false);
        if (!_online.Local.Moved && CabinetView.ForLicense(_lic))
            AddNav("cabinet", L.T("Кабинет"), Grade.Good, false);
        AddNav("about", L.T("О программе"), Grade.Good, false);
        Open("gate");
    }

    FrameworkElement NoLicenseView()
    {
        // Heading, explanation based on the licence state, and the activation panel.
        var panel = new StackPanel { MaxWidth = 760, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = L.T("Нет действующей лицензии"), FontSize = 22, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12),
        });
        panel.Children.Add(new Border
        {
            Background = (Brush)FindResource("BadBg"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 12, 16, 12),
            Child = new TextBlock
            {
                Text = AboutView.NoLicenseText(_licState), TextWrapping = TextWrapping.Wrap, FontSize = 15,
                Foreground = (Brush)FindResource("Fg"),
            },
        });
        panel.Children.Add(ActivationPanel());
        return panel;
    }

    FrameworkElement ActivationPanel()
    {
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                    Margin = new Thickness(0, 22, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Код активации"), FontSize = 16, FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("Код вида ANPD-XXXX-XXXX-XXXX выдаёт правообладатель или его агент. Введите его и " +
            "нажмите «Активировать» — нужен интернет. Программа сама получит лицензию и запустится заново. Код " +
            "действует один раз.")));
        panel.Children.Add(head);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Input is upper-cased as typed and capped at 24 characters.
        var box = new TextBox
        {
            Width = 300, FontSize = 16, Padding = new Thickness(6, 4, 6, 4),
            CharacterCasing = CharacterCasing.Upper, MaxLength = 24,
            Background = (Brush)FindResource("Panel"), Foreground = (Brush)FindResource("Fg"),
            BorderBrush = (Brush)FindResource("Border"),
        };
        var go = new Button { Content = L.T("Активировать"), Style = (Style)FindResource("Btn"),
                              Margin = new Thickness(8, 0, 0, 0) };
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
                                     Foreground = (Brush)FindResource("Muted") };
        go.Click += async (_, _) =>
        {
            // Codes under 12 characters after trimming are rejected without contacting the server.
            if (box.Text.Trim().Length < 12)
            {
                status.Text = L.T("Введите код целиком.");
                return;
            }
            go.IsEnabled = false;
            status.Text = L.T("Связываюсь с сервером…");
            // Settings are saved before the call, since a successful activation restarts the
            // program.
            App.Settings.Save();
            var reply = await _online.ActivateAsync(box.Text);
            go.IsEnabled = true;
            // Each server reply gets its own message; any unlisted reply falls to the message
            // about no answer or a folder that cannot be written.
            status.Text = reply switch
            {
                ServerClient.LicenseReply.Ok => L.T("Готово. Программа запускается заново…"),
                ServerClient.LicenseReply.BadCode => L.T("Код не подошёл: неверный, уже использован или истёк. " +
                    "Проверьте код или попросите новый."),
                ServerClient.LicenseReply.Revoked => L.T("Эта лицензия отозвана. Обратитесь к тому, кто выдал код."),
                ServerClient.LicenseReply.Expired => L.T("Срок этой лицензии закончился. Попросите продлить её или " +
                    "выдать новый код."),
                ServerClient.LicenseReply.WrongMedium => L.T("Эта лицензия уже работает на другом носителе (флешке или " +
                    "диске). Чтобы перенести её сюда, попросите у того, кто выдал лицензию, «перенос на другой " +
                    "носитель» — он даст новый код."),
                _ => L.T("Сервер не ответил или папка программы недоступна для записи. Проверьте интернет и " +
                    "попробуйте ещё раз."),
            };
            if (reply == ServerClient.LicenseReply.Ok)
                Restart_Click(this, new RoutedEventArgs());
        };
        row.Children.Add(box);
        row.Children.Add(go);
        panel.Children.Add(row);
        panel.Children.Add(status);
        panel.Children.Add(OfflineLicensePanel());
        return panel;
    }

    FrameworkElement OfflineLicensePanel()
    {
        var panel = new StackPanel();
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                    Margin = new Thickness(0, 22, 0, 6) };
        head.Children.Add(new TextBlock { Text = L.T("Лицензия без интернета"), FontSize = 16,
                                          FontWeight = FontWeights.SemiBold });
        head.Children.Add(Ui.Help(L.T("Нет интернета — назовите тому, кто выдаёт лицензию, номер носителя ниже. Он " +
            "выдаст лицензию в своём кабинете и передаст два файла (GarmeLin.lic и GarmeLin_prodlenie.json) — на " +
            "флешке, по почте или в мессенджере. Нажмите «Выбрать файлы лицензии…» и выберите их: программа " +
            "проверит подпись и номер носителя и запустится заново.")));
        panel.Children.Add(head);
        // The medium code is shown for the person issuing the licence; without a known medium
        // there is nothing to copy.
        var here = Online.Here;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = here is null
                ? L.T("Номер носителя определить не удалось — запустите программу с флешки или диска компьютера.")
                : L.T("Номер носителя: ") + here.Code,
            FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        if (here is not null)
        {
            var copy = new Button { Content = L.T("Скопировать"), Style = (Style)FindResource("BtnGhost"),
                                    Margin = new Thickness(12, 0, 0, 0) };
            copy.Click += (_, _) =>
            {
                // Clipboard errors are ignored; the caption changes only after a successful copy.
                try
                {
                    Clipboard.SetText(here.Code);
                    copy.Content = L.T("Скопировано");
                }
                catch { }
            };
            row.Children.Add(copy);
        }
        panel.Children.Add(row);
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap,
                                     Foreground = (Brush)FindResource("Muted") };
        var pick = new Button
        {
            Content = L.T("Выбрать файлы лицензии…"), Style = (Style)FindResource("BtnGhost"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0),
        };
        pick.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Title = L.T("Файлы лицензии"),
                Filter = L.T("Файлы лицензии") + " (*.lic;*.json)|*.lic;*.json",
            };
            if (dlg.ShowDialog(this) != true) return;
            // Selected files are imported into the program folder and checked against this medium.
            var result = LicenseImport.Import(dlg.FileNames, AppContext.BaseDirectory, here, null);
            status.Text = result switch
            {
                ImportResult.Installed => L.T("Лицензия принята. Программа запускается заново…"),
                ImportResult.RenewalOnly => L.T("Продление принято. Программа запускается заново…"),
                ImportResult.OtherMedium => L.T("Эта лицензия выдана для другого носителя. Проверьте, что выдавший " +
                    "ввёл номер именно этого носителя."),
                ImportResult.BadLicense => L.T("Файл лицензии повреждён или не подлинный."),
                ImportResult.BadRenewal => L.T("Файл продления не от этой лицензии, не подлинный или ничего не " +
                    "продлевает."),
                _ => L.T("Среди выбранного нет файлов лицензии (GarmeLin.lic) или продления " +
                    "(GarmeLin_prodlenie.json)."),
            };
            // Both a new licence and a renewal alone restart the program; other results only show
            // their message.
            if (result is ImportResult.Installed or ImportResult.RenewalOnly)
                Restart_Click(this, new RoutedEventArgs());
        };
        panel.Children.Add(pick);
        panel.Children.Add(status);
        return panel;
    }

    /// <summary>
    /// A failed load returns the empty database and a warning. The analysis still runs, with rated
    /// frequencies and supported memory marked unknown.
    /// </summary>
    static CpuDatabase LoadCpuDb(out string? warning)
    {
        warning = null;
        var path = Path.Combine(AppContext.BaseDirectory, "data", "cpu.json");
        try { return CpuDatabase.Load(path); }
        catch (Exception ex)
        {
            warning = L.T("Справочник процессоров не загружен (") + ex.ErrorReason() +
                L.T("). Программа работает, но паспортные частоты и поддерживаемая память будут " +
                "помечены как неизвестные. Положите папку data рядом с программой.");
            return CpuDatabase.Empty;
        }
    }

    /// <summary>
    /// Requires _snapshot. Part history and trends are merged into the fresh report, and the admin
    /// text is updated to fit it.
    /// </summary>
    Report Analyze()
    {
        var report = Analyzer.Analyze(_snapshot!, _cpuDb, _wifiDb, _models);
        PartIndex.AddToReport(report, _foreign, _since);
        Trends.AddToReport(report, _trends);
        AdminText(report);
        return report;
    }

    void AdminText(Report? r)
    {
        // Non-laptops get the wording without the battery.
        AdminRun2.Text = r is not null && !r.IsLaptop
            ? L.T("Часть сведений Windows без них не отдаёт: шифрование дисков, TPM, часть данных о дисках — " +
                "такие строки помечены «нужны права».")
            : L.T("Часть сведений Windows без них не отдаёт: шифрование дисков, TPM, часть данных о батарее и " +
                "дисках — такие строки помечены «нужны права».");
    }

    /// <summary>
    /// Works out parts seen in other machines, changes since the last sighting and measurement
    /// trends for this serial, then records this sighting.
    /// </summary>
    static (List<ForeignPart>, PartChanges?, List<TrendItem>) RememberParts(RawSnapshot snap)
    {
        try
        {
            var store = ReportStore.Default(App.DataDir);
            // Part fingerprints and readings use the store's salt.
            var prints = PartPrints.Take(snap, store.Salt());
            var index = PartIndex.For(store);
            var serial = ReportStore.Serial(snap);
            var seen = index.All();
            var foreign = PartIndex.Foreign(seen, serial, prints);
            var since = PartIndex.SinceLast(seen, serial, prints, DateTime.UtcNow);
            var readings = Trends.Take(snap, prints, store.Salt());
            var trends = Trends.Compute(seen, serial, prints, readings, DateTime.UtcNow);
            var cs = snap.Get("root\\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault();
            // Manufacturer and model are joined with a space, skipping missing ones; an empty
            // result is stored as no model.
            var model = string.Join(" ", new[]
            {
                GarmeLin.Core.Text.Clean(cs is not null ? GarmeLin.Core.Text.Get(cs, "Manufacturer") : null),
                GarmeLin.Core.Text.Clean(cs is not null ? GarmeLin.Core.Text.Get(cs, "Model") : null),
            }.Where(x => x is not null));
            index.Remember(new Sighting
            {
                TimeUtc = DateTime.UtcNow, Serial = serial, Model = model.Length > 0 ? model : null,
                Parts = prints, Readings = readings,
            });
            return (foreign, since, trends);
        }
        catch
        {
            return (new List<ForeignPart>(), null, new List<TrendItem>());
        }
    }

    List<PastRepair> PastRepairs()
    {
        // Nothing without a snapshot or in a screenshot run; a locked order store and any
        // exception also give an empty list.
        if (_snapshot is null || _shotsDir is not null) return new List<PastRepair>();
        try
        {
            var store = OrderStore.Default(App.DataDir);
            return store.Locked ? new List<PastRepair>()
                : OrderStore.PastRepairs(store.All(), ReportStore.Serial(_snapshot), App.Settings.ClaimMonths, DateTime.UtcNow);
        }
        catch
        {
            return new List<PastRepair>();
        }
    }

    /// <summary>
    /// Unlike the processor database, failures here give Broken without a warning.
    /// </summary>
    static ModelDatabase LoadModels()
    {
        try { return ModelDatabase.Load(
            Path.Combine(AppContext.BaseDirectory, "data", "models.json")); }
        catch { return ModelDatabase.Broken; }
    }

    static WifiDatabase LoadWifiDb()
    {
        try { return WifiDatabase.Load(Path.Combine(AppContext.BaseDirectory, "data", "wifi.json")); }
        catch { return WifiDatabase.Broken; }
    }

    /// <summary>
    /// Groups in order: check sections, work screens, program screens. Summary takes the worst
    /// section grade, and closed master features get a lock.
    /// </summary>
    void BuildNav(Report r)
    {
        NavCaption(L.T("Проверка"));
        AddNav("summary", L.T("Сводка"), r.Sections.Select(s => s.Grade).DefaultIfEmpty(Grade.Good).Max());
        foreach (var s in r.Sections)
            AddNav(s.Id, s.Title, s.Grade);
        NavCaption(L.T("Работа"));
        if (Allowed(Feature.Purchase))
        {
            var look = Purchase.Evaluate(r, _snapshot!, PurchaseView.Looks);
            AddNav("purchase", L.T("Покупка б/у"), look.Level switch
            {
                PurchaseLevel.Stop => Grade.Bad,
                PurchaseLevel.Caution => Grade.Warning,
                PurchaseLevel.Unknown => Grade.None,
                _ => Grade.Good,
            });
        }
        else AddNav("purchase", L.T("Покупка б/у"), Grade.Good, true);
        // The advice count leaves out NotNeeded items, and the grade follows the same rule as in
        // RefreshNavGrades.
        var adviceCount = r.Advice.Count(a => a.Level != AdviceLevel.NotNeeded);
        var adviceGrade = r.Advice.Any(a => a.Level == AdviceLevel.Required) ? Grade.Bad
            : r.Advice.Any(a => a.Level == AdviceLevel.Recommended) ? Grade.Warning : Grade.Good;
        AddNav("advice", adviceCount > 0 ? L.T("Советы (") + adviceCount + ")" : L.T("Советы"), adviceGrade);
        AddNav("report", L.T("Отчёт"), Grade.Good);
        if (ClientViews.On && _mode == AppMode.Client && _lapsed is null)
            AddNav("tech", L.T("Мой техник"), Grade.Good);
        if (ClientViews.On && _mode == AppMode.Master)
            AddNav("clients", L.T("Клиенты"), Grade.Good);
        if (MarketViews.On && _mode == AppMode.Client && _lapsed is null)
            AddNav("market", L.T("Мастера рядом"), Grade.Good);
        if (MarketViews.On && _mode == AppMode.Master)
            AddNav("market", L.T("Заявки рядом"), Grade.Good);
        if (Allowed(Feature.Orders))
        {
            // Orders are marked Warning when any reminder is urgent.
            AddNav("orders", L.T("Заказы"),
                OrderStore.Reminders(OrderStore.Default(App.DataDir).All(), DateTime.UtcNow).Any(x => x.Urgent) ? Grade.Warning : Grade.Good);
        }
        else AddNav("orders", L.T("Заказы"), Grade.Good, true);
        // Кабинет: в полной версии, а вне её — только на несъёмном носителе лицензиара,
        // который ещё не стал местом лицензии.
        if ((_mode == AppMode.Master
                || (_licState == LicenseState.Valid && _lic!.CanIssue && _online.NotSeatNow
                    && Online.Here is { Removable: false }))
            && CabinetView.ForLicense(_lic))
            AddNav("cabinet", L.T("Кабинет"), Grade.Good);
        // Non-master modes get the prebuilt trial screen under the gate id: "for masters" in
        // client mode, a licence entry with a warning dot in trial mode.
        if (_mode != AppMode.Master)
        {
            _gateView = TrialView();
            AddNav("gate", _mode == AppMode.Client ? L.T("Для мастеров") : L.T("Лицензия"),
                _mode == AppMode.Client ? Grade.Good : Grade.Warning);
        }
        NavCaption(L.T("Программа"));
        AddNav("settings", L.T("Настройки"), Grade.Good);
        AddNav("about", L.T("О программе"), Grade.Good);
        // Chat polling starts only when one of the chat tabs exists.
        if (_nav.ContainsKey("tech") || _nav.ContainsKey("clients"))
            StartChatPolling();
    }

    System.Windows.Threading.DispatcherTimer? _chatTimer;

    // Счётчики непрочитанных сообщений на вкладках «Мой техник» и «Клиенты» — раз в 5 минут.
    void StartChatPolling()
    {
        // The timer is created once; every call also polls at once.
        if (_chatTimer is null)
        {
            _chatTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _chatTimer.Tick += async (_, _) => await PollChat();
            _chatTimer.Start();
        }
        _ = PollChat();
    }

    async Task PollChat()
    {
        try
        {
            // The technician tab needs sending allowed, a linked master and a client passport;
            // after it is updated the clients tab is skipped.
            if (_nav.ContainsKey("tech") && App.Settings.SendData is true && ClientLink.Load(Online.AppDir).Master is not null)
            {
                var p = ClientPassport.For(Online.AppDir, Online.Here, DateTime.UtcNow);
                if (p is not null)
                {
                    var t = L.T("Мой техник");
                    var u = await _online.Server.ClientUnreadAsync(p, default);
                    SetNavTitle("tech", t, u ?? 0);
                    return;
                }
            }
            if (_nav.ContainsKey("clients"))
            {
                var medium = Online.Here;
                if (medium is not null && File.Exists(Online.LicensePath))
                {
                    var t = L.T("Клиенты");
                    // The master's list is fetched with the licence file text and the medium id;
                    // unread counts of all clients are summed.
                    var cl = await _online.Server.MasterClientsAsync(File.ReadAllText(Online.LicensePath), medium.Id);
                    SetNavTitle("clients", t, cl?.Sum(c => c.Unread) ?? 0);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    void SetNavTitle(string id, string title, int unread)
    {
        if (_nav.TryGetValue(id, out var b) && b.Content is Grid grid)
        {
            var tb = grid.Children.OfType<TextBlock>().FirstOrDefault(t => Grid.GetColumn(t) == 1);
            // A count above zero is appended in parentheses; zero restores the plain title.
            if (tb is not null) tb.Text = unread > 0 ? $"{title} ({unread})" : title;
        }
    }

    void NavCaption(string text)
    {
        // Captions are upper-cased; the first one gets a small top margin, later ones separate
        // groups with more space.
        Nav.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Muted"), Margin = new Thickness(12, Nav.Children.Count == 0 ? 2 : 14, 0, 4),
        });
    }

    void AddNav(string id, string title, Grade g, bool locked = false)
    {
        // Column 0 is a 28-unit icon, column 1 the title, column 2 the marker; SetNav and
        // SetNavTitle rely on this layout.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = Brand.Glyph(Brand.NavGlyph(id), 16);
        // A resource reference instead of a fixed brush lets the icon follow a theme change.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        grid.Children.Add(icon);
        var label = new TextBlock
        {
            Text = title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        // Закрытая функция мастера помечается замком вместо точки оценки.
        if (locked)
        {
            var lk = Brand.Glyph(Brand.NavGlyph("gate"), 12);
            lk.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            lk.Margin = new Thickness(8, 0, 2, 0);
            Grid.SetColumn(lk, 2);
            grid.Children.Add(lk);
        }
        else if (g != Grade.Good)
        {
            var dot = Ui.Dot(g);
            dot.Margin = new Thickness(8, 0, 2, 0);
            Grid.SetColumn(dot, 2);
            grid.Children.Add(dot);
        }
        var btn = new RadioButton
        {
            Content = grid, GroupName = "nav", Style = (Style)FindResource("NavButton"),
        };
        if (locked)
        {
            btn.Tag = LockedTag;
            System.Windows.Automation.AutomationProperties.SetHelpText(btn, L.T("Функция мастера — закрыта"));
            btn.ToolTip = L.T("Функция мастера — закрыта. Нажмите, чтобы узнать, что она даёт и как её открыть.");
        }
        // Checking the button shows its section; Open only checks it, so the view is built here.
        btn.Checked += (_, _) => Show(id);
        _nav[id] = btn;
        Nav.Children.Add(btn);
    }

    // Проверка компьютера клиента, открытая из списка клиентов.
    void ShowClientCheck(RawSnapshot snap)
    {
        // A client's snapshot is analyzed with the current databases but kept out of _report, so
        // the own machine's report stays unchanged.
        var report = Analyzer.Analyze(snap, _cpuDb, _wifiDb, _models);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = L.F("Проверка клиента от {0}", GarmeLin.Core.Text.Date(snap.TakenAtUtc.ToLocalTime())),
            FontSize = 22, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12),
        });
        var back = new Button
        {
            Content = L.T("← К списку клиентов"), Style = (Style)FindResource("BtnGhost"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12),
        };
        back.Click += (_, _) => Open("clients");
        panel.Children.Add(back);
        panel.Children.Add(Ui.AdviceView(report));
        foreach (var s in report.Sections)
            panel.Children.Add(Ui.SectionView(s));
        ContentHost.Content = panel;
        ContentScroll.ScrollToTop();
    }

    void Open(string id)
    {
        // A radio button that is already checked raises no Checked event, so opening the current
        // section does nothing; Refresh repaints instead.
        if (_nav.TryGetValue(id, out var rb))
            rb.IsChecked = true;
    }

    // Перерисовка открытого экрана, если он сейчас показан.
    void Refresh(string id) { if (_current == id) Show(id); }

    // При повторном показе того же раздела прокрутка возвращается на прежнее место.
    void Show(string id)
    {
        // The scroll offset is taken before the repaint and restored at Loaded priority, after
        // layout of the new content.
        var refresh = id == _current;
        var offset = ContentScroll.VerticalOffset;
        ShowCore(id);
        if (refresh && _current == id && offset > 0)
            Dispatcher.BeginInvoke(new Action(() => ContentScroll.ScrollToVerticalOffset(offset)),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void ShowCore(string id)
    {
        // Уход с заказов с несохранёнными правками — только после вопроса «сохранить?».
        if (_current == "orders" && id != "orders" && OrdersView.Dirty)
        {
            // The question is deferred through the dispatcher. If leaving is refused, the orders
            // button is checked again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (OrdersView.CanLeave()) Show(id);
                else Open("orders");
            }));
            return;
        }
        if (id != _current) _fadeNext = true;
        _current = id;
        // A locked entry shows the master-features screen named after the feature: orders or used
        // purchase.
        if (_nav.TryGetValue(id, out var rb) && rb.Tag as string == LockedTag)
        {
            ContentHost.Content = TrialView(id == "orders" ? L.T("Заказы") : L.T("Покупка б/у"));
            return;
        }
        if (id == "about")
        {
            // Outside master mode the About view gets a bad-signature state and the trial instead
            // of the licence.
            ContentHost.Content = _mode != AppMode.Master
                ? AboutView.Build(LicenseState.BadSignature, null, _trial, _mode == AppMode.Client)
                : AboutView.Build(_licState, _lic, null, false);
            ContentScroll.ScrollToTop();
            return;
        }
        if (id == "nolicense") { ContentHost.Content = NoLicenseView(); return; }
        if (id == "tech")
        {
            ContentHost.Content = ClientViews.AgeGate(() => ClientViews.Technician(_online.Server, () => _snapshot, () => _report,
                () => Refresh("tech")));
            return;
        }
        if (id == "clients")
        {
            ContentHost.Content = ClientViews.Clients(_online.Server, ShowClientCheck);
            return;
        }
        if (id == "market")
        {
            ContentHost.Content = _mode == AppMode.Master ? MarketViews.Master(_online.Server)
                : ClientViews.AgeGate(() => MarketViews.Client(_online.Server));
            return;
        }
        if (id == "gate" && _gateView is not null) { ContentHost.Content = _gateView; return; }
        if (id == "cabinet")
        {
            ContentHost.Content = CabinetView.Build(this, () => Refresh("cabinet"));
            return;
        }
        if (id == "settings")
        {
            ContentHost.Content = SettingsView.Build(_online, () => _loadView?.Running != true,
                () => Refresh("settings"), _mode, () => Open("gate"));
            return;
        }
        if (id == "orders")
        {
            ContentHost.Content = OrdersView.Build(_snapshot, _report,
                () => Refresh("orders"),
                o => { _online.Enqueue("order", o.ForUpload(ReportStore.Default(App.DataDir).Salt())); _online.SendAsync(); },
                _mode != AppMode.Client);
            return;
        }
        // All remaining screens need a report; ids without a special case show their section,
        // which must exist in the report.
        if (_report is null) return;
        ContentHost.Content = id switch
        {
            "summary" => Ui.SummaryView(_report, Open, Allowed(Feature.Orders)
                ? PastRepairs() : new List<PastRepair>(), num =>
                {
                    OrdersView.Select(num);
                    Open("orders");
                }),
            "advice" => Ui.AdviceView(_report),
            "purchase" when _snapshot is not null => PurchaseView.Build(Analyze(), _snapshot, PurchaseAct,
                () => Refresh("purchase"), new PurchaseView.Actions(
                () => ReportView.SavePassport(_snapshot, Analyze),
                size => ReportView.SaveLabel(_snapshot, Analyze, size))),
            "manual" when _snapshot is not null => ManualTestsView.Build(this, _snapshot,
                (mid, ok) => OnManualMark(mid, ok)),
            "report" when _snapshot is not null => ReportView.Build(_snapshot, Analyze, _cpuDb, _wifiDb, _models,
                LicenseeName, () => Refresh("report"), (kind, payload) =>
                {
                    _online.Enqueue(kind, payload);
                    _online.SendAsync();
                }, _mode, () => Open("gate")),
            "battery" when _snapshot is not null && _report.Kind is DeviceKind.Laptop
                => Ui.WithAction(Ui.SectionView(_report.Sections.First(s => s.Id == id)),
                L.T("Замер времени работы"),
                L.T("Сколько часов ноутбук проработает от полностью заряженной батареи: зарядку " +
                    "отключают, программа 3 минуты записывает расход энергии. Ничего не нагружает " +
                    "и не записывает на диск."),
                () =>
                {
                    // Окно модальное: результат замера возвращается после его закрытия.
                    var dialog = new BatteryRunWindow(this);
                    dialog.ShowDialog();
                    if (dialog.Result is not null && _snapshot is not null)
                    {
                        _snapshot.BatteryRun = dialog.Result;
                        _report = Analyze();
                        RefreshNavGrades();
                        Show("battery");
                    }
                }),
            "system" when _snapshot is not null => Ui.WithWarranty(
                Ui.SectionView(_report.Sections.First(s => s.Id == id)),
                _snapshot.Get("root\\cimv2", "Win32_ComputerSystem") is { } wmi
                && wmi.Rows.FirstOrDefault() is { } cs
                    ? GarmeLin.Core.Text.Clean(GarmeLin.Core.Text.Get(cs, "Manufacturer"))
                    : null,
                ReportStore.Serial(_snapshot)),
            "devices" => Ui.WithAction(Ui.SectionView(_report.Sections.First(s => s.Id == id)),
                L.T("Диспетчер устройств"),
                L.T("Открывает диспетчер устройств Windows: там видно каждое устройство с ошибкой и её описание. " +
                    "Программа сама ничего не меняет; в диспетчере тоже ничего не меняйте без согласия клиента."),
                () => Ui.RunTool("mmc.exe", "\"" + Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "devmgmt.msc") + "\"")),
            "events" => Ui.WithAction(Ui.SectionView(_report.Sections.First(s => s.Id == id)),
                L.T("Монитор стабильности Windows"),
                L.T("Открывает монитор стабильности Windows: сбои программ, синие экраны и установки обновлений " +
                    "по дням на одном графике. Удобно, чтобы связать сбои с установкой драйвера или программы. " +
                    "Только просмотр."),
                () => Ui.RunTool("perfmon.exe", "/rel")),
            "disks" when _snapshot is not null => Ui.WithAction(Ui.SectionView(_report.Sections.First(s => s.Id == id)),
                L.T("Проверка поверхности"),
                L.T("Читает диск целиком и ищет нечитаемые и медленные участки — для дисков, которые не сообщают " +
                    "своё состояние. Только чтение, на диск ничего не записывается. Нужны права администратора; " +
                    "жёсткий диск на 1 ТБ — 2–3 часа, можно остановить."),
                () =>
                {
                    // A finished surface scan is appended to the snapshot's scan list, created on
                    // first use, and the disks section is redrawn.
                    var dlg = new SurfaceScanWindow(this, _snapshot);
                    dlg.ShowDialog();
                    if (dlg.Result is not null && _snapshot is not null)
                    {
                        (_snapshot.SurfaceScans ??= new()).Add(dlg.Result);
                        _report = Analyze();
                        RefreshNavGrades();
                        Show("disks");
                    }
                }),
            _ => Ui.SectionView(_report.Sections.First(s => s.Id == id)),
        };
        // Scroll reset after a screen switch, since the fade handler may not run for every
        // assignment.
        if (_fadeNext) ContentScroll.ScrollToTop(); // новый экран — с заголовка
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await RunCheck();

    /// <summary>
    /// "elevate" and "loadtest" start those actions; any other id opens that section.
    /// </summary>
    void PurchaseAct(string id)
    {
        if (id == "elevate") Elevate_Click(this, new RoutedEventArgs());
        else if (id == "loadtest") LoadTest_Click(this, new RoutedEventArgs());
        else Open(id);
    }

    // Перезапускает ту же программу с правами администратора.
    void Elevate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The runas verb asks Windows to start the same executable elevated; this instance
            // exits only when the start succeeded.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            // Отказ UAC: пользователь отменил запрос прав.
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.T("Не удалось перезапустить программу: ") + ex.ErrorReason(),
                "GarmeLin", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void SaveSlepok_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshot is null) return;
        var cs = _snapshot.Get("root\\cimv2", "Win32_ComputerSystem")?.Rows.FirstOrDefault();
        // The file name is made from manufacturer and model, with spaces and characters invalid in
        // file names replaced by underscores.
        var name = string.Join("_", new[] { GarmeLin.Core.Text.Clean(cs is not null ? GarmeLin.Core.Text.Get(cs, "Manufacturer") : null), GarmeLin.Core.Text.Clean(cs is not null ? GarmeLin.Core.Text.Get(cs, "Model") : null) }.Where(x => x is not null))
            .Replace(' ', '_');
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        var dlg = new SaveFileDialog
        {
            Title = L.T("Куда сохранить сведения о компьютере"),
            FileName = (name.Length > 0 ? name : "noutbuk") + "_" + DateTime.Now.ToString("yyyy-MM-dd")
                + (_snapshot.IsAdmin ? "" : "_bez_admina") + ".json",
            Filter = L.T("Сведения о компьютере GarmeLin (*.json)|*.json"),
            InitialDirectory = AppContext.BaseDirectory,
        };
        if (dlg.ShowDialog(this) != true) return;
        // A JSON round trip makes a separate copy, so masking private values does not change the
        // snapshot in use; the file is written as UTF-8 without a byte-order mark.
        var copy = RawSnapshot.FromJson(_snapshot.ToJson());
        copy.MaskPrivate();
        SafeFile.WriteText(dlg.FileName, copy.ToJson(), new UTF8Encoding(false));
        MessageBox.Show(this, L.T("Сведения сохранены в файл:") + "\n" + dlg.FileName + "\n\n" +
            L.T("Передайте этот файл разработчику программы. Серийных номеров, имени компьютера и " +
            "пользователя в нём нет."),
            "GarmeLin", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
