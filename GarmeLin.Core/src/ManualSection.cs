/*
 * Builds the manual-checks section. Each check that ManualChecks lists for the device kind is
 * shown with the technician's recorded result or as "not checked". Results come from the
 * snapshot's Manual map, keyed by check id. Each failed result also goes through AdviceFor, which
 * may add advice to the shared report. The summary prefers failures, then "none done", then a
 * count of checks done.
 */
namespace GarmeLin.Core;

/// <summary>Результаты ручных проверок — только то, что программа не может измерить сама.</summary>
internal static class ManualSection
{
    public static Section Build(Ctx c)
    {
        var s = new Section { Id = "manual", Title = L.T("Ручные проверки"),
            Help = L.T("То, что программа не может узнать сама: работают ли клавиши, динамики, разъёмы, нет ли битых пикселей, вздутия батареи и следов жидкости. Мастер проверяет и отмечает итог — он попадает в отчёт и в советы.") };
        // A null map is treated as empty, so every listed check shows "not checked".
        var done = c.S.Manual ?? [];
        var fails = new List<string>();
        var list = ManualChecks.For(c.Kind);
        foreach (var check in list)
        {
            // Recorded results whose id is not listed for this device kind are never shown here.
            if (done.TryGetValue(check.Id, out var res))
            {
                s.Items.Add(new Item(check.Title, res.Ok ? L.T("в порядке") : L.T("неисправно"), Confidence.Manual,
                    check.Help, res.Ok ? Grade.Good : Grade.Bad));
                if (!res.Ok)
                {
                    fails.Add(check.Title);
                    // A failed check whose id is not in AdviceFor's switch gets a Bad item but no
                    // advice.
                    if (AdviceFor(check) is { } adv) c.Report.Advice.Add(adv);
                }
            }
            else
                s.Items.Add(new Item(check.Title, L.T("не проверено"), Confidence.Manual, check.Help));
        }
        // Failures win over counts. "Not done" tests the whole map, so results recorded only for
        // unlisted ids give "0 of N". For example, 3 listed checks, 2 done and none failed give
        // "проверено 2 из 3".
        s.Summary = fails.Count > 0 ? L.T("неисправно: ") + string.Join(", ", fails)
                  : done.Count == 0 ? L.T("не проводились")
                  : L.F("проверено {0} из {1}", list.Count(x => done.ContainsKey(x.Id)), list.Count);
        return s;
    }

    /// <summary>
    /// Every manual advice shares the same subject, reason text, Manual confidence and no source;
    /// only level, title, suggestion and optional warning vary.
    /// </summary>
    private static Advice Adv(AdviceLevel level, string title, string suggestion, string? warning = null) =>
        new(level, title, L.T("отмечено мастером при проверке"), suggestion,
            L.T("Мастер отметил неисправность при ручной проверке."), Confidence.Manual, null, warning);

