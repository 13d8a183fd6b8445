using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// Условия использования при первом запуске на носителе: принять или закрыть программу.
/// Согласие запоминается для носителя в LicenseLocal.AcceptedTerms.
/// </summary>
internal sealed class TermsWindow : Window
{
    /// <summary>The terms' edition; MainWindow.TermsAccepted compares the saved value with it.</summary>
    public const string Version = "2026-10-14.2";

    /// <summary>
    /// The brush is read from application resources when the window is built, so a later change to
    /// that resource does not reach elements already made here.
    /// </summary>
    static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>True once accepted (saved for the medium); false when declined or closed.</summary>
    public static bool Ensure(Window owner, LicenseLocal local, string mediumId, bool trial)
    {
        // ShowDialog gives true only through the accept button. Declining, pressing Escape or
        // closing the window gives false, and nothing is saved.
        if (new TermsWindow(trial) { Owner = owner }.ShowDialog() != true) return false;
        // There is one entry per medium, so accepting again overwrites the edition saved earlier
        // for that medium.
        local.AcceptedTerms[mediumId] = Version;
        // The dictionary is updated before Save. If Save throws, the exception leaves Ensure and
        // the new entry stays in memory only.
        local.Save(Online.AppDir);
        return true;
    }

    TermsWindow(bool trial)
    {
        Title = "GarmeLin — " + L.T("условия использования");
        Width = 720;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = B("Bg");
        Foreground = B("Fg");
        var texts = new StackPanel();
        texts.Children.Add(Para(trial
            ? L.T("Пробная версия: 30 дней все функции мастера, потом остаётся проверка компьютера. Пользоваться программой можно только на этих условиях.")
            : L.T("Пользоваться программой можно только на этих условиях."), "Fg"));
        texts.Children.Add(Para(L.T("Юридически действует текст на немецком языке. Перевод — для понимания."), "Muted"));
        texts.Children.Add(Para(AboutView.ReadResource("usloviya_de.txt"), "Fg"));
        // The German text is always shown because it is the binding one. A translation is added
        // only for another language, read from "usloviya_" + L.Lang + ".txt".
        if (L.Lang != "de") texts.Children.Add(Para(AboutView.ReadResource("usloviya_" + L.Lang + ".txt"), "Fg"));
        // IsDefault makes Enter accept. IsCancel on the decline button makes Escape close the
        // dialog with a false result.
        var accept = new Button { Content = L.T("Принимаю"), Style = (Style)FindResource("Btn"), IsDefault = true };
        accept.Click += (_, _) => DialogResult = true;
        var decline = new Button { Content = L.T("Не принимаю — закрыть программу"), Style = (Style)FindResource("BtnGhost"),
            IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(accept);
        buttons.Children.Add(decline);
        // The buttons are docked to the bottom and added before the ScrollViewer, because a
        // DockPanel gives the remaining space to its last child.
        DockPanel.SetDock(buttons, Dock.Bottom);
        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = texts, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    static TextBlock Para(string text, string color) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = B(color), Margin = new Thickness(0, 0, 0, 10),
    };
}
