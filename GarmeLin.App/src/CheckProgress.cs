using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Ход проверки: полоска, текущий шаг и прошедшее время. Живёт на заставке и в окне.</summary>
internal sealed class CheckProgress
{
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    readonly ProgressBar _bar = new() { Height = 6, Minimum = 0, Maximum = 1, BorderThickness = new Thickness(0) };
    readonly TextBlock _stage = new() { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _time = new() { FontSize = 13, Margin = new Thickness(12, 0, 0, 0) };

    public FrameworkElement View { get; }

    public CheckProgress()
    {
        _bar.Foreground = B("Accent");
        _bar.Background = B("Hover");
        _stage.Foreground = B("Muted");
        _time.Foreground = B("Muted");
        var line = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(_time, Dock.Right);
        line.Children.Add(_time);
        line.Children.Add(_stage);
        var view = new StackPanel();
        view.Children.Add(_bar);
        view.Children.Add(line);
        View = view;
    }

    /// <summary>A collector step: Done of Total steps, named by Stage.</summary>
    public void Update(CollectProgress p, TimeSpan elapsed) =>
        Show(p.Total > 0 ? (double)p.Done / p.Total : 0, p.Stage, elapsed, null);

    /// <summary>The fraction is clamped to 0..1; a note, if given, follows the stage.</summary>
    public void Show(double fraction, string stage, TimeSpan elapsed, string? note)
    {
        _bar.Value = Math.Clamp(fraction, 0, 1);
        _stage.Text = note is null ? stage : stage + " — " + note;
        _time.Text = elapsed.ToString(@"m\:ss");
    }
}
