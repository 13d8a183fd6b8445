using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

/// <summary>L is one table for the whole process, so these run apart from every other test.</summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection { }

[Collection("Language")]
public class LanguageTests
{
    [Fact]
    public void ShippedTablesTranslateAndFallBackToEnglishThenRussian()
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        try
        {
            L.Use("de", data);
            Assert.Equal("Übersicht", L.T("Сводка"));
            Assert.Equal("Arbeitsspeicher", L.T("Память"));
            // Pulaar has no table of its own yet: English stands in, then the Russian key.
            L.Use("ff", data);
            Assert.Equal("Summary", L.T("Сводка"));
            Assert.Equal("нет такой строки", L.T("нет такой строки"));
        }
        finally { L.Use("ru", null); }
    }
}
