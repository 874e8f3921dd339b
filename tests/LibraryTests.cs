/*
 * Tests license name building and parsing, license flag folders, the debug switch, console version
 * parsing and the text form of weather data. TestFolder gives every file test one temporary root,
 * created on first use and deleted when the process exits. The two classes that set the static
 * file root share the files collection, which stops xUnit from running them in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using static SOLNOTEC.License.SOLNOTECLicenseFiles;
using Xunit;

namespace Tests;
public static class TestFolder
{
    /// <summary>
    /// Lazy creates the folder only once; the exit cleanup ignores IOException so a locked file
    /// cannot fail process exit.
    /// </summary>
    static readonly Lazy<string> root = new Lazy<string>(() =>
    {
        string path = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ohtests-" + Guid.NewGuid().ToString("N"))).FullName;
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(path, true); } catch (IOException) { } };
        return path;
    });

    public static string Root => root.Value;
}

public class LicenseNameTests
{
    [Fact]
    public void NamesRoundTripThroughParse()
    {
        // Fields are joined by ~ as key, SKU, ID, version and bundle. The key is trimmed and
        // upper-cased, the ID loses non-alphanumerics, and the version keeps only 1.2.3.
        string full = entryName("SKU1", " ab-12 ", "id-7!x", " v1.2.3-beta ", "ALL");
        Assert.Equal("AB-12~SKU1~id7x~1.2.3~ALL", full);
        var k = parse(full);
        Assert.True(k.isEntry);
        Assert.Equal(("AB-12", "SKU1", "id7x", "1.2.3", "ALL"), (k.key, k.sku, k.id, k.version, k.bundle));

        // Trailing empty fields are left out but inner ones are kept, and the unknown bundle NOPE
        // is dropped while ALL stays.
        Assert.Equal("AB~S~~1.0", entryName("S", "ab", "", "1.0"));
        Assert.Equal("AB~S", entryName("S", "ab", "", "", "NOPE"));
        Assert.Equal("AB~S~~~ALL", entryName("S", "ab", "", "", "ALL"));

        // The key xyz comes out as INVALID, which parse reads back as an empty key.
        Assert.Equal("INVALID~S", entryName("S", "xyz"));
        var invalid = parse("INVALID~S");
        Assert.Equal(("", "S"), (invalid.key, invalid.sku));

        var free = parse(freeName("S", "x1"));
        Assert.Equal(("DEFAULT", "S", "x1"), (free.key, free.sku, free.id));
        Assert.True(isFree(free));
        Assert.False(isFree(parse("AB~S")));

        // Site names use the SLV SKU, and bundle names add a BDL_ prefix that bundleOfSku strips
        // again.
        Assert.Equal("AB~SLV", siteName("ab"));
        var bundle = parse(bundleName("ALL", "ab"));
        Assert.Equal(("AB", "BDL_ALL"), (bundle.key, bundle.sku));
        Assert.Equal("ALL", bundleOfSku(bundle.sku));

        // A name without ~ or with too many parts is not an entry; parse then returns the whole
        // text as the SKU with an empty key.
        foreach (string odd in new[] { "plain", "a~b~c~d~e~f" })
        {
            var p = parse(odd);
            Assert.False(p.isEntry);
            Assert.Equal((odd, ""), (p.sku, p.key));
        }
    }

    [Fact]
    public void EmbeddedConfigGivesVersionAndPrompt()
    {
        var assembly = typeof(SOLNOTECLicenseFiles).Assembly;
        // This assembly has an embedded config giving its version and license flag; the test
        // assembly has none and yields null.
        Assert.Equal("1.0.0.0", driverVersion(assembly));
        Assert.True(licenseRequired(assembly));
        Assert.Null(licenseRequired(typeof(LicenseNameTests).Assembly));
    }
}

[Collection("files")]
public class LicenseFolderTests
{
    [Fact]
    public void FlagsListDeleteAndClearInFolders()
    {
        SOLNOTECFile.Root = TestFolder.Root;
        // ensureDirs creates the lic, log and props folders under the root just set.
        ensureDirs();
        foreach (string dir in new[] { "lic", "log", "props" })
            Assert.True(Directory.Exists(Path.Combine(TestFolder.Root, dir)));

        const string folder = "lic";
        clearFolder(folder);
        Assert.False(flagExists(folder, "SKU1"));
        // Writing the same flag twice leaves a single entry, so list later finds two.
        writeFlag(folder, "AB~SKU1");
        writeFlag(folder, "AB~SKU1");
        writeFlag(folder, "plain");
        Assert.True(flagExists(folder, "AB~SKU1"));

        var entries = list(folder);
        Assert.Equal(2, entries.Count);
        Assert.Equal(("AB", "SKU1", true), (entries[0].key, entries[0].sku, entries[0].isEntry));
        Assert.Equal(("plain", false), (entries[1].sku, entries[1].isEntry));

        Assert.False(flagExists(folder, "OTHER"));
        // A DEBUG flag makes flagExists true for any name, here OTHER, until it is deleted.
        writeFlag(folder, "DEBUG");
        Assert.True(flagExists(folder, "OTHER"));
        delete(folder, "DEBUG");
        Assert.False(flagExists(folder, "OTHER"));

        clearFolder(folder);
        Assert.Empty(list(folder));
        // Listing a folder that does not exist gives an empty list.
        Assert.Empty(list("missing"));
    }
}

[Collection("files")]
public class DebugSwitchTests
{
    [Fact]
    public void FlagFilesTurnDebugOnAndOff()
    {
        SOLNOTECFile.Root = TestFolder.Root;
        var assembly = typeof(SOLNOTECLicenseFiles).Assembly;
        string own = assembly.GetName().Name;
        // Both flags that can turn debug on are removed first, so the switch starts off.
        delete("props", "DEBUG");
        delete("props", own);

        var changes = new BlockingCollection<bool>();
        using (var debug = new SOLNOTECDebugSwitch(assembly, "Test", false))
        {
            // onChanged is set before Start, so the first change is not missed.
            debug.onChanged = changes.Add;
            debug.Start();
            Assert.False(debug.isOn);

            // Each flag alone turns debug on and its deletion turns it off again, each change
            // arriving within ten seconds.
            foreach (string flag in new[] { "DEBUG", own })
            {
                writeFlag("props", flag);
                Assert.True(changes.TryTake(out bool on, TimeSpan.FromSeconds(10)));
                Assert.True(on && debug.isOn);

                delete("props", flag);
                Assert.True(changes.TryTake(out bool off, TimeSpan.FromSeconds(10)));
                Assert.False(off || debug.isOn);
            }
        }
    }
}

public class HomeVersionTests
{
    [Fact]
    public void VersionFromConsoleReply()
    {
        // The version is taken from the text after v in the console reply. atLeast compares major
        // then minor, so 2.8000 and 1.9999 pass while 2.8001 does not.
        Environment.SetEnvironmentVariable("CONSOLE_VER_P", "CP3 Cntrl Eng [3Series] version: v2.8000.00100 (Jan 01 2024)");
        Assert.Equal("2.8000.00100", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 8000));
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 9999));
        Assert.False(SOLNOTECHomeVersion.atLeast(2, 8001));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 0, true));
    }
}

public class WeatherTests
{
    [Fact]
    public void ForecastAndSensorLines()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture fixes the date and decimal formats in ToString; the old culture is
        // restored in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var day = new SOLNOTECWeatherForecast { date = new DateTime(2024, 1, 2), conditions = "Sunny", high = 21.5, low = 10, precipChance = 40 };
            Assert.Equal("Date:01/02/2024 00:00:00; Cond:Sunny; High:21.5; Low:10; Chance:40%", day.ToString());

            var absent = new SOLNOTECWeatherSensor { id = "s1", name = "Roof", kind = SOLNOTECWeatherSensorKind.wet, temperature = 3.5, humidity = 55, value = 1.5, isWet = true };
            // A sensor not marked present prints Absent; a present default sensor prints an empty
            // status, kind temperature and humidity -1.
            Assert.Equal("ID:s1; Name:Roof; Kind:wet; Status:Absent; Temp: 3.5; Hum:55; Val:1.5; Wet:True", absent.ToString());
            Assert.Equal("ID:; Name:; Kind:temperature; Status:; Temp: 0; Hum:-1; Val:0; Wet:False", new SOLNOTECWeatherSensor { isPresent = true }.ToString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
