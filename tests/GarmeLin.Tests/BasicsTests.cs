/*
 * Checks small parsers in isolation: the licence file states from Licensing.CheckFile, reading an
 * EDID block into display facts, and the Text helpers for money, placeholder values, dates, years,
 * hour splitting and local server addresses. Each fact builds its own input and shares no state
 * with the others.
 */
using GarmeLin.Core;
using Xunit;

namespace GarmeLin.Tests;

public class BasicsTests
{
    [Fact]
    public void LicenceFileIsRefusedWhenMissingDamagedOrBadlySigned()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, Licensing.FileName);

        // Nothing has been written yet, so the state is Missing and no licence info comes out.
        Assert.Equal(LicenseState.Missing, Licensing.CheckFile(path, out var info));
        Assert.Null(info);

        File.WriteAllText(path, "{ not json");
        Assert.Equal(LicenseState.Damaged, Licensing.CheckFile(path, out info));

        // Well formed, but the signature is 64 random bytes, not one made by the root key.
        var sig = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
        // With two dollar signs, single braces are literal JSON and only the sig hole is
        // interpolated; the text parses, so only the signature check can refuse it.
        File.WriteAllText(path, $$"""{"Info":{"Licensee":"Мастерская","Kind":"sub","Issued":"2026-01-01","Id":"x1","Medium":"","Expires":"2027-01-01","Issuer":""},"Signature":"{{sig}}"}""");
        Assert.Equal(LicenseState.BadSignature, Licensing.CheckFile(path, out info));
        // When the signature is refused, no info is handed out, so no unverified field reaches the
        // caller.
        Assert.Null(info);
    }

    [Fact]
    public void EdidBlockGivesMakerSizeNameAndNativeMode()
    {
        var e = new byte[128];
        new byte[] { 0, 255, 255, 255, 255, 255, 255, 0 }.CopyTo(e, 0);
        e[8] = 0x04; e[9] = 0x43;              // "ABC"
        e[10] = 0x34; e[11] = 0x12;            // product 0x1234
        e[16] = 10; e[17] = 30;                // week 10 of 2020
        e[20] = 0xA5; e[19] = 4;               // digital, 8 bits per colour
        e[21] = 34; e[22] = 19;
        // 1920×1080 at 60 Hz: pixel clock 148.5 MHz, blanking 280 × 45.
        e[54] = 0x02; e[55] = 0x3A; e[56] = 0x80; e[57] = 0x18; e[58] = 0x71;
        e[59] = 0x38; e[60] = 0x2D; e[61] = 0x40;
        e[72 + 3] = 0xFC;
        System.Text.Encoding.ASCII.GetBytes("PANEL 15\n    ").CopyTo(e, 72 + 5);

        var d = Edid.Parse(e)!;
        Assert.Equal("ABC", d.MakerId);
        Assert.Equal(0x1234, d.ProductCode);
        Assert.Equal(2020, d.Year);
        Assert.Equal(8, d.BitsPerColor);
        Assert.Equal("PANEL 15", d.Name);
        Assert.Equal((1920, 1080), d.Native);
        Assert.Equal(60, d.MaxHz(1920, 1080)!.Value, 1);
        Assert.Equal(15.3, d.DiagonalInches!.Value, 1);

        // Changing the first byte of the eight-byte header written at the start makes Parse return
        // null instead of a partial result.
        e[0] = 1;
        Assert.Null(Edid.Parse(e));
    }

    [Fact]
    public void TextReadsMoneyPlaceholdersAndDates()
    {
        Assert.True(Text.TryMoney("12 995,55", out var m));
        Assert.Equal(12995.55m, m);
        // Here the dot before three digits is taken as a group separator, giving 12995 rather than
        // 12.995.
        Assert.True(Text.TryMoney("12.995", out m));
        Assert.Equal(12995m, m);
        // Two commas make the text unreadable as money.
        Assert.False(Text.TryMoney("12,3,4", out _));

        // Firmware placeholder text and all-zero serials become null, while a real value is only
        // trimmed.
        Assert.Null(Text.Clean("To be filled by O.E.M."));
        Assert.Null(Text.Clean("0000 0000"));
        Assert.Equal("PF3ABCDE", Text.Clean(" PF3ABCDE "));

        Assert.Equal(new DateTime(2023, 5, 17), Text.WmiDate("20230517000000.000000+000"));
        Assert.Null(Text.WmiDate("20231317"));
        Assert.Equal(2019, Text.Year("BIOS 1.12 06/12/2019"));
        // Five digits in a row are not taken as a year.
        Assert.Null(Text.Year("v12345"));
        // 1.999 hours is 119.94 minutes; rounded to 120, it carries into the hours as (2, 0)
        // instead of giving 60 minutes.
        Assert.Equal((2, 0), Text.HoursMinutes(1.999));
        Assert.True(Text.IsLocalServer("http://127.0.0.1:5000/"));
        Assert.False(Text.IsLocalServer("https://example.org/"));
    }
}
