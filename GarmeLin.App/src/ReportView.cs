/*
 * Builds the WPF report page for one computer snapshot and wires its buttons to write HTML
 * reports, sale passports, load-test sheets, CSV tables and PDFs into the report store, mostly
 * under the folder for the computer's serial. The view choice and the visit stage live in static
 * fields that survive page rebuilds. Radio buttons change those fields, and the stage radios call
 * refresh so the page is rebuilt for the new stage. Condition photos and sticker readings are kept
 * in static dictionaries keyed by serial, with an empty string when there is no serial, so they
 * last until the program closes. Features.Allowed with the current mode decides which blocks
 * appear, and save errors go to one shared info text block instead of being thrown.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using GarmeLin.Core;

namespace GarmeLin.App;

internal static class ReportView
{
    /// <summary>
    /// Looks the key up in the application resources and casts the result to Brush once, so the
    /// returned brush does not follow later resource replacement. A key mapped to a non-brush value
    /// throws InvalidCastException.
    /// </summary>
    private static Brush B(string key) =>
        (Brush)Application.Current.Resources[key];

    /// <summary>
    /// analyze is a deferred call that each button handler invokes at click time, so a saved file
    /// reflects the data current at that moment. send is used only to deliver the proof payload,
    /// and masterInfo only backs the "more" button of the master-only notice.
    /// </summary>
    public static FrameworkElement Build(RawSnapshot snap, Func<Report> analyze,
        CpuDatabase cpuDb, WifiDatabase wifiDb, ModelDatabase models, string technician,
        Action refresh, Action<string, System.Text.Json.Nodes.JsonNode?>? send = null,
        AppMode mode = AppMode.Master, Action? masterInfo = null)
    {
        var store = ReportStore.Default(App.DataDir);
        // serial may be null. The helpers below map null to the empty-string key, and the timeline
        // falls back to an empty list.
        var serial = ReportStore.Serial(snap);
        var stages = Features.Allowed(Feature.IntakeHandover, mode);
        var edition = mode == AppMode.Client ? L.T("Клиентская версия")
                : mode == AppMode.TrialMaster ? L.T("Пробный месяц мастера")
                : null;
        // _stage is static and may still hold Intake or Handover from an earlier mode. Forcing
        // Check here keeps the handover comparison and the handover warning from running when
        // stages are not offered.
        if (!stages) _stage = VisitStage.Check;
        var root = new StackPanel { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Head(L.T("Отчёт"),
            L.T("Отчёт сохраняется страницей HTML: она открывается в браузере, её можно распечатать или сохранить " +
                "в PDF («Печать» → «Microsoft Print to PDF»). Отчёты одного компьютера лежат вместе в папке по его серийному номеру.")));

        root.Children.Add(Label(L.T("Вид отчёта"),
            L.T("Для клиента — просто: итог по разделам, что сделать и что менять не нужно, ручные проверки. " +
                "Для мастера — все строки с метками уверенности и источниками.")));
        // Index 0 is the client view, so picking the first radio sets _forClient to true and the
        // second sets it to false. No refresh is needed because the flag is read only when the
        // report is saved.
        root.Children.Add(Radios(new[] { (L.T("Для клиента"), _forClient), (L.T("Для мастера"), !_forClient) }, i => _forClient = i == 0));

        if (stages)
        {
            root.Children.Add(Label(L.T("Этап"),
                L.T("Приёмка — компьютер принят в ремонт. Выдача — компьютер отдаётся клиенту: отчёт сам сравнивается " +
                    "с последней приёмкой этого компьютера и показывает «было / стало». Проверка — без ремонта.")));
            // The handler casts the radio index straight to VisitStage, so the order of these
            // three items has to match the numeric values of Check, Intake and Handover.
            root.Children.Add(Radios(new[] { (L.T("Проверка"), _stage == VisitStage.Check),
                 (L.T("Приёмка в ремонт"), _stage == VisitStage.Intake),
                 (L.T("Выдача клиенту"), _stage == VisitStage.Handover) },
                i => { _stage = (VisitStage)i; refresh(); }));
        }
        else
            root.Children.Add(MasterOnly(L.T("Отчёты приёмки и выдачи, фото состояния, наклейка, паспорт для продажи, таблица проверок и шапка мастерской — функции мастера."), masterInfo));

        // The same text block receives error and status messages from every handler on the page,
        // including the PDF buttons in the history rows.
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("Muted"), Margin = new Thickness(0, 10, 0, 0), FontSize = 13 };

        var save = new Button { Content = L.T("Сохранить и открыть отчёт"), Style = (Style)Application.Current.FindResource("Btn"),
                                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
        // The handler analyzes the current snapshot, builds the handover comparison if needed,
        // fingerprints parts, renders HTML, saves it, optionally sends a proof, opens the file and
        // rebuilds the page. Any exception along the way stops the save and is reported in info.
        save.Click += (_, _) =>
        {
            try
            {
                var report = analyze();
                List<DiffRow>? diff = null;
                DateTime? diffSince = null;
                // A handover is compared against the latest intake of the same serial. If there is
                // no intake, or its snapshot cannot be loaded, diff and diffSince stay null and
                // the report is built without a before/after section.
                if (_stage == VisitStage.Handover)
                {
                    var last = store.LastIntake(serial);
                    if (last != null)
                    {
                        var before = ReportStore.LoadSnapshot(last);
                        if (before != null)
                        {
                            // The stored intake snapshot is analyzed again with the current
                            // databases rather than reusing an old report. That way both sides of
                            // the diff come from the same analysis rules.
                            var prev = Analyzer.Analyze(before, cpuDb, wifiDb, models);
                            diff = ReportDiff.Compare(prev, report);
                            diffSince = last.TimeUtc.ToLocalTime();
                        }
                    }
                }
                // d stays in UTC for the stored entry. The HTML receives its local-time form.
                var d = DateTime.UtcNow;
                // First throws InvalidOperationException when no section has Id "system". The
                // catch below turns that into the "not saved" message.
                var summary = report.Sections.First(s => s.Id == "system").Summary;
                var code = ReportStore.NewCode();
                var parts = PartPrints.Take(snap, store.Salt());
                List<string>? moved = null;
                // History is read before store.Save runs, so the part comparison uses the first
                // stored entry for this serial, not the report being created. If that entry has no
                // saved parts, moved stays null.
                var earlier = store.History(serial).FirstOrDefault();
                if (earlier != null && ReportStore.LoadParts(earlier) is { } before2)
                    moved = PartPrints.Compare(before2, parts);
                var s = App.Settings;
                var shop = ShopOf(mode);
                // A proof is produced only when the proof service is enabled and the mode allows
                // it. In that case the verify link for this code goes into the HTML and the
                // payload is sent after the save.
                var proof = ReportProof.Enabled && Features.Allowed(Feature.ReportProof, mode);
                var html = ReportHtml.Build(report, new ReportHtml.Options(
                    _forClient, _stage, technician, serial, d.ToLocalTime(), diff, diffSince, shop,
                    code, stages ? Photos(serial) : new List<string>(), PartChanges: moved,
                    VerifyUrl: proof ? ReportProof.Url(code) : null, Edition: edition));
                var entry = store.Save(snap, summary, _stage, html, d, code, parts);
                if (proof) send?.Invoke("proof", ReportProof.Payload(code, html, _stage, summary, s.WorkshopName));
                Ui.Open(entry.HtmlPath);
                // The page is rebuilt so the history list shows the entry that was just saved.
                refresh();
            }
            catch (Exception ex) { info.Text = L.T("Отчёт не сохранён: ") + Text.ErrorReason(ex); }
        };
        if (Features.Allowed(Feature.ConditionPhotos, mode))
            root.Children.Add(PhotoBlock(serial, refresh));
        if (Features.Allowed(Feature.Sticker, mode))
            root.Children.Add(StickerBlock(serial, snap, analyze));
        var passport = new Button { Content = L.T("Паспорт для продажи"), Style = (Style)Application.Current.FindResource("BtnGhost"),
                                    Margin = new Thickness(10, 14, 0, 0) };
        passport.Click += (_, _) =>
        {
            try { Ui.Open(SavePassport(snap, analyze)); }
            catch (Exception ex) { info.Text = L.T("Паспорт не сохранён: ") + Text.ErrorReason(ex); }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(save);
        var h1 = Ui.Help(L.T("Сохраняет отчёт выбранного вида в папку «otchety» рядом с программой и открывает его в " +
            "браузере — оттуда его можно распечатать или сохранить в PDF. Рядом сохраняется копия сведений без личных данных клиента."));
        h1.Margin = new Thickness(8, 20, 0, 0);
        actions.Children.Add(h1);
        if (Features.Allowed(Feature.Passport, mode))
        {
            actions.Children.Add(passport);
            var h2 = Ui.Help(L.T("Паспорт б/у компьютера для покупателя: итог по разделам, батарея и диски со всеми метками, следы замены и история деталей по проверкам в мастерской. " +
                "Сохраняется рядом с отчётами этого компьютера."));
            h2.Margin = new Thickness(8, 20, 0, 0);
            actions.Children.Add(h2);
        }
        root.Children.Add(actions);

        var loadRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var loadBtn = new Button { Content = L.T("Лист проверки под нагрузкой"), Style = (Style)Application.Current.FindResource("BtnGhost"),
                                   IsEnabled = snap.LoadTest != null };
        loadBtn.Click += (_, _) =>
        {
            try
            {
                var report = analyze();
                // The CPU name comes from the first Win32_Processor row. If that row is missing,
                // Find receives null and the base frequency passed to the sheet is null as well.
                var cpuRow = snap.Get("root\\cimv2", "Win32_Processor")?.Rows.FirstOrDefault();
                var pbase = cpuDb.Find(cpuRow == null ? null : Text.Get(cpuRow, "Name"))?.PBaseMHz;
                var html = LoadSheetHtml.Build(report, snap.LoadTest, pbase, serial, ShopOf(mode), DateTime.Now);
                var dir = store.FolderFor(serial);
                Directory.CreateDirectory(dir);
                // The name has minute resolution, so two sheets saved within the same minute
                // produce the same path.
                var path = Path.Combine(dir, $"nagruzka_{DateTime.Now:yyyy-MM-dd_HHmm}.html");
                SafeFile.WriteText(path, html);
                Ui.Open(path);
            }
            catch (Exception ex) { info.Text = L.T("Лист не сохранён: ") + Text.ErrorReason(ex); }
        };
        loadRow.Children.Add(loadBtn);
        var h3 = Ui.Help(L.T("Отдельная страница для клиента: итог проверки под нагрузкой, все замеры и график частоты процессора и температуры по секундам. Кнопка работает после «Проверки под нагрузкой» (кнопка вверху окна)."));
        h3.Margin = new Thickness(8, 9, 0, 0);
        loadRow.Children.Add(h3);
        root.Children.Add(loadRow);

        if (_stage == VisitStage.Handover && store.LastIntake(serial) == null)
            info!.Text = L.T("Приёмки этого компьютера нет — отчёт выдачи будет без сравнения «было / стало».");

        root.Children.Add(info);

        root.Children.Add(Head(L.T("История этого компьютера"),
            L.T("Все отчёты, сохранённые для компьютера с этим серийным номером, — новые сверху. Когда компьютер возвращается, здесь видно, что с ним делали раньше."),
            16, new Thickness(0, 26, 0, 8)));
        var history = store.History(serial);
        if (history.Count == 0)
            root.Children.Add(new TextBlock { Text = L.T("Отчётов для этого компьютера ещё нет."), Foreground = B("Muted") });
        // The Open and PDF buttons are enabled only if the stored HTML file still exists on disk
        // when the page is built.
        foreach (var h in history)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var local = h.TimeUtc.ToLocalTime();
            row.Children.Add(new TextBlock
            {
                Text = Text.Date(local) + " " + local.ToString("HH:mm") + " — " + ReportHtml.StageName(h.Stage) + (h.Code != null ? " · " + h.Code : ""),
                Width = 420, VerticalAlignment = VerticalAlignment.Center, FontSize = 14
            });
            var open = new Button { Content = L.T("Открыть"), Style = (Style)Application.Current.FindResource("BtnGhost"), IsEnabled = File.Exists(h.HtmlPath) };
            // Failures to open an old report are ignored without any message.
            open.Click += (_, _) => { try { Ui.Open(h.HtmlPath); } catch { } };
            row.Children.Add(open);
            var pdf = new Button { Content = "PDF", Style = (Style)Application.Current.FindResource("BtnGhost"), IsEnabled = File.Exists(h.HtmlPath),
                                   Margin = new Thickness(8, 0, 0, 0), ToolTip = L.T("Сохранить этот отчёт в PDF рядом с ним и открыть") };
            // SavePdf is async void and reports its progress and its failure through the shared
            // info block.
            pdf.Click += (_, _) => SavePdf(h.HtmlPath, info);
            row.Children.Add(pdf);
            root.Children.Add(row);
        }

        root.Children.Add(Head(L.T("Проверки и замены деталей"),
            L.T("Каждая проверка этого компьютера на этом рабочем месте — даже без сохранённого отчёта. " +
                "Рядом — что поменялось в деталях по сравнению с предыдущей проверкой: " +
                "по заводским номерам диска, памяти, батареи, матрицы, платы и сетевых карт."),
            16, new Thickness(0, 22, 0, 8)));
        // All checks are loaded once per page build. That list drives both the CSV export and this
        // computer's timeline.
        var allChecks = PartIndex.For(store).All();
        var allRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var allBtn = new Button { Content = L.T("Все проверки — таблица"), Style = (Style)Application.Current.FindResource("BtnGhost"),
                                  IsEnabled = allChecks.Count > 0 };
        allBtn.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = L.T("Сохранить таблицу проверок"),
                Filter = L.T("Таблица") + " (*.csv)|*.csv",
                FileName = $"proverki_{DateTime.Now:yyyy-MM-dd}.csv", InitialDirectory = store.Root
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var csv = OrderCsv.Checks(allChecks);
                // UTF8Encoding(true) writes a byte order mark ahead of the CSV text, so readers
                // can detect UTF-8 for the non-ASCII column text.
                SafeFile.WriteText(dlg.FileName, csv, new System.Text.UTF8Encoding(true));
                Ui.Open(dlg.FileName);
            }
            catch (Exception ex) { info!.Text = L.T("Таблица не сохранена: ") + Text.ErrorReason(ex); }
        };
        allRow.Children.Add(allBtn);
        allRow.Children.Add(Ui.Help(L.T("Все компьютеры, проверенные на этом рабочем месте, одной таблицей (файл CSV — открывается в Excel и LibreOffice): дата, время, модель, серийный номер и какие детали поменялись с прошлой проверки того же компьютера. Имён клиентов в ней нет.")));
        // The export row is always built but only added to the page when the checks table feature is
        // allowed.
        if (Features.Allowed(Feature.ChecksTable, mode)) root.Children.Add(allRow);

        // The timeline is read for this serial only. Without a serial it is empty and only the
        // placeholder text is shown.
        var timeline = serial != null ? PartIndex.Timeline(allChecks, serial) : new List<PartChanges>();
        if (timeline.Count == 0)
            root.Children.Add(new TextBlock { Text = L.T("Проверок этого компьютера ещё не запомнено."), Foreground = B("Muted") });
        // At most 30 checks are listed.
        foreach (var row in timeline.Take(30))
        {
            var local = row.TimeUtc.ToLocalTime();
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3), FontSize = 14 };
            tb.Inlines.Add(new Run(Text.Date(local) + " " + local.ToString("HH:mm") + " — "));
            // The last timeline element is shown as the first check, which treats the list as
            // newest first. Other rows show "same parts" when they have no changes, otherwise
            // their changes joined with "; ". The match uses reference equality with timeline[^1].
            tb.Inlines.Add(row == timeline[^1]
                ? new Run(L.T("первая проверка")) { Foreground = B("Muted") }
                : row.Changes.Count == 0
                    ? new Run(L.T("детали те же")) { Foreground = B("Good") }
                    : new Run(string.Join("; ", row.Changes)) { Foreground = B("Warn") });
            root.Children.Add(tb);
        }

        root.Children.Add(Ui.FolderLine(L.T("Папка отчётов: ") + store.Root,
            L.T("Сюда сохраняются отчёты, паспорта и наклейки — по папке на каждый компьютер (по серийному номеру). " +
                "Открыть её можно в Проводнике по этому пути. Папку не переименовывайте: по ней программа находит прошлые проверки."),
            new Thickness(0, 10, 0, 0)));
        return root;
    }

    /// <summary>
    /// The workshop header is filled from settings only when the mode allows the workshop feature.
    /// Otherwise all four fields are null.
    /// </summary>
    private static ReportHtml.Workshop ShopOf(AppMode mode)
    {
        var s = App.Settings;
        return Features.Allowed(Feature.Workshop, mode)
            ? new(s.WorkshopName, s.WorkshopAddress, s.WorkshopContact, s.WorkshopLogo)
            : new((string?)null, null, null, null);
    }

    /// <summary>Пометка «эта кнопка видна дальше»: заметная строка, но не блокирующая окно.</summary>
    internal static FrameworkElement MasterOnly(string text, Action? open)
    {
        var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 4) };
        var icon = Brand.Glyph(Brand.NavGlyph("gate"), 14);
        // SetResourceReference keeps the icon colour linked to the resource, unlike B, which
        // copies the brush once.
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        icon.Margin = new Thickness(0, 0, 8, 0);
        wrap.Children.Add(icon);
        wrap.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
            Foreground = B("Muted"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center
        });
        // The "more" button is added only when a callback is supplied.
        if (open != null)
        {
            var btn = new Button { Content = L.T("Подробнее"), Style = (Style)Application.Current.FindResource("BtnGhost"),
                                   Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            btn.Click += (_, _) => open();
            wrap.Children.Add(btn);
        }
        return wrap;
    }

    // фото состояния, пока программа открыта (к отчёту)
    private static readonly Dictionary<string, List<string>> _photos = new();
    /// <summary>
    /// Static, so the chosen stage survives refresh-driven rebuilds. It defaults to Check.
    /// </summary>
    private static Core.VisitStage _stage = Core.VisitStage.Check;

    /// <summary>
    /// Returns the stored list itself when one exists. Otherwise it returns a fresh empty list that
    /// is not stored, so adding to it has no effect.
    /// </summary>
    private static List<string> Photos(string? serial) =>
        _photos.TryGetValue(serial ?? "", out var v) ? v : new();

    private static FrameworkElement PhotoBlock(string? serial, Action refresh)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        wrap.Children.Add(Label(L.T("Фото состояния"),
            L.T("Фото корпуса, экрана и повреждений при приёме — попадут в отчёт. Снимите телефоном и перенесите на компьютер, " +
                "либо выберите готовые файлы. Фото остаются только в отчёте на этом компьютере и никуда не отправляются.")));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The count is captured at build time. The add and clear handlers call refresh so a new
        // block shows the updated number.
        var n = Photos(serial).Count;
        var add = new Button { Content = L.T("Добавить фото"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };
        add.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Фото") + " (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            // The list is created on the first add for a serial and stored under the same key that
            // Photos reads.
            if (!_photos.TryGetValue(serial ?? "", out var list)) _photos[serial ?? ""] = list = new();
            foreach (var f in dlg.FileNames)
            {
                var uri = ToDataUri(f);
                // Files that cannot be decoded are skipped without a message.
                if (uri != null) list.Add(uri);
            }
            refresh();
        };
        row.Children.Add(add);
        if (n > 0)
        {
            var clear = new Button { Content = L.T("Убрать фото"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };
            clear.Click += (_, _) => { _photos.Remove(serial ?? ""); refresh(); };
            row.Children.Add(clear);
        }
        row.Children.Add(new TextBlock { Text = L.F("добавлено фото: {0}", n), VerticalAlignment = VerticalAlignment.Center, Foreground = B("Muted") });
        wrap.Children.Add(row);
        return wrap;
    }

    // наклейки с найденными кодами, пока программа открыта
    private static readonly Dictionary<string, (List<StickerFinding> found, List<string> lines)> _stickers = new();

    /// <summary>Запоминает прочитанную наклейку этого компьютера.</summary>
    internal static void SeedSticker(RawSnapshot snap, List<string> lines, string? boardSerial) =>
        _stickers[ReportStore.Serial(snap) ?? ""] =
            (StickerText.Analyze(lines, boardSerial, "Acer Nitro AN517-55"), lines);

    /// <summary>
    /// Shows the label-reading block. A stored reading for this serial is displayed at once, and a
    /// new reading replaces it both on screen and in _stickers.
    /// </summary>
    private static FrameworkElement StickerBlock(string? serial, RawSnapshot snap, Func<Report> analyze)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        wrap.Children.Add(Label(L.T("Наклейка с фото"),
            Device.Of(snap).Kind == DeviceKind.Laptop
                ? L.T("Программа читает текст с фото наклейки на дне ноутбука (средствами Windows, без интернета) и сверяет " +
                      "серийный номер на наклейке с номером, записанным в плате. Не совпал — плату могли менять, или наклейка " +
                      "от другого корпуса. Распознавание путает похожие знаки (O и 0, I и 1), поэтому всё найденное сверьте глазами.")
                : L.T("Программа читает текст с фото наклейки на корпусе компьютера (средствами Windows, без интернета) и сверяет " +
                      "серийный номер на наклейке с номером, записанным в плате. Не совпал — плату могли менять, или наклейка " +
                      "от другого корпуса. Распознавание путает похожие знаки (O и 0, I и 1), поэтому всё найденное сверьте глазами.")));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var btn = new Button { Content = L.T("Прочитать наклейку"), Style = (Style)Application.Current.FindResource("BtnGhost"), Margin = new Thickness(0, 0, 8, 0) };
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        row.Children.Add(btn);
        row.Children.Add(status);
        wrap.Children.Add(row);
        var results = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        wrap.Children.Add(results);

        // Rebuilds the results panel from scratch each time. A hint is shown when nothing was
        // found, one line per finding follows, and an expander holds all recognised lines when
        // there are any.
        void Show((List<StickerFinding> found, List<string> lines) r)
        {
            results.Children.Clear();
            if (r.found.Count == 0)
                results.Children.Add(new TextBlock { Text = L.T("Серийный номер и коды на фото не найдены. Снимите наклейку крупнее, ровно и без бликов."), Foreground = B("Muted"), TextWrapping = TextWrapping.Wrap });
            foreach (var f in r.found)
            {
                // Same is shown in the good colour, Different in the warning colour, and any other
                // match value as a muted "check by eye" note.
                var (text, brush) = f.Match switch
                {
                    StickerMatch.Same => (L.T("совпадает с платой"), B("Good")),
                    StickerMatch.Different => (L.T("НЕ совпадает с номером в плате — сверьте глазами: если наклейка действительно другая, плату могли менять или наклейка от другого корпуса"), B("Warn")),
                    _ => (L.T("прочитано с фото — сверьте глазами"), B("Muted")),
                };
                results.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2), FontSize = 14,
                    Inlines =
                    {
                        new Run(f.Label + ": ") { Foreground = B("Muted") },
                        new Run(f.Value) { FontWeight = FontWeights.SemiBold },
                        new Run(" — " + text) { Foreground = brush },
                    }
                });
            }
            if (r.lines.Count > 0)
                results.Children.Add(new Expander
                {
                    Header = L.F("весь распознанный текст, строк: {0}", r.lines.Count),
                    Foreground = B("Muted"), Margin = new Thickness(0, 4, 0, 0),
                    Content = new TextBox
                    {
                        Text = string.Join(Environment.NewLine, r.lines), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Background = B("Panel"), Foreground = B("Fg"), BorderBrush = B("Border")
                    }
                });
        }

        if (_stickers.TryGetValue(serial ?? "", out var seeded)) Show(seeded);
        btn.Click += async (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L.T("Фото") + " (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
            if (dlg.ShowDialog() != true) return;
            // The button stays disabled while recognition runs, so a second file cannot start an
            // overlapping run. It is re-enabled before the error check, so it becomes usable again
            // even after a failure.
            btn.IsEnabled = false;
            status.Text = L.T("Распознаю текст…");
            var r = await StickerOcr.Run(dlg.FileName);
            btn.IsEnabled = true;
            if (r.Error != null)
            {
                // The "no-engine" error gets instructions for installing text recognition. Every
                // other error gets a retake-the-photo hint.
                status.Text = r.Error == "no-engine"
                    ? L.T("В Windows не установлено распознавание текста ни для одного языка. Его можно добавить: Параметры → Время и язык → Язык → английский → «Распознавание текста».")
                    : L.T("Не удалось распознать текст наклейки. Сфотографируйте её ближе и при хорошем свете или введите номер вручную.");
                return;
            }
            status.Text = "";
            // FirstOrDefault makes the model null when there is no "system" section, instead of
            // throwing.
            var model = analyze().Sections.FirstOrDefault(s => s.Id == "system")?.Summary;
            // The recognised lines are checked against the serial read from this snapshot.
            var res = (StickerText.Analyze(r.Lines, ReportStore.Serial(snap), model), r.Lines);
            _stickers[serial ?? ""] = res;
            Show(res);
        };
        return wrap;
    }

    /// <summary>
    /// Loads an image, scales it down and returns it as a JPEG data URI that can be embedded in the
    /// report HTML, or null on any failure.
    /// </summary>
    private static string? ToDataUri(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the source file is not held open
            // after this method returns.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path);
            // Setting only the width keeps the aspect ratio. For example, a 4000×3000 photo is
            // decoded as 1400×1050 before JPEG encoding at quality 82.
            img.DecodePixelWidth = 1400;
            img.EndInit();
            var enc = new JpegBitmapEncoder { QualityLevel = 82 };
            enc.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the sale passport into the serial's folder and returns its path. It uses the full
    /// part timeline, with no 30-row cap, and a new code for each call. Exceptions reach the
    /// caller.
    /// </summary>
    public static string SavePassport(RawSnapshot snap, Func<Report> analyze)
    {
        var store = ReportStore.Default(App.DataDir);
        var serial = ReportStore.Serial(snap);
        var report = analyze();
        var s = App.Settings;
        var timeline = serial != null ? PartIndex.Timeline(PartIndex.For(store).All(), serial) : new List<PartChanges>();
        var html = PassportHtml.Build(report, serial, timeline,
            new(s.WorkshopName, s.WorkshopAddress, s.WorkshopContact, s.WorkshopLogo), DateTime.Now, ReportStore.NewCode(),
            Purchase.Evaluate(report, snap, PurchaseView.Looks));
        var dir = store.FolderFor(serial);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"pasport_{DateTime.Now:yyyy-MM-dd_HHmm}.html");
        SafeFile.WriteText(path, html);
        return path;
    }

    /// <summary>
    /// File names are fixed per size, so a new label replaces the previous one of the same size.
    /// Any size other than A4 is written under the 62 mm name.
    /// </summary>
    public static string SaveLabel(RawSnapshot snap, Func<Report> analyze, LabelSize size)
    {
        var store = ReportStore.Default(App.DataDir);
        var serial = ReportStore.Serial(snap);
        var report = analyze();
        var s = App.Settings;
        var html = LabelHtml.Build(report, Purchase.Evaluate(report, snap, PurchaseView.Looks), serial,
            new(s.WorkshopName, s.WorkshopAddress, s.WorkshopContact, s.WorkshopLogo), DateTime.Now, size);
        var dir = store.FolderFor(serial);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, size == LabelSize.A4 ? "naklejka_a4.html" : "naklejka_62mm.html");
        SafeFile.WriteText(path, html);
        return path;
    }

    /// <summary>
    /// The htmlPath parameter is the path of a saved HTML file. Progress and errors are written to
    /// status and are not rethrown.
    /// </summary>
    public static async void SavePdf(string htmlPath, TextBlock status)
    {
        try
        {
            status.Text = L.T("Сохраняю PDF…");
            // Pdf.Save returns the path of the written PDF, which is shown in status and then
            // opened.
            var pdf = await Pdf.Save(htmlPath);
            status.Text = L.T("PDF сохранён: ") + pdf;
            Ui.Open(pdf);
        }
        catch (Exception ex)
        {
            status.Text = L.T("PDF не сохранён: ") + Text.ErrorReason(ex);
        }
    }

    /// <summary>
    /// The help icon's top margin depends on the heading size. The default 22 gives 7, while the 16
    /// used for section headings gives 3.
    /// </summary>
    private static FrameworkElement Head(string text, string help, double size = 22, Thickness? margin = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin ?? new Thickness(0, 0, 0, 12) };
        row.Children.Add(new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold });
        var h = Ui.Help(help);
        h.Margin = new Thickness(10, size > 20 ? 7 : 3, 0, 0);
        row.Children.Add(h);
        return row;
    }

    private static FrameworkElement Label(string text, string help)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 4) };
        row.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.SemiBold });
        row.Children.Add(Ui.Help(help));
        return row;
    }

    /// <summary>
    /// Static and true by default, so the client view is preselected and the choice persists across
    /// page rebuilds.
    /// </summary>
    private static bool _forClient = true;

    /// <summary>
    /// Each item is a label with its initial checked state. pick receives the index of the radio
    /// that becomes checked.
    /// </summary>
    private static FrameworkElement Radios((string, bool)[] items, Action<int> pick)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < items.Length; i++)
        {
            // The copy gives each handler its own index. Capturing i directly would make every
            // handler see the loop's final value, items.Length.
            int idx = i;
            var rb = new RadioButton { Content = items[i].Item1, IsChecked = items[i].Item2,
                                      FontSize = 14, Foreground = B("Fg"), Margin = new Thickness(0, 0, 18, 0),
                                      VerticalContentAlignment = VerticalAlignment.Center };
            // The handler is attached after IsChecked is set in the initializer, so building the
            // row does not call pick.
            rb.Checked += (_, _) => pick(idx);
            row.Children.Add(rb);
        }
        return row;
    }
}
