namespace GarmeLin.Core;

/// <summary>Строка «было / стало» отчёта выдачи.</summary>
public sealed record DiffRow(string Section, string Title, string Before, string After);

/// <summary>Сравнение отчёта выдачи с отчётом приёмки того же компьютера.</summary>
public static class ReportDiff
{
    /// <summary>
    /// Итоги разделов, что изменились, и строки с оценкой, у которых сменилось значение или оценка.
    /// Строки без оценки (имена, номера, версии) не сравниваются: в копии сведений приёмки личные
    /// данные скрыты, и они «менялись» бы всегда.
    /// </summary>
    public static List<DiffRow> Compare(Report before, Report after)
    {
        var rows = new List<DiffRow>();
        foreach (var a in after.Sections)
        {
            var b = before.Sections.FirstOrDefault(s => s.Id == a.Id);
            if (b != null && b.Summary != a.Summary) rows.Add(new(a.Title, L.T("Итог"), b.Summary, a.Summary));
            var was = b != null ? Items(b) : new();
            foreach (var (key, now) in Items(a))
            {
                was.Remove(key, out var old);
                if (old != null && old.Value == now.Value && old.Grade == now.Grade) continue;
                if ((old?.Grade ?? Grade.None) == Grade.None && now.Grade == Grade.None) continue;
                rows.Add(new(a.Title, key[..key.LastIndexOf('|')], old?.Value ?? "—", now.Value));
            }
            foreach (var (key, old) in was)
                if (old.Grade != Grade.None) rows.Add(new(a.Title, key[..key.LastIndexOf('|')], old.Value, "—"));
        }
        return rows;
    }

    /// <summary>Строки раздела по ключу «группа · название|номер повтора».</summary>
    static Dictionary<string, Item> Items(Section s)
    {
        var d = new Dictionary<string, Item>();
        foreach (var (title, i) in s.Items.Select(i => (i.Title, i))
                     .Concat(s.Groups.SelectMany(g => g.Items.Select(i => (g.Title + " · " + i.Title, i)))))
        {
            int n = 0;
            while (!d.TryAdd(title + "|" + n, i)) n++;
        }
        return d;
    }
}
