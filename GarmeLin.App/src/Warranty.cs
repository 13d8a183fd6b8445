namespace GarmeLin.App;

/// <summary>Страницы проверки гарантии на сайтах производителей (по серийному номеру).</summary>
internal static class Warranty
{
    // The maker name from WMI is matched by its start, e.g. "LENOVO", "Dell Inc.", "ASUSTeK COMPUTER INC.".
    private static readonly (string Maker, string Url)[] Pages =
    [
        ("Lenovo", "https://pcsupport.lenovo.com/warrantylookup"),
        ("Dell", "https://www.dell.com/support/home/"),
        ("HP", "https://support.hp.com/checkwarranty"),
        ("Hewlett-Packard", "https://support.hp.com/checkwarranty"),
        ("ASUS", "https://www.asus.com/support/warranty-status-inquiry/"),
        ("Acer", "https://www.acer.com/support"),
        ("Apple", "https://checkcoverage.apple.com/"),
        ("HUAWEI", "https://consumer.huawei.com/en/support/warranty-query/"),
        ("Micro-Star", "https://www.msi.com/support"),
    ];

    /// <summary>null — производитель не сообщается или его страницы в программе нет.</summary>
    public static string? PageFor(string? maker)
        => maker is null ? null
            : Pages.FirstOrDefault(p => maker.StartsWith(p.Maker, StringComparison.OrdinalIgnoreCase)).Url;
}
