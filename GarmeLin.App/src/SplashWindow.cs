/*
 * Shows a borderless, fixed-size startup window while the report is collected, and decides whether
 * closing it ends the application. The constructor styles the window, parks it off-screen, builds
 * the content tree once and wires the render, load and drag handlers. The first ContentRendered
 * centers the window and starts the _shown stopwatch. Progress calls from Update and Stage go
 * straight to the CheckProgress view docked near the bottom. Finish marks the collection done and
 * closes the window after at least MinShown of visible time, while any close before Finish shuts
 * the whole application down.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// Сплэш-экран, который показывается мгновенно при запуске, пока в фоне
/// собирается отчёт. Программа должна открываться без заметной задержки,
/// даже если сбор полностью занимает пару секунд.
/// </summary>
internal sealed class SplashWindow : Window
{
    /// <summary>
    /// Owns the progress view that Build places into the layout; Update and Stage forward to it.
    /// </summary>
    private readonly CheckProgress _progress;
    private readonly FrameworkElement _body;
    /// <summary>
    /// Measures time since the first render and stays stopped until ContentRendered, which Finish
    /// treats as "never shown" and closes at once.
    /// </summary>
    private readonly Stopwatch _shown;
    /// <summary>
    /// Footer row set by Build; its first child is always the version text, so a second child means
    /// the licence line is already there.
    /// </summary>
    private DockPanel _foot = null!;
    /// <summary>
    /// Set only by Finish; OnClosed reads it to tell a normal close from the user cancelling the
    /// launch.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Casts an application resource to Brush, so the key must name a Brush resource.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];

    public SplashWindow(string? licensee)
    {
        Title = "GarmeLin";
        Width = 600;
        Height = 380;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Background = B("Bg");
        Foreground = B("Fg");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        UseLayoutRounding = true;
        BorderBrush = B("Border");
        BorderThickness = new Thickness(1);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Отодвинуто за экран до первого показа, чтобы окошко не прыгало с позиции по умолчанию
        // (левый верх) на центр; реальный центр ставится по ContentRendered.
        Left = -4000;
        Top = 0;
        // With this variable set to "1" no centering handler is attached, so the window stays at
        // the off-screen position and does not take focus.
        if (Environment.GetEnvironmentVariable("ANPD_ZA_EKRANOM") == "1")
        {
            ShowActivated = false;
        }
        else
        {
            ContentRendered += (_, _) =>
            {
                // Centers in the work area, which excludes the taskbar: a 1920×1040 area at 0,0
                // gives Left = (1920−600)/2 = 660 and Top = (1040−380)/2 = 330.
                Rect wa = SystemParameters.WorkArea;
                Left = wa.Left + (wa.Width - Width) / 2;
                Top = wa.Top + (wa.Height - Height) / 2;
            };
        }
        _progress = new CheckProgress();
        Content = _body = Build(licensee);
        // Starts timing on the first render only; the lambda reads _shown later, after the field
        // is assigned below.
        ContentRendered += (_, _) => { if (!_shown.IsRunning) _shown.Start(); };
        _shown = new Stopwatch();
        SourceInitialized += (_, _) => Chrome.Apply(this, true);
        // DragMove throws unless the left button is down, so the exception is swallowed to keep a
        // click that ends mid-call from breaking the splash.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
        Loaded += (_, _) =>
        {
            // Fades in while sliding up 10 px; the slide depends on Build having given the root a
            // TranslateTransform.
            _body.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
            ((System.Windows.Media.TranslateTransform)_body.RenderTransform).BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(380)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        };
    }

    public void ShowLicensee(string name)
    {
        // Skips when the layout isn't built yet or the footer already shows a licence line from
        // the constructor or an earlier call, so the line is added at most once.
        if (_foot == null || _foot.Children.Count > 1) return;
        _foot.Children.Add(new TextBlock { Text = L.T("Лицензия: ") + name, FontSize = 12, Foreground = B("Muted"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 0, 0, 0) });
    }

    private FrameworkElement Build(string? licensee)
    {
        // ClipToBounds keeps the oversized glow ellipse inside the window.
        var root = new Grid { ClipToBounds = true, RenderTransform = new System.Windows.Media.TranslateTransform() };
        Color accent = ((SolidColorBrush)B("Accent")).Color;
        // A 520 px accent glow pushed 260 px above and 220 px past the right edge, so only its
        // lower-left part shows, fading from alpha 70 to transparent.
        root.Children.Add(new Ellipse
        {
            Width = 520, Height = 520, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -260, -220, 0), IsHitTestVisible = false,
            Fill = new RadialGradientBrush(Color.FromArgb(70, accent.R, accent.G, accent.B), Color.FromArgb(0, accent.R, accent.G, accent.B))
        });
        // LastChildFill is off, so the bottom-docked items stack upward from the bottom edge and
        // the middle stays empty.
        var body = new DockPanel { Margin = new Thickness(40, 36, 40, 26), LastChildFill = false };
        var brandRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        brandRow.Children.Add(Brand.Logo(68, animated: true));
        var brandText = new StackPanel { Margin = new Thickness(18, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock { Text = "GarmeLin", FontSize = 32, FontWeight = FontWeights.Bold, FontFamily = Brand.Display });
        brandText.Children.Add(new TextBlock { Text = L.T("Диагностика компьютеров для мастерских"), FontSize = 15, Foreground = B("Muted"), Margin = new Thickness(1, 0, 0, 0) });
        brandRow.Children.Add(brandText);
        DockPanel.SetDock(brandRow, Dock.Top);
        body.Children.Add(brandRow);
        var foot = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        _foot = foot;
        foot.Children.Add(new TextBlock { Text = L.T("Версия ") + Online.Version, FontSize = 12, Foreground = B("Muted") });
        if (licensee != null) foot.Children.Add(new TextBlock { Text = L.T("Лицензия: ") + licensee, FontSize = 12, Foreground = B("Muted"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 0, 0, 0) });
        // Bottom-docked children stack in insertion order, so the footer ends up lowest, the hint
        // above it and the progress view above the hint.
        DockPanel.SetDock(foot, Dock.Bottom);
        body.Children.Add(foot);
        var hint = new TextBlock { Text = L.T("Программа только читает сведения: на компьютере ничего не меняется."),
            FontSize = 12.5, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(hint, Dock.Bottom);
        body.Children.Add(hint);
        DockPanel.SetDock(_progress.View, Dock.Bottom);
        body.Children.Add(_progress.View);
        root.Children.Add(body);
        return root;
    }

    // Минимальное время показа: чтобы окошко не мелькнуло на быстром компьютере.
    private static readonly TimeSpan MinShown = TimeSpan.FromSeconds(1);

    /// <summary>Сборка завершена: закрыть окно, но не раньше минимального времени показа (см. MinShown).</summary>
    public void Finish()
    {
        _finished = true;
        // Time left to reach MinShown: 0.3 s after the first render, wait is 0.7 s and a one-shot
        // timer closes the window then.
        var wait = MinShown - _shown.Elapsed;
        // Not rendered yet, or already shown long enough: close immediately.
        if (!_shown.IsRunning || wait <= TimeSpan.Zero) { Close(); return; }
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = wait };
        // Stopping inside the tick makes the timer fire once.
        timer.Tick += (_, _) => { timer.Stop(); Close(); };
        timer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Закрытие до завершения сборки = отмена запуска: программа завершается.
        if (!_finished) Application.Current.Shutdown();
    }

    /// <summary>
    /// Both progress entry points feed the same view; Stage supplies its own label and fraction and
    /// passes null for the last argument instead of a collector snapshot.
    /// </summary>
    public void Update(CollectProgress p, TimeSpan elapsed) => _progress.Update(p, elapsed);

    /// <summary>Показать произвольную стадию с долей выполнения.</summary>
    public void Stage(string stage, double frac, TimeSpan elapsed) => _progress.Show(frac, stage, elapsed, null);
}
