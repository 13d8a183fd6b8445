/*
 * Reads the Windows System event log for a fixed set of providers and event ids that point to
 * hardware, power or storage trouble, limited to the last 180 days, and flattens each record into
 * an EventInfo. Read runs one XPath query per entry in Queries, newest first, and hands each
 * record to ToInfo, which copies the id, UTC time and Data fields out of the event XML. A log or
 * provider that is missing or disabled is skipped, so the list just comes back shorter.
 */
using System.Xml.Linq;
using System.Diagnostics.Eventing.Reader;

namespace GarmeLin.Core;

/// <summary>Event ids that point to hardware or disk problems (the last 180 days).</summary>
public static class EventCollector
{
    public const int Days = 180;

    /// <summary>
    /// Ids is pasted after "EventID=" inside parentheses, so several ids are written as "7 or
    /// EventID=51 ..."; null keeps every event of that provider.
    /// </summary>
    private static readonly (string Provider, string? Ids)[] Queries =
    {
        ("Microsoft-Windows-WHEA-Logger", null),                 // hardware errors
        ("Microsoft-Windows-Kernel-Power","41"),                 // sudden shutdown
        ("Microsoft-Windows-Kernel-General","12"),                // Windows start
        ("Microsoft-Windows-WER-SystemErrorReporting","1001"),   // BSOD
        ("disk","7 or EventID=51 or EventID=153"),
        ("Ntfs","55"),                                            // corrupted file system
        ("stornvme","11 or EventID=129"),
        ("storahci","11 or EventID=129"),
    };

    private const int MaxPerQuery = 1000;

    public static List<EventInfo> Read()
    {
        var all = new List<EventInfo>();
        // timediff works in milliseconds: 180 × 86,400,000 = 15,552,000,000, beyond int range,
        // hence the double multiply and the long.
        long cutoff = (long)(Days * 86400000d);
        foreach (var (provider, ids) in Queries)
        {
            string filter = ids is null ? "" : $" and (EventID={ids})";
            string q = $"*[System[Provider[@Name='{provider}']{filter} and TimeCreated[timediff(@SystemTime) <= {cutoff}]]]";
            try
            {
                var query = new EventLogQuery("System", PathType.LogName, q) { ReverseDirection = true };
                using var reader = new EventLogReader(query);
                int count = 0;
                // Reads at most MaxPerQuery records: the next record is fetched only while count +
                // 1 is below the cap, so the 1000th record ends the loop with no extra read.
                for (var rec = reader.ReadEvent(); rec is not null && count < MaxPerQuery; count++)
                {
                    using (rec) all.Add(ToInfo(rec, provider));
                    rec = count + 1 < MaxPerQuery ? reader.ReadEvent() : null;
                }
            }
            catch (EventLogNotFoundException) { }
            catch (EventLogProviderDisabledException) { }
        }
        return all;
    }

    private static EventInfo ToInfo(EventRecord rec, string provider)
    {
        // TimeCreated can be null; DateTime.MinValue then marks an unknown time.
        var info = new EventInfo { Provider = provider, Id = rec.Id, TimeUtc = rec.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue };
        try
        {
            // Nameless Data elements get param1, param2, … numbered over all Data elements; values
            // are trimmed and cut to 200 characters, a repeated name overwrites the earlier value,
            // and unparsable XML still returns id and time.
            var xml = XElement.Parse(rec.ToXml());
            int n = 0;
            foreach (var d in xml.Descendants().Where(e => e.Name.LocalName == "Data"))
            {
                n++;
                string name = (string?)d.Attribute("Name") ?? "param" + n;
                string value = d.Value.Trim();
                if (value.Length > 200) value = value[..200];
                info.Data[name] = value;
            }
        }
        catch { }
        return info;
    }
}
