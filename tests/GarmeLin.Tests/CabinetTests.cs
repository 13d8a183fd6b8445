/*
 * Exercises the offline signing cabinet, the client passport key, copying a client install, the
 * error log and the removal of old extraction folders. Each fact gets a fresh temporary folder
 * from TempFolder, the medium Here and the fixed UTC instant Now, so no result depends on the
 * clock.
 */
using System.Text;
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class CabinetTests : TempFolder
{
    static readonly DateTime Now = new(2026, 4, 1, 8, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void OfflineCabinetKeepsItsKeyBehindThePasswordAndIssuesNothingUnpaired()
    {
        // A fresh folder has no key, so no password unlocks it and Ready reports NoKey.
        var cab = OfflineCabinet.Open(_dir);
        Assert.False(cab.HasKey);
        Assert.False(cab.Unlock("any password"));
        Assert.Equal(CabinetRefusal.NoKey, cab.Ready(Here, Now));
        // A password this short is refused; once Create has made a key, a second Create throws.
        Assert.Throws<ArgumentException>(() => cab.Create("short"));
        var pub = cab.Create("correct horse");
        Assert.Throws<InvalidOperationException>(() => cab.Create("correct horse"));

        // Reopening reads the key back from disk, but the unlock is not kept: the new instance
        // starts locked.
        cab = OfflineCabinet.Open(_dir);
        Assert.Equal(pub, cab.PublicKey);
        Assert.False(cab.Unlocked);
        Assert.Equal(CabinetRefusal.Locked, cab.Issue("Master", "RU", Here.Id, "2026-12-31", Here, Now).Item1);
        Assert.False(cab.Unlock("wrong horse"));
        Assert.True(cab.Unlock("correct horse"));
        // Even when unlocked, the cabinet issues nothing for a medium that was never paired, and
        // the refusal records no event.
        var (refusal, issued) = cab.Issue("Master", "RU", Here.Id, "2026-12-31", Here, Now);
        Assert.Equal(CabinetRefusal.NotPaired, refusal);
        Assert.Null(issued);
        Assert.Empty(cab.Events);

        // A damaged file opens as an empty cabinet and is kept before a new key replaces it.
        File.WriteAllText(Path.Combine(_dir, OfflineCabinet.FolderName, OfflineCabinet.FileName), "{ damaged");
        // The damaged file opens as an empty cabinet; Create then keeps its text in the arhiv
        // subfolder instead of losing it.
        cab = OfflineCabinet.Open(_dir);
        Assert.False(cab.HasKey);
        cab.Create("another horse");
        Assert.Contains("{ damaged", Directory.GetFiles(Path.Combine(_dir, OfflineCabinet.FolderName, "arhiv")).Select(File.ReadAllText));
    }

    [Fact]
    public void ClientPassportMakesAndReloadsItsKey()
    {
        // Without a medium no passport is made and no file is written.
        Assert.Null(ClientPassport.For(_dir, null, Now));
        Assert.False(File.Exists(Path.Combine(_dir, ClientPassport.FileName)));

        var p = ClientPassport.For(_dir, Here, Now)!;
        Assert.True(MediumId.IsValid(p.Number));
        // A second call a day later loads the saved passport instead of making a new key.
        var again = ClientPassport.For(_dir, Here, Now.AddDays(1))!;
        Assert.Equal((p.Number, p.PrivateKey), (again.Number, again.PrivateKey));
        var data = Encoding.UTF8.GetBytes("otchet");
        // The signature verifies with the first passport's public key only for the bytes it was
        // made over.
        Assert.True(Licensing.VerifySig(data, again.Sign(data), p.PublicKey));
        Assert.False(Licensing.VerifySig(Encoding.UTF8.GetBytes("other"), again.Sign(data), p.PublicKey));

        // On another medium, or from a damaged file, a new passport is made.
        Assert.NotEqual(p.Number, ClientPassport.For(_dir, new MediumId("ZZZZZZZZZZZZZZZZ", false), Now)!.Number);
        // An unreadable passport file leads to a new passport, not to an error.
        File.WriteAllText(Path.Combine(_dir, ClientPassport.FileName), "{");
        Assert.NotNull(ClientPassport.For(_dir, Here, Now));
    }

    [Fact]
    public void ClientInstallCopiesWhatAClientNeeds()
    {
        var from = Directory.CreateDirectory(Path.Combine(_dir, "master")).FullName;
        var exe = Path.Combine(from, "GarmeLin.exe");
        File.WriteAllText(exe, "exe");
        Directory.CreateDirectory(Path.Combine(from, "data", "sub"));
        File.WriteAllText(Path.Combine(from, "data", "sub", "cpu.json"), "{}");
        Directory.CreateDirectory(Path.Combine(from, "licenses"));
        File.WriteAllText(Path.Combine(from, "licenses", "x.txt"), "x");
        Directory.CreateDirectory(Path.Combine(from, "zakazy"));
        File.WriteAllText(Path.Combine(from, "zakazy", "1.json"), "{}");
        var to = Path.Combine(_dir, "client");

        // Three files are copied: the exe, the nested data file and the licence text; the orders
        // folder stays behind.
        Assert.Equal(3, ClientInstall.Copy(from, exe, to, "abc2-def3-gh"));
        Assert.True(File.Exists(Path.Combine(to, "GarmeLin.exe")));
        Assert.True(File.Exists(Path.Combine(to, "data", "sub", "cpu.json")));
        Assert.True(File.Exists(Path.Combine(to, "licenses", "x.txt")));
        Assert.False(Directory.Exists(Path.Combine(to, "zakazy")));
        Assert.Equal("ABC2DEF3GH", ClientInstall.ReadInvite(to));
        // Installing into the source folder itself is refused.
        Assert.Throws<ArgumentException>(() => ClientInstall.Copy(from, exe, from, null));
    }

    [Fact]
    public void ErrorLogAppendsScrubbedEntriesAndHalvesPastItsCap()
    {
        var log = Path.Combine(_dir, ErrorLog.FileName);
        ErrorLog.Append(log, new IOException(@"C:\Users\master\Desktop\a.json"), "1.2.3", new DateTime(2026, 4, 1, 10, 5, 0));
        var text = File.ReadAllText(log);
        // An entry is time, version, then exception type and message, separated by bars; the
        // user's path becomes a placeholder, so the user name never appears.
        Assert.StartsWith("2026-04-01 10:05:00 | 1.2.3 | System.IO.IOException: <путь>", text);
        Assert.DoesNotContain("master", text);

        // With the log filled to its cap, the next append cuts it to about half and still keeps
        // the new entry.
        File.WriteAllText(log, new string('x', (int)ErrorLog.MaxBytes));
        ErrorLog.Append(log, new Exception("late"), "1.2.3", DateTime.Now);
        Assert.InRange(new FileInfo(log).Length, 1, ErrorLog.MaxBytes / 2 + 1000);
        Assert.Contains("late", File.ReadAllText(log));
    }

    [Fact]
    public void OldExtractionsGoButTheRunningOneStays()
    {
        foreach (var d in new[] { "a1", "b2", "c3" }) Directory.CreateDirectory(Path.Combine(_dir, d, "x"));
        Assert.Equal(0, TempCleanup.OldExtractions(_dir, null));
        Assert.Equal(3, Directory.GetDirectories(_dir).Length);
        // The running folder is recognised even with a trailing separator; the other two are
        // removed and counted.
        Assert.Equal(2, TempCleanup.OldExtractions(_dir, Path.Combine(_dir, "b2") + Path.DirectorySeparatorChar));
        Assert.Equal([Path.Combine(_dir, "b2")], Directory.GetDirectories(_dir));
        // A folder that does not exist gives 0 instead of throwing.
        Assert.Equal(0, TempCleanup.OldExtractions(Path.Combine(_dir, "none"), Path.Combine(_dir, "b2")));
    }
}
