using System.Management;

namespace GarmeLin.Core;

public static partial class Collector
{
    /// <summary>Один запрос из Queries; значения — строки через ToText.</summary>
    private static WmiResult QueryWmi(WmiQuery q)
    {
        var result = new WmiResult();
        try
        {
            using var s = new ManagementObjectSearcher(q.Ns,
                $"SELECT {q.Columns} FROM {q.Cls}" + (q.Where != null ? " WHERE " + q.Where : ""));
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    var row = new Dictionary<string, string>();
                    // Null values are left out, so Text.Get gives null for them.
                    foreach (var p in o.Properties)
                        if (ToText(p.Value) is { } v) row[p.Name] = v;
                    result.Rows.Add(row);
                }
        }
        // ManagementStatus names the failure ("AccessDenied", "InvalidClass"…); a query that fails
        // becomes an error of its class and does not stop the collection.
        catch (Exception ex)
        {
            return new WmiResult { Error = ex switch
            {
                ManagementException m => m.ErrorCode.ToString(),
                UnauthorizedAccessException => "AccessDenied",
                _ => ex.Message,
            } };
        }
        return result;
    }
}
