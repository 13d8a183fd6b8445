namespace GarmeLin.Core;

public sealed record Item(string Title, string Value, Confidence Confidence, string Help,
    Grade Grade = Grade.None, string? Source = null);

public sealed class Section
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Help { get; init; }
    public string Summary { get; set; } = "";
    public List<Item> Items { get; } = new();
    public List<Group> Groups { get; } = new();
    /// <summary>Худшая оценка из сведений раздела (групп «снаружи корпуса» не считаются).</summary>
    public Grade Grade => Items.Concat(Groups.Where(g => !g.Outside).SelectMany(g => g.Items))
        .Select(i => i.Grade).DefaultIfEmpty(Grade.None).Max();
}

public sealed class Group
{
    public required string Title { get; init; }
    /// <summary>Сведения, снятые не с компьютера, а через интерфейсы вне корпуса — внешний монитор по DDC/CI.</summary>
    public bool Outside { get; init; }
    public List<Item> Items { get; } = new();
}

public sealed record Advice(AdviceLevel Level, string Title, string Now, string Suggestion,
    string Why, Confidence Confidence, string? Source = null, string? Warning = null);

public sealed class Report
{
    public bool IsAdmin { get; init; }
    public DateTime TakenAtUtc { get; init; }
    public double? BatteryWear { get; set; }
    public bool HeatSuspected { get; set; }
    public DeviceKind Kind { get; set; }
    public bool IsLaptop => Kind == DeviceKind.Laptop;
    public List<Section> Sections { get; } = new();
    public List<Advice> Advice { get; } = new();

    /// <summary>Короткое итоговое заключение — первое, что видит владелец: по найденным неисправностям и решениям «починить».</summary>
    public string Verdict
    {
        get
        {
            // Priority runs Required advice, then sections graded Bad, then Recommended, then
            // Optional; only the first branch that matches is used.
            var required = Advice.Where(a => a.Level == AdviceLevel.Required).Select(a => a.Title).ToList();
            var recommended = Advice.Where(a => a.Level == AdviceLevel.Recommended).Select(a => a.Title).ToList();
            // Section.Grade skips groups marked Outside, so a fault seen only on an external
            // monitor never lands here.
            var bad = Sections.Where(s => s.Grade == Grade.Bad).Select(s => s.Title).ToList();
            // At most three titles are named: five Required items show the first three, and
            // Recommended ones are only counted here.
            if (required.Count > 0)
                return L.T("Требуется ремонт: ") + string.Join("; ", required.Take(3)) +
                       (recommended.Count > 0 ? L.F(". Ещё желательно сделать: {0} — см. «Советы».", recommended.Count) : ".");
            if (bad.Count > 0)
                return L.F("Есть неисправности: {0} — подробности в этих разделах.", string.Join(", ", bad)) +
                       (recommended.Count > 0 ? " " + L.T("Желательно сделать: ") + string.Join("; ", recommended.Take(3)) + "." : "");
            if (recommended.Count > 0)
                return (IsLaptop ? L.T("Ноутбук работает. Желательно сделать: ") : L.T("Компьютер работает. Желательно сделать: "))
                       + string.Join("; ", recommended.Take(3)) + ".";
            if (Advice.Any(a => a.Level == AdviceLevel.Optional))
                return IsLaptop ? L.T("Ноутбук в порядке; есть что улучшить — см. «Советы».")
                                : L.T("Компьютер в порядке; есть что улучшить — см. «Советы».");
            // Reached only with no advice at all and no section graded Bad.
            return L.T("По результатам проверки неисправностей не найдено. Это не заменяет осмотр: вздутие батареи, разъёмы, петли и следы жидкости видны только глазами.");
        }
    }
}

/// <summary>Справочник модели: что за ПК и что в нём может быть припаяно.</summary>
public sealed class ModelSpec
{
    public string Family { get; set; } = "";
    public List<string> Match { get; set; } = new();
    public string? Maker { get; set; }
    public ModelMemory? Memory { get; set; }
    public ModelStorage? Storage { get; set; }
    public ModelBattery? Battery { get; set; }
    public ModelWifi? Wifi { get; set; }
    public string Source { get; set; } = "";
    public string Checked { get; set; } = "";
}
public sealed class ModelMemory
{
    public int? Slots { get; set; }
    /// <summary>Объём, спаянный намертво (вариант комплектации, не апгрейд): его модуля в слотах не будет.</summary>
    public List<int> SolderedGB { get; set; } = new();
    /// <summary>Поддерживаемый контроллером объём.</summary>
    public List<int> MaxGB { get; set; } = new();
    /// <summary>Тип памяти: DDR5/DDR4 (и LPDDR — спаянная).</summary>
    public string? Type { get; set; }
}
public sealed class ModelStorage
{
    public int? M2Slots { get; set; }
    /// <summary>Под какие формат устройств построены M.2-слоты: «2242», «2260», «2280», «2242 и 2280»…</summary>
    public List<LocalText> M2 { get; set; } = new();
    /// <summary>Допустимая толщина диска 2,5": «9,5 мм» / «7 мм».</summary>
    public string? Bay25 { get; set; }
}
/// <summary>Текст, зависящий от языка. В JSON задают одной строкой — её получают все языки без разбора;
/// объект с кодами языков — каждому языку свой текст; недостающий язык берётся из en, затем из ru.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(LocalTextConverter))]
public sealed class LocalText
{
    public Dictionary<string, string> ByLang { get; } = new();
    /// <summary>
    /// Lookup goes requested language, en, ru, then any stored text, else an empty string;
    /// plain-string text sits under "*" and so serves every language through the last step.
    /// </summary>
    public string For(string lang)
        => ByLang.TryGetValue(lang, out var v) ? v
           : ByLang.TryGetValue("en", out var en) ? en
           : ByLang.TryGetValue("ru", out var ru) ? ru : ByLang.Values.FirstOrDefault() ?? "";
    /// <summary>
    /// Follows L.Lang at call time, so the same object can print differently after a language
    /// change.
    /// </summary>
    public override string ToString() => For(L.Lang);
}
internal sealed class LocalTextConverter : System.Text.Json.Serialization.JsonConverter<LocalText>
{
    public override LocalText Read(ref System.Text.Json.Utf8JsonReader r, Type t, System.Text.Json.JsonSerializerOptions o)
    {
        var v = new LocalText();
        // A JSON string is kept under "*"; Write turns it back into a string only when "*" is the
        // sole key, so both shapes survive a round trip.
        if (r.TokenType == System.Text.Json.JsonTokenType.String) { v.ByLang["*"] = r.GetString() ?? ""; return v; }
        foreach (var (k, val) in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(ref r, o) ?? new())
            v.ByLang[k] = val;
        return v;
    }
    public override void Write(System.Text.Json.Utf8JsonWriter w, LocalText v, System.Text.Json.JsonSerializerOptions o)
    {
        if (v.ByLang.Count == 1 && v.ByLang.ContainsKey("*")) w.WriteStringValue(v.ByLang["*"]);
        else System.Text.Json.JsonSerializer.Serialize(w, v.ByLang, o);
    }
}
public sealed class ModelBattery
{
    public List<double> Wh { get; set; } = new();
    public List<string> Parts { get; set; } = new();
}
