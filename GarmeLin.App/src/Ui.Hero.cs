/*
 * Builds the top card of the summary: a ring showing how many report sections got each grade, next
 * to the verdict and a legend. One set of per-grade counts feeds both the ring and the legend, and
 * the ring is docked left of the text.
 */
using System.Windows;
using System.Windows.Controls;
using GarmeLin.Core;

namespace GarmeLin.App;

static partial class Ui
{
    /// <summary>Верх сводки: кольцо долей оценок разделов, легенда с их числом и итоговое заключение.</summary>
    static FrameworkElement Hero(Report r)
    {
        // All four grades keep a count, including zero, in this fixed order, which both the legend
        // and the ring follow.
        var parts = new[] { Grade.Good, Grade.Warning, Grade.Bad, Grade.None }
            .Select(g => (g, r.Sections.Count(s => s.Grade == g))).ToList();
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = r.Verdict, FontSize = 19, FontWeight = FontWeights.Bold,
            FontFamily = Brand.Display, TextWrapping = TextWrapping.Wrap });
        var legend = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Only grades that occur get a legend entry.
        foreach (var (g, n) in parts.Where(p => p.Item2 > 0))
        {
            var entry = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 4) };
            entry.Children.Add(Dot(g));
            entry.Children.Add(new TextBlock { Text = GradeWord(g) + ": " + n, FontSize = 13, Foreground = B("Muted") });
            legend.Children.Add(entry);
        }
        text.Children.Add(legend);
        var row = new DockPanel();
        var ring = Donut(parts, 96, 12);
        // The text is added last, so as the DockPanel's last child it fills whatever width the
        // ring leaves.
        DockPanel.SetDock(ring, Dock.Left);
        row.Children.Add(ring);
        row.Children.Add(text);
        return Card(row);
    }
}
