/*
 * Exercises the order store on a fresh temporary folder: saving and reading back, password locking
 * across orders, trash and photos, taking orders to the trash and back, reminders for stale
 * orders, past-repair lookup by serial, zip backup and restore, and the printed intake blank.
 * Every test builds its orders with Sample, which fills each field the blank prints. Dispose
 * deletes the folder and everything in it.
 */
using System.IO.Compression;
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public sealed class OrderTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps test instances apart; xUnit creates a new instance for each
    /// test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "garmelin-orders-" + Guid.NewGuid().ToString("N"));
    readonly OrderStore _store;

    public OrderTests() => _store = OrderStore.Default(_dir);

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    static Order Sample(string number = "2026-0001") => new()
    {
        Number = number, CreatedUtc = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc),
        ClientName = "Анна <Ким>", ClientPhone = "+49 171 2345", Device = "ThinkPad T14", Serial = "PF-1234",
        Complaint = "Не включается", PriceLimit = 150m,
        Defects = { new Defect { Kind = "скол крышки", Where = "сзади" } },
    };

    [Fact]
    public void SavedOrdersReadBack()
    {
        var o = Sample();
        o.SetStatus(OrderStatus.Diagnosis, DateTime.UtcNow);
        _store.Save(o);
        // A second store opened on the same folder shows that the order was read from disk and not
        // from the memory of _store.
        var back = Assert.Single(OrderStore.Default(_dir).All());
        Assert.True(back.SameAs(o));
        // Trial.HasOrders looks at the same folder and sees the saved file.
        Assert.True(Trial.HasOrders(_dir));
    }

    [Fact]
    public void LockEncryptsAndPasswordUnlocks()
    {
        var photo = new byte[] { 0xFF, 0xD8, 1, 2, 3 };
        var o = Sample();
        o.Defects[0].Photos.Add(_store.AddPhoto(photo));
        _store.Save(o);
        var gone = Sample("2026-0002");
        _store.Save(gone);
        // The second order goes to the trash so the lock can be checked on trashed files too.
        _store.Move(gone, true);

        OrderLock.Enable(_store, "секрет");
        // Dropping the key acts like a fresh start: the files stay encrypted, and the store
        // reports Locked, lists nothing, returns no photo and refuses to save.
        _store.Key = null;
        Assert.StartsWith(OrderLock.Prefix, File.ReadAllText(Path.Combine(_store.Root, "2026-0001.json")));
        Assert.StartsWith(OrderLock.Prefix, File.ReadAllText(Path.Combine(_store.Trash, "2026-0002.json")));
        Assert.True(_store.Locked);
        Assert.Empty(_store.All());
        Assert.Null(_store.Photo(o.Defects[0].Photos[0]));
        Assert.Throws<InvalidOperationException>(() => _store.Save(o));

        // The lock file in the root checks the password: a wrong one gives null, the right one
        // gives a key that reopens orders, trash and photos.
        var lk = OrderLock.Load(_store.Root)!;
        Assert.Null(lk.Unlock("неверный"));
        _store.Key = lk.Unlock("секрет");
        Assert.False(_store.Locked);
        Assert.True(Assert.Single(_store.All()).SameAs(o));
        Assert.Single(_store.Deleted());
        Assert.Equal(photo, _store.Photo(o.Defects[0].Photos[0]));

        // Disabling rewrites the files as plain JSON, removes the lock file and leaves the photo
        // as a plain .jpg under foto.
        OrderLock.Disable(_store);
        Assert.StartsWith("{", File.ReadAllText(Path.Combine(_store.Trash, "2026-0002.json")));
        Assert.Null(OrderLock.Load(_store.Root));
        Assert.Equal(photo, File.ReadAllBytes(Path.Combine(_store.Root, "foto", o.Defects[0].Photos[0] + ".jpg")));
        Assert.Single(_store.All());
    }

    [Fact]
    public void TrashTakesOrdersOutAndBack()
    {
        var o = Sample();
        _store.Save(o);
        _store.Move(o, true);
        Assert.Empty(_store.All());
        Assert.Equal(o.Number, Assert.Single(_store.Deleted()).Number);
        _store.Save(o);
        // While a live file with the same number sits in the root, restoring from the trash throws
        // IOException rather than overwrite it; once that file is deleted, the restore succeeds.
        Assert.Throws<IOException>(() => _store.Move(o, false));
        File.Delete(Path.Combine(_store.Root, o.Number + ".json"));
        _store.Move(o, false);
        Assert.Single(_store.All());
        Assert.Empty(_store.Deleted());
    }

    [Fact]
    public void RemindersForStaleOpenOrders()
    {
        var now = new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc);
        Order At(string n, OrderStatus s, int daysAgo)
        {
            var o = Sample(n);
            o.SetStatus(s, now.AddDays(-daysAgo));
            return o;
        }
        // Trace: the Ready order (8 days old) and the InRepair order (4 days old) come back in
        // that order, and only the first is urgent; the Diagnosis order (1 day) and the Issued
        // order are left out.
        var r = OrderStore.Reminders([At("1", OrderStatus.Ready, 8), At("2", OrderStatus.InRepair, 4),
            At("3", OrderStatus.Diagnosis, 1), At("4", OrderStatus.Issued, 30)], now).ToList();
        Assert.Equal(["1", "2"], r.Select(x => x.Order.Number));
        Assert.Equal([true, false], r.Select(x => x.Urgent));
    }

    [Fact]
    public void PastRepairsWithinClaimMonths()
    {
        var now = new DateTime(2026, 5, 20, 12, 0, 0, DateTimeKind.Utc);
        var done = Sample();
        done.SetStatus(OrderStatus.Issued, now.AddMonths(-5));
        var open = Sample("2026-0002");
        open.SetStatus(OrderStatus.InRepair, now);

        // The serial matches despite case and surrounding spaces, and the open order is skipped.
        // Issued 5 months ago, the repair is within a 6-month claim but not a 3-month one, and 0
        // months gives no claim end date.
        var p = Assert.Single(OrderStore.PastRepairs([done, open], " pf-1234 ", 6, now));
        Assert.True(p.InClaim);
        Assert.False(Assert.Single(OrderStore.PastRepairs([done], "PF-1234", 3, now)).InClaim);
        Assert.Null(Assert.Single(OrderStore.PastRepairs([done], "PF-1234", 0, now)).ClaimUntil);
        Assert.Empty(OrderStore.PastRepairs([done], "OTHER", 6, now));
    }

    [Fact]
    public void BackupHoldsTheOrders()
    {
        _store.Save(Sample());
        // Auto writes a zip of the store's JSON files and returns its path; restoring it into an
        // empty store brings back the same client name.
        var zip = OrderBackup.Auto(_store, new DateTime(2026, 5, 20))!;
        using (var z = ZipFile.OpenRead(zip))
            Assert.Contains(z.Entries, e => e.FullName == "2026-0001.json");
        var other = new OrderStore(Path.Combine(_dir, "other"));
        OrderBackup.Restore(other, zip, DateTime.Now);
        Assert.Equal("Анна <Ким>", Assert.Single(other.All()).ClientName);
    }

    [Fact]
    public void IntakeBlankCarriesTheOrder()
    {
        // Null second argument and EUR as currency: the client name must come out HTML-escaped,
        // the defect as kind — place, and the price limit followed by the currency.
        var html = OrderHtml.Intake(Sample(), null, "EUR", new DateTime(2026, 5, 20, 10, 0, 0));
        Assert.Contains("2026-0001", html);
        Assert.Contains("Анна &lt;Ким&gt;", html);
        Assert.Contains("PF-1234", html);
        Assert.Contains("Не включается", html);
        Assert.Contains("скол крышки — сзади", html);
        Assert.Contains("150 EUR", html);
    }
}
