using System.IO;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using GarmeLin.Core;

namespace GarmeLin.App;

/// <summary>
/// PDF из сохранённой страницы (отчёт, паспорт): встроенный браузер WebView2 открывает её
/// невидимо и печатает в PDF рядом с ней, под тем же именем.
/// </summary>
internal static class Pdf
{
    /// <summary>Возвращает путь к PDF. Без WebView2 или при сбое печати бросает исключение.</summary>
    public static async Task<string> Save(string htmlPath)
    {
        var pdf = Path.ChangeExtension(htmlPath, ".pdf");
        var env = await CoreWebView2Environment.CreateAsync(null, CabinetView.DataFolder());
        // The browser needs a parent window even while hidden; the main window serves.
        var controller = await env.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(Application.Current.MainWindow).Handle);
        try
        {
            controller.IsVisible = false;
            var web = controller.CoreWebView2;
            var loaded = new TaskCompletionSource<bool>();
            web.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            web.Navigate(new Uri(Path.GetFullPath(htmlPath)).AbsoluteUri);
            if (!await loaded.Task) throw new Problem(L.T("страница не открылась"));
            var settings = env.CreatePrintSettings();
            settings.ShouldPrintBackgrounds = true;
            if (!await web.PrintToPdfAsync(pdf, settings)) throw new Problem(L.T("браузер не смог напечатать страницу в PDF"));
            return pdf;
        }
        finally { controller.Close(); }
    }
}
