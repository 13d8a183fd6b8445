/*
 * Checks how item grades roll up into a section grade and how Report.Verdict picks its wording
 * from advice levels and bad sections. It, Sec and Adv build minimal items, sections and advice
 * with empty texts.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class GradeOrderTests
{
    static Item It(Grade g) => new("t", "v", Confidence.Measured, "h", g);

    static Section Sec(string title, params Grade[] grades)
    {
        var s = new Section { Id = title, Title = title, Help = "" };
        foreach (var g in grades) s.Items.Add(It(g));
        return s;
    }

    static Advice Adv(AdviceLevel level, string title) => new(level, title, "", "", "", Confidence.Measured);

    [Fact]
    public void SectionGradeIsTheWorstInsideTheCase()
    {
        var s = Sec("s");
        // An empty section grades None, and None items are skipped when the worst grade is taken.
        Assert.Equal(Grade.None, s.Grade);
        s.Items.Add(It(Grade.Good));
        s.Items.Add(It(Grade.None));
        s.Items.Add(It(Grade.Warning));
        Assert.Equal(Grade.Warning, s.Grade);
        // A fault seen only outside the case (an external monitor) does not grade the section.
        var outside = new Group { Title = "o", Outside = true };
        outside.Items.Add(It(Grade.Bad));
        s.Groups.Add(outside);
        Assert.Equal(Grade.Warning, s.Grade);
        var inside = new Group { Title = "i" };
        inside.Items.Add(It(Grade.Bad));
        s.Groups.Add(inside);
        // The same Bad item in an ordinary group does grade the section.
        Assert.Equal(Grade.Bad, s.Grade);
    }

    [Fact]
    public void VerdictPutsRequiredAdviceBeforeBadSections()
    {
        var r = new Report();
        r.Sections.Add(Sec("Диски", Grade.Bad, Grade.Good));
        r.Advice.Add(Adv(AdviceLevel.Recommended, "rec"));
        r.Advice.Add(Adv(AdviceLevel.Required, "req"));
        // Required advice leads the verdict, and the bad section is then not named.
        Assert.StartsWith("Требуется ремонт: req", r.Verdict);
        Assert.DoesNotContain("Диски", r.Verdict);
    }

    [Fact]
    public void VerdictNamesOnlySectionsGradedBad()
    {
        var r = new Report();
        r.Sections.Add(Sec("Батарея", Grade.Warning, Grade.Bad));
        r.Sections.Add(Sec("Сеть", Grade.Warning, Grade.Good));
        r.Advice.Add(Adv(AdviceLevel.Optional, "opt"));
        // Only a section holding a Bad item is named; Warning alone keeps a section out, and
        // Optional advice does not lead.
        Assert.StartsWith("Есть неисправности: Батарея —", r.Verdict);
        Assert.DoesNotContain("Сеть", r.Verdict);
    }

    [Fact]
    public void VerdictWithoutFaultsFollowsTheMildestAdvice()
    {
        var r = new Report { Kind = DeviceKind.Laptop };
        r.Sections.Add(Sec("Сеть", Grade.Warning, Grade.Good));
        r.Advice.Add(Adv(AdviceLevel.NotNeeded, "keep"));
        Assert.StartsWith("По результатам проверки неисправностей не найдено.", r.Verdict);
        r.Advice.Add(Adv(AdviceLevel.Optional, "opt"));
        // Each added advice moves the wording to the most urgent level present, and Kind Laptop
        // sets the device word.
        Assert.Equal("Ноутбук в порядке; есть что улучшить — см. «Советы».", r.Verdict);
        r.Advice.Add(Adv(AdviceLevel.Recommended, "rec"));
        Assert.Equal("Ноутбук работает. Желательно сделать: rec.", r.Verdict);
    }
}
