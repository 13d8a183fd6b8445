/*
 * Turns one check into trend lines for wear over time. Take reads the snapshot's battery report
 * and storage counters into a flat map keyed "device|metric", keeping only devices listed in
 * parts. Compute compares each current value with the earliest earlier sighting of the same serial
 * that holds the same key, and produces graded items and forecasts. AddToReport then attaches
 * those items to the report sections they name. Keys in Take's map must match the keys in
 * Sighting.Readings, or Compute finds no past value.
 */
namespace GarmeLin.Core;


/// <summary>Характеристика, которая ухудшается со временем.</summary>
public sealed record TrendItem(string SectionId, string Title, string Value, Grade Grade,
                               bool Estimate, string Help);

/// <summary>
/// Износ со временем: берём износ и наработку батареи и дисков, у которых известен
/// серийный номер, и сравниваем с первой проверкой того же устройства в истории.
/// </summary>
public static class Trends
{
    /// <summary>Износ батареи по оценке контроллера неточен на несколько пунктов.
    /// Отчёт «почти не изменилась» — только когда разница меньше этого порога.</summary>
    const double BatteryNoisePoints = 3;

    /// <summary>Прогноз по отрезку короче нескольких недель — обещание, а не расчёт.</summary>
    const double MinDaysForForecast = 60;

    /// <summary>Показатели износа этой проверки по ключу «устройство|показатель».</summary>
    public static Dictionary<string, double> Take(RawSnapshot s, Dictionary<string, PartPrint> parts,
                                                  string salt)
    {
        var d = new Dictionary<string, double>();

        // Only the first battery in the report is read, and only when both design and full
        // capacity are positive.
        if (parts.TryGetValue("battery", out var bat)
            && BatterySection.Parse(s.BatteryReportXml).FirstOrDefault() is { Design: > 0,
                                                                              Full: > 0 and { } full } b
            && !b.Relative)           //ненадёжной оценкой от Kernel батарею не считаем
        {
            d[$"battery:{bat.Hash}|full"] = full;
            // Design is stored with full capacity because Compute needs both to turn full capacity
            // into a wear percentage.
            if (b.Design is { } dd) d[$"battery:{bat.Hash}|design"] = dd;
            // Cycle counts of zero or less are left out, not stored as zero.
            if (b.Cycles is > 0 and { } c) d[$"battery:{bat.Hash}|cycles"] = c;
        }

        var counterRows = s.Get(@"root\Microsoft\Windows\Storage", "MSFT_StorageReliabilityCounter")?.Rows ?? [];
        foreach (var ph in s.Get(@"root\Microsoft\Windows\Storage", "MSFT_PhysicalDisk")?.Rows ?? [])
        {
            // Disks without a usable serial are skipped, because the history key is built from the
            // serial.
            if (Text.Get(ph, "SerialNumber") is not { } sn
                || Text.Get(ph, "BusType") == "7" || Text.Clean(sn) is null || sn == "СКРЫТО")
            { continue; }      //USB-носители в истории не ищем (как в сравнении устройств)

            // The salted hash keeps the serial itself out of the key. The same salt must be used
            // for every check, or keys never match earlier ones.
            string key = "disk:" + PartPrints.Hash(salt, sn);
            if (!parts.ContainsKey(key)) continue;

            // Counters are matched to the physical disk by DeviceId. A disk with no counter row
            // gets no entries at all, including hours.
            var counters = counterRows.FirstOrDefault(r => Text.Get(r, "DeviceId") == Text.Get(ph, "DeviceId"));
            if (counters == null) continue;

            if (Text.Int(Text.Get(ph, "MediaType")) == 4          //только SSD
                && Text.Int(Text.Get(counters, "Wear")) is { } wear) d[$"{key}|wear"] = wear;
            if (Text.Long(Text.Get(counters, "PowerOnHours")) is > 0 and { } h) d[$"{key}|hours"] = h;
            if (Text.Get(counters, "ReadErrorsUncorrected") != null
                || Text.Get(counters, "WriteErrorsUncorrected") != null)
            {
                // If only one of the two counters is present, the missing one counts as 0.
                d[$"{key}|errors"] = (Text.Long(Text.Get(counters, "ReadErrorsUncorrected")) ?? 0)
                                   + (Text.Long(Text.Get(counters, "WriteErrorsUncorrected")) ?? 0);
            }
        }
        return d;
    }

