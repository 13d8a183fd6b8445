/*
 * Recognizes text on a label photo by running the built-in Windows OCR inside a separate Windows
 * PowerShell process and parsing what it prints. Run locates powershell.exe, passes the embedded
 * script as a command argument and the image's full path through the ANPD_OCR_FILE environment
 * variable, then waits up to 40 seconds. The script prints marker lines starting with '#' for the
 * language or an error, followed by one line per recognized text line, and Run splits these into a
 * Result. A missing PowerShell, a timeout or an exception during the run is reported through Error
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeLin.App;

/// <summary>
/// Распознавание текста с фото этикетки через системный OCR Windows 10/11 (WinRT Windows.Media.Ocr),
/// всё локально. Ожидание WinRT-операций выполняется в короткоживущем Windows PowerShell 5.1
/// через .AsTask().Wait(), отдельный процесс изолирует OCR от основного.
/// </summary>
internal static class StickerOcr
{
    /// <summary>
    /// Lines holds recognized text lines in output order; Language is the recognizer's language
    /// tag; Error is a short code or message, null on success.
    /// </summary>
    public sealed record Result(List<string> Lines, string? Language, string? Error);

    // Путь к файлу передаётся через переменную окружения, а не подставляется в текст скрипта.
    private const string Script = @"$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
$null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
function Wait($op, [Type]$t) { $task = $asTask.MakeGenericMethod($t).Invoke($null, @($op)); $task.Wait(); $task.Result }
$lang = $null
foreach ($tag in 'en-US', 'en-GB', 'de-DE', 'fr-FR') {
    $l = New-Object Windows.Globalization.Language $tag
    if ([Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($l)) { $lang = $l; break }
}
$engine = if ($lang) { [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($lang) } else { [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages() }
if ($engine -eq $null) { '#error no-engine'; exit }
$file = Wait ([Windows.Storage.StorageFile]::GetFileFromPathAsync($env:ANPD_OCR_FILE)) ([Windows.Storage.StorageFile])
$stream = Wait ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
$decoder = Wait ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
$bitmap = Wait ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
$result = Wait ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
[Console]::OutputEncoding = [Text.Encoding]::UTF8
'#lang ' + $engine.RecognizerLanguage.LanguageTag
foreach ($line in $result.Lines) { $line.Text }";

    /// <summary>
    /// The script picks the first supported language of en-US, en-GB, de-DE and fr-FR, otherwise
    /// the user profile languages, blocks on each WinRT async step through the single-parameter
    /// AsTask overload, and switches output to UTF-8 to match StandardOutputEncoding here.
    /// </summary>
    public static async Task<Result> Run(string imagePath)
    {
        string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        // Without the inbox Windows PowerShell 5.1 executable nothing is run.
        if (!File.Exists(exe)) return new Result(new List<string>(), null, "no-powershell");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // ArgumentList quotes each item, so the multi-line script reaches -Command as one
        // argument.
        foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-Command", Script }) psi.ArgumentList.Add(a);
        psi.Environment["ANPD_OCR_FILE"] = Path.GetFullPath(imagePath);
        try
        {
            using var p = Process.Start(psi)!;
            // One token limits both the exit wait and the stream reads to 40 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            // Both streams are read concurrently before waiting for exit, so a full pipe buffer
            // cannot stall the child.
            Task<string> outTask = p.StandardOutput.ReadToEndAsync(cts.Token);
            Task<string> errTask = p.StandardError.ReadToEndAsync(cts.Token);
            // On timeout the whole process tree is killed and the result carries "timeout".
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch { } return new Result(new List<string>(), null, "timeout"); }
            // Splitting on \n and trimming also removes the \r of CRLF output and drops blank
            // lines.
            var lines = (await outTask).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // "#lang en-US" yields Language "en-US", the text after the 6-character prefix, and
            // "#error no-engine" yields Error "no-engine"; all '#' lines are then removed, leaving
            // only OCR text.
            string? lang = lines.FirstOrDefault(l => l.StartsWith("#lang "))?.Substring(6);
            string? err = lines.FirstOrDefault(l => l.StartsWith("#error "))?.Substring(7);
            lines.RemoveAll(l => l.StartsWith('#'));
            // Neither marker appeared, so the script failed before printing: the first stderr
            // line, or "no-output" when stderr is empty, becomes the error.
            if (err == null && lang == null)
            {
                string e = (await errTask).Trim();
                err = e.Length > 0 ? e.Split('\n')[0] : "no-output";
            }
            return new Result(lines, lang, err);
        }
        catch (Exception ex) { return new Result(new List<string>(), null, ex.Message); }
    }
}
