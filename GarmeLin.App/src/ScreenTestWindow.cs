/*
 * Fills the screen with one brush at a time from a fixed list, in a borderless, maximized, topmost
 * window with the cursor hidden. Show sets the current index _i and paints that brush, while
 * clicks and keys step through the list; the window closes after the last brush or on Escape.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>Тест мёртвых пикселей — полноэкранные цвета, щелчок/пробел — следующий цвет.</summary>
internal sealed class ScreenTestWindow : Window
{
    /// <summary>
    /// There are eight brushes: white, black, pure red, green and blue, mid grey, then two
    /// horizontal gradients (angle 0), black to white and a hue sweep.
    /// </summary>
    private static readonly Brush[] Colors =
    {
        Brushes.White, Brushes.Black,
        new SolidColorBrush(Color.FromRgb(255, 0, 0)),
        new SolidColorBrush(Color.FromRgb(0, 255, 0)),
        new SolidColorBrush(Color.FromRgb(0, 0, 255)),
        new SolidColorBrush(Color.FromRgb(128, 128, 128)),
        new LinearGradientBrush(Color.FromRgb(0, 0, 0), Color.FromRgb(255, 255, 255), 0),
        new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromRgb(255, 0, 0), 0), new(Color.FromRgb(255, 255, 0), 0.2),
            new(Color.FromRgb(0, 255, 0), 0.4), new(Color.FromRgb(0, 255, 255), 0.6),
            new(Color.FromRgb(0, 0, 255), 0.8), new(Color.FromRgb(255, 0, 255), 1),
        }, 0),
    };

    /// <summary>
    /// Only Show writes this index into Colors.
    /// </summary>
    private int _i;
    private readonly TextBlock _hint;

    public ScreenTestWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Topmost = true;
        Cursor = Cursors.None;
        _hint = new TextBlock { Text = L.T("Щелчок, пробел или стрелка — следующий цвет. Esc — выход."), FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var g = new Grid();
        g.Children.Add(_hint);
        Content = g;
        Show(0);

        MouseLeftButtonUp += (_, _) => Next();
        KeyDown += (_, e) =>
        {
            // Left or Up steps back and wraps around: from 0, (0 + 8 - 1) % 8 = 7, the last
            // gradient.
            if (e.Key == Key.Escape) Close();
            else if (e.Key is Key.Enter or Key.Space or Key.Right or Key.Down) Next();
            else if (e.Key is Key.Left or Key.Up) Show((_i + Colors.Length - 1) % Colors.Length);
        };
    }

    private void Next()
    {
        // Stepping forward never wraps, so going past the last brush closes the window.
        if (_i == Colors.Length - 1) Close();
        else Show(_i + 1);
    }

    private void Show(int i)
    {
        _i = i;
        Background = Colors[i];
        // The hint shows only on the first, white brush, where black text stays readable.
        _hint.Visibility = (i == 0) ? Visibility.Visible : Visibility.Collapsed;
        _hint.Foreground = Brushes.Black;
    }
}