    public static List<TrendItem> Compute(IEnumerable<Sighting> history, string? serial,
                                          Dictionary<string, PartPrint> parts,
                                          Dictionary<string, double> now, DateTime nowUtc)
    {
        var res = new List<TrendItem>();
        if (serial is null) return res;

        // Only sightings of this serial strictly before nowUtc are used, sorted oldest first, so
        // FirstWith returns the earliest reading of a key.
        var mine = history.Where(h => h.Serial == serial && h.TimeUtc < nowUtc)
                          .OrderBy(h => h.TimeUtc).ToList();

        (DateTime when, double val)? FirstWith(string key)
            => mine.FirstOrDefault(h => h.Readings.ContainsKey(key)) is { } h
                ? (h.TimeUtc, h.Readings[key]) : null;

        //Износ батареи: полная/проектная сейчас против первой проверки этой батареи
        foreach (string key in now.Keys.Where(k => k.EndsWith("|full")))
        {
            string pref = key[..^"|full".Length];
            // Batteries without a positive design capacity are skipped, which keeps the division
            // below from failing.
            if (!now.TryGetValue(pref + "|design", out double design) || design <= 0) continue;
            if (FirstWith(key) is not var (when, was)) continue;

            // Past and current wear both use today's design value, and negative wear is clipped to
            // 0. For example, design 50000, first full 47000 and now 40000 give 6 % then 20 %, so
            // the delta is 14.
            double wearWas = Math.Max(0, (1 - was / design) * 100);
            double wearNow = Math.Max(0, (1 - now[key] / design) * 100);
            double delta = wearNow - wearWas;
            double days = (nowUtc - when).TotalDays;
            string date = Text.Date(when.ToLocalTime());

            // A change under 3 points in either direction yields one "barely changed" item with
            // Good. The continue below skips the forecast.
            if (Math.Abs(delta) < BatteryNoisePoints)
            {
                //контроллер сказал то же самое: используем как «та же батарея, не изменилась»
                res.Add(new TrendItem("battery", L.F("Износ с {0}", date),
                    L.F("почти не изменился ({0} % → {1} %)",
                        Text.Num(wearWas, "0"), Text.Num(wearNow, "0")),
                    Grade.Good, false,
                    L.T("Износ по оценке контроллера батареи на прошлой и этой проверке. "
                        + "Колебания в несколько процентов — обычная погрешность контроллера.")));
                continue;
            }

            // The item is graded Warning only if wear grew and is now at least 30 %. A drop in
            // wear is graded Good.
            res.Add(new TrendItem("battery", L.F("Износ с {0}", date),
                L.F("{0} % → {1} % (за {2} дн.)",
                    Text.Num(wearWas, "0"), Text.Num(wearNow, "0"), (int)days),
                delta > 0 && wearNow >= 30 ? Grade.Warning : Grade.Good, false,
                L.T("Износ по оценке контроллера батареи на первой проверке этой батареи и сейчас. "
                    + "Колебания в несколько процентов — обычная погрешность; "
                    + "если износ вдруг уменьшился, контроллер, вероятно, перекалибровался.")));

            // The forecast needs growth, at least 60 days between checks and current wear below 50
            // %. The delta > 0 check also keeps the rate below from being zero.
            if (delta > 0 && days >= MinDaysForForecast && wearNow < 50)
            {
                // The rate is wear points per 30.4-day month. From the example, 14 points over 120
                // days is about 3.55 a month, so (50 − 20) / 3.55 ≈ 8.5 months, which is graded
                // Good because it is not under 6.
                double months = (50 - wearNow) / (delta / (days / 30.4));
                res.Add(new TrendItem("battery", L.T("Прогноз"),
                    L.F("при таком темпе износ 50 % — примерно через {0} мес.",
                        Text.Num(Math.Max(1, months), "0")),
                    months < 6 ? Grade.Warning : Grade.Good, true,
                    L.T("Оценка: темп износа между проверками продолжен вперёд. При 50 % износа батарея держит вдвое меньше, чем новая. "
                        + "Точность зависит от того, как клиент пользуется компьютером.")));
            }
        }

        //Износ диска по оценке самого диска (Wear, доступен не всегда)
        foreach (string key in now.Keys.Where(k => k.EndsWith("|wear")))
        {
            if (FirstWith(key) is not var (when, was)) continue;
            double delta = now[key] - was;
            double days = (nowUtc - when).TotalDays;
            // The SSD item appears only if wear grew by at least 1 point over at least one day.
            // This also guarantees a nonzero rate for the forecast.
            if (delta < 1 || days < 1) continue;
            res.Add(new TrendItem("disks", L.F("Износ SSD с {0}", Text.Date(when.ToLocalTime())),
                L.F("{0} % → {1} % (за {2} дн.)", was, now[key], (int)days),
                now[key] >= 50 ? Grade.Warning : Grade.Good, false,
                L.T("Износ SSD по оценке самого диска на первой проверке этого диска и сейчас.")));
            if (days >= MinDaysForForecast && now[key] < 80)
            {
                // The forecast target is 80 %. For example, 10 % then 16 % over 180 days is about
                // 1.01 points a month, giving (80 − 16) / 1.01 ≈ 63 months.
                double months = (80 - now[key]) / (delta / (days / 30.4));
                res.Add(new TrendItem("disks", L.T("Прогноз SSD"),
                    L.F("при таком темпе износ 80 % — примерно через {0} мес.",
                        Text.Num(Math.Max(1, months), "0")),
                    months < 12 ? Grade.Warning : Grade.Good, true,
                    L.T("Оценка: темп износа SSD между проверками продолжен вперёд. " +
                        "На 80 % пора готовить замену и копию данных. " +
                        "Темп зависит от того, сколько клиент записывает на диск.")));
            }
        }

        //Ошибки диска: счётчик неисправимых ошибок чтения и записи
        foreach (string key in now.Keys.Where(k => k.EndsWith("|errors")))
        {
            if (FirstWith(key) is not var (when, was)) continue;
            // Only growth in the error count is reported, always as Bad. The same or a lower count
            // yields nothing.
            if (now[key] <= was) continue;
            res.Add(new TrendItem("disks", L.F("Ошибки диска с {0}", Text.Date(when.ToLocalTime())),
                L.F("стало больше: {0} → {1}", was, now[key]),
                Grade.Bad, false,
                L.T("Число неисправимых ошибок чтения и записи выросло после прошлой проверки этого диска. " +
                    "Диск продолжает портиться: копия данных и замена.")));
        }
        return res;
    }

    public static void AddToReport(Report r, List<TrendItem> items)
    {
        // Items are grouped by SectionId, and each section gets its own new group.
        foreach (IGrouping<string, TrendItem> grp in items.GroupBy(i => i.SectionId))
        {
            Section? sec = r.Sections.FirstOrDefault(s => s.Id == grp.Key);
            // Items whose section is not in the report are dropped without notice.
            if (sec == null) continue;

            // Each call adds a new group, so calling this twice adds the same items twice.
            var g = new Group { Title = L.T("Износ со временем") };
            foreach (TrendItem i in grp)
                g.Items.Add(new Item(i.Title, i.Value, i.Estimate ? Confidence.Estimate : Confidence.Measured,
                                     i.Help, i.Grade));
            sec.Groups.Add(g);
        }
    }
}