    /// <summary>
    /// Maps a failed check id to its advice: battery_swollen and liquid are Required, case is
    /// Optional, and the others are Recommended. Any other id yields null, so no advice is added.
    /// </summary>
    private static Advice? AdviceFor(ManualCheck check) => check.Id switch
    {
        "battery_swollen" => Adv(AdviceLevel.Required, L.T("Батарея вздута — заменить срочно"),
            L.T("Новая батарея по коду детали (раздел «Батарея») или из списка совместимых у производителя ноутбука. Вздутую батарею не заряжать и не прокалывать."),
            L.T("Вздутая батарея может загореться. Хранить и сдавать в утилизацию отдельно.")),
        "liquid" => Adv(AdviceLevel.Required, L.T("Следы жидкости — разобрать и очистить плату"),
            L.T("Отключить батарею, осмотреть плату и разъёмы на окисление, очистить изопропиловым спиртом. Детали менять только после очистки и повторной проверки."),
            L.T("После залития неисправности появляются не сразу — предупредите клиента.")),
        "screen" => Adv(AdviceLevel.Recommended, L.T("Дефект изображения — проверить шлейф, затем матрицу"),
            L.T("Если полосы или мерцание меняются при движении крышки — чаще виноват шлейф. Если дефект стоит на месте — замена матрицы по её коду (раздел «Экран»)."),
            L.T("Матрицу подбирают по коду, а не по диагонали: разъём, крепление и частота должны совпасть.")),
        "panel_physical" => Adv(AdviceLevel.Recommended, L.T("Матрица повреждена — замена по коду"),
            L.T("Матрица с тем же кодом (раздел «Экран») или совместимая по разъёму, креплению и частоте."), null),
        "keyboard" => Adv(AdviceLevel.Recommended, L.T("Клавиатура — не работают клавиши"),
            L.T("Сначала проверить шлейф клавиатуры и следы жидкости. Если не помогло — замена клавиатуры по коду детали для этой модели; раскладка (немецкая, английская и т. д.) должна совпасть."), null),
        "speakers" => Adv(AdviceLevel.Recommended, L.T("Динамик не работает"),
            L.T("Проверить звуковой драйвер и разъём динамика на плате; затем замена динамика по коду детали для этой модели."), null),
        "microphone" => Adv(AdviceLevel.Recommended, L.T("Микрофон не работает"),
            L.T("Проверить в настройках Windows доступ к микрофону и драйвер звука, затем шлейф микрофона (часто он идёт вместе с камерой)."), null),
        "psu" => Adv(AdviceLevel.Recommended, L.T("Блок питания — заменить"),
            L.T("Новый блок той же или большей мощности с теми же разъёмами (питание платы, процессора и видеокарты). У фирменных корпусов Dell, HP, Lenovo — только совместимый по форме и разъёмам, обычный может не встать."),
            L.T("С неисправным блоком питания компьютер подолгу не включать: он может повредить плату и диски.")),
        "front_panel" => Adv(AdviceLevel.Recommended, L.T("Передняя панель — кнопка или разъём не работает"),
            L.T("Проверить, подключены ли кабели передней панели к плате (по схеме в инструкции платы), затем сами разъёмы и кнопки."), null),
        "usb" => Adv(AdviceLevel.Recommended, L.T("Разъём USB не работает"),
            L.T("Осмотреть разъём на поломку и окисление. Ремонт — перепайка разъёма или замена платы разъёмов, если разъём стоит на отдельной плате."), null),
        "camera" => Adv(AdviceLevel.Recommended, L.T("Камера не работает"),
            L.T("Проверить шторку и кнопку отключения камеры, включение в BIOS и драйвер, затем шлейф камеры."), null),
        "touchpad" => Adv(AdviceLevel.Recommended, L.T("Тачпад неисправен"),
            L.T("Сначала исключить вздутую батарею под тачпадом. Затем проверить драйвер и шлейф; замена тачпада — по коду детали для этой модели."), null),
        "power_jack" => Adv(AdviceLevel.Recommended, L.T("Разъём питания — ремонт"),
            L.T("Проверить блок питания и кабель. Разъём бывает на отдельном кабеле (меняется целиком) или припаян к плате (перепайка)."), null),
        "hinges" => Adv(AdviceLevel.Recommended, L.T("Петли экрана — ремонт или замена"),
            L.T("Замена петель по коду детали для этой модели и ремонт креплений корпуса, пока трещина не пошла дальше."), null),
        "case" => Adv(AdviceLevel.Optional, L.T("Корпус повреждён"),
            L.T("Замена части корпуса по коду детали для этой модели, если клиент хочет."), null),
        "fan_noise" => Adv(AdviceLevel.Recommended, L.T("Вентилятор шумит — чистка или замена"),
            L.T("Почистить вентилятор и радиатор. Если шум остался — замена вентилятора по коду детали для этой модели."), null),
        _ => null
    };
}
