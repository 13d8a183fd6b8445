/*
 * Tests licence import, the trial clock and the feature rules built on it. TempFolder gives every
 * test instance a new folder under the system temp path and deletes it with its contents on
 * Dispose, so no file carries over between facts; Here is the fixed medium used as this machine's.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

/// <summary>A fresh folder for each test, and this medium.</summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// The folder is made when the instance is constructed, and a GUID without dashes keeps the
    /// names from clashing.
    /// </summary>
    protected readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gl-" + Guid.NewGuid().ToString("N"))).FullName;
    protected static readonly MediumId Here = new("23456789ABCDEFGH", false);

    public void Dispose() => Directory.Delete(_dir, true);
}

public class LicenceTests : TempFolder
{
    static Dictionary<string, string> Contents(string dir)
        => Directory.GetFiles(dir).ToDictionary(Path.GetFileName, File.ReadAllText)!;

    [Fact]
    public void ImportRefusesWhatDoesNotVerifyAndLeavesTheFolder()
    {
        var app = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        var from = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        File.WriteAllText(Path.Combine(app, Licensing.FileName), "old licence");
        var before = Contents(app);

        // A licence whose signature does not verify with the program's key; its renewal comes along.
        var lic = Path.Combine(from, Licensing.FileName);
        File.WriteAllText(lic, """{"Info":{"Licensee":"Master","Country":"RU","Kind":"sub","Issued":"2026-01-01","Id":"x-1"},"Signature":"AAAA"}""");
        var ext = Path.Combine(from, LicenseLocal.ExtensionFile);
        File.WriteAllText(ext, """{"LicenseId":"x-1","ValidUntil":"2099-01-01","Signature":"AAAA"}""");
        // Both files are refused together, and the app folder with its old licence keeps exactly
        // the same text.
        Assert.Equal(ImportResult.BadLicense, LicenseImport.Import([lic], app, Here));
        Assert.Equal(before, Contents(app));

        // A renewal alone is checked against the installed licence, which does not verify either.
        Assert.Equal(ImportResult.Nothing, LicenseImport.Import([ext], app, Here));
        // A path that does not exist gives Nothing, not an error.
        Assert.Equal(ImportResult.Nothing, LicenseImport.Import([Path.Combine(from, "missing.lic")], app, Here));
        Assert.Equal(before, Contents(app));
    }

    [Fact]
    public void TrialBeginsOnceAndTheServerCanOnlyMoveItEarlier()
    {
        var local = new LicenseLocal();
        var day1 = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        // Started gives null until Begin records a start for this medium.
        Assert.Null(Trial.Started(local, Here.Id, day1));
        Assert.Equal(day1, Trial.Begin(local, Here.Id, day1));
        // A server start later than the stored one is ignored; an earlier one replaces it, and
        // Started then reports it.
        Assert.Equal(day1, Trial.Begin(local, Here.Id, day1.AddDays(5), serverStartUtc: day1.AddDays(2)));
        Assert.Equal(day1.AddDays(-3), Trial.Begin(local, Here.Id, day1.AddDays(5), serverStartUtc: day1.AddDays(-3)));
        Assert.Equal(day1.AddDays(-3), Trial.Started(local, Here.Id, day1)!.StartUtc);
        // The start is kept per medium id, so another medium has none.
        Assert.Null(Trial.Started(local, "ANOTHERMEDIUM234", day1));
    }

    [Fact]
    public void TrialGivesThirtyDaysOfMasterFeaturesThenClient()
    {
        var start = new DateTime(2026, 3, 1, 23, 0, 0, DateTimeKind.Utc);
        // At 28 days 13 hours after the start one day is left; at 29 days 1 hour the trial is
        // over, so the thirty days are not full 24-hour spans from the start hour.
        var last = Trial.Evaluate(start, new DateTime(2026, 3, 30, 12, 0, 0, DateTimeKind.Utc));
        Assert.True(last.Active);
        Assert.Equal(1, last.DaysLeft);
        Assert.Equal(AppMode.TrialMaster, Features.ModeOf(true, last));
        Assert.True(Features.Allowed(Feature.Purchase, AppMode.TrialMaster));
        Assert.False(Features.Allowed(Feature.ReportProof, AppMode.TrialMaster));

        var over = Trial.Evaluate(start, new DateTime(2026, 3, 31, 0, 0, 0, DateTimeKind.Utc));
        Assert.False(over.Active);
        Assert.Equal(0, over.DaysLeft);
        Assert.Equal(AppMode.Client, Features.ModeOf(true, over));
        // Having no trial at all also means Client mode.
        Assert.Equal(AppMode.Client, Features.ModeOf(true, null));
        Assert.False(Features.Allowed(Feature.Purchase, AppMode.Client));
        // A client keeps only the orders it already has.
        Assert.False(Features.Allowed(Feature.Orders, AppMode.Client));
        Assert.True(Features.Allowed(Feature.Orders, AppMode.Client, hasOwnOrders: true));
    }

    [Fact]
    public void TrialAppliesWithoutALicenceOrOnAnotherMedium()
    {
        // With no licence the trial applies to this medium, but not when closed is set, for a null
        // medium, or after a bad signature.
        Assert.True(Trial.Applies(LicenseState.Missing, null, Here));
        Assert.False(Trial.Applies(LicenseState.Missing, null, Here, closed: true));
        Assert.False(Trial.Applies(LicenseState.Missing, null, null!));
        Assert.False(Trial.Applies(LicenseState.BadSignature, null, Here));
        var other = new LicenseInfo { Medium = "ZZZZZZZZZZZZZZZZ" };
        // A valid licence for another medium leaves the trial on; for this medium it applies only
        // with notSeat.
        Assert.True(Trial.Applies(LicenseState.Valid, other, Here));
        var own = new LicenseInfo { Medium = Here.Id };
        Assert.False(Trial.Applies(LicenseState.Valid, own, Here));
        Assert.True(Trial.Applies(LicenseState.Valid, own, Here, notSeat: true));
    }

    [Fact]
    public void OwnsDataGoesToTheKnownOwnerElseToTheFullProgram()
    {
        // A known owner gets the data only if it matches; with no owner the full program owns it,
        // and the trial does only while the base holds no data.
        Assert.True(Trial.OwnsData("A", "A", trial: true, baseHasData: true));
        Assert.False(Trial.OwnsData("B", "A", trial: false, baseHasData: false));
        Assert.True(Trial.OwnsData(null, "A", trial: false, baseHasData: true));
        Assert.True(Trial.OwnsData(null, "A", trial: true, baseHasData: false));
        Assert.False(Trial.OwnsData(null, "A", trial: true, baseHasData: true));
    }
}
