/*
 * Tests that drive the Platform against an in-process openHAB stub. Host builds a platform, finds
 * the step holding the "pLLLIP" item, fills in address, port, token and any extra options, and
 * runs Test or Apply through the configuration controller. Test runs check which items carry
 * errors and the text of those errors. Apply runs check the class each paired device becomes, the
 * exact command text host actions send to the server, how server state shows in live values, the
 * relay-as-light option, and that Dispose empties Paired and stops commands reaching the server. A
 * separate collection toggles a DEBUG flag file and watches console output follow it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using OpenHAB.Stub;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.OpenHAB.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests;

public class PlatformTests
{
    /// <summary>The host's part: a platform whose login step it applies with these values.</summary>
    internal static Platform Host(int port, string token, DataDrivenConfigurationController.ApplyConfigurationAction action,
        out ConfigurationItemErrors errors, params (string key, object value)[] options)
    {
        // The cast throws if the platform's controller is of another type, which fails the calling
        // test at once.
        var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        var controller = (DelegateDataDrivenConfigurationController)platform.ConfigurationController;
        // Single throws unless exactly one definition item has Id "pLLLIP", so the step is
        // whichever one holds that item.
        string step = controller.Args.Definition.Items.Single(item => item.Id == "pLLLIP").StepId;
        // The address is always loopback and the port is stored as a long.
        var values = new Dictionary<string, DriverEntityValue?>
        {
            ["pLLLIP"] = new DriverEntityValue("127.0.0.1"),
            ["pLLLPort"] = new DriverEntityValue((long)port),
            ["pLLLToken"] = new DriverEntityValue(token),
        };
        // Options are added after the defaults, so an option whose key matches a default replaces
        // it.
        foreach (var (key, value) in options)
            values[key] = new DriverEntityValue(value);
        // Callers treat a null result as "no errors", as the successful cases below assert.
        errors = controller.ApplyConfigurationItems(action, step, values);
        return platform;
    }

    /// <summary>
    /// Single throws when the ID is missing or appears twice, which fails the test with that
    /// exception.
    /// </summary>
    static IPlatformExtension Paired(Platform platform, string id) => platform.Paired.Single(p => p.ID == id);

    [Fact]
    public void LoginStepTestReportsErrorsOnItsItems()
    {
        using var server = new Server();
        using var page = new PageServer();
        // Each row gives a port, a token, the item keys expected to carry errors, and text each
        // error must contain: a wrong token flags only the token, a port with no listener flags
        // address and port, and a plain web page flags the address.
        foreach (var (port, token, items, message) in new[]
        {
            (server.Port, "wrong", new[] { "pLLLToken" }, "refused"),
            (OpenHABServer.FreePort(), Server.Token, new[] { "pLLLIP", "pLLLPort" }, "Nothing answered"),
            (page.Port, Server.Token, new[] { "pLLLIP" }, "No openHAB server"),
        })
        {
            using var platform = Host(port, token, Test, out var errors);
            // Keys are sorted ordinally so the check does not depend on dictionary order; "pLLLIP"
            // sorts before "pLLLPort" because 'I' precedes 'P'.
            Assert.Equal(items, errors.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.All(errors.Values, text => Assert.Contains(message, text));
        }
        // The right token against the stub yields a null error set.
        using (Host(server.Port, Server.Token, Test, out var none))
            Assert.Null(none);
    }

    [Fact]
    public void ApplyPairsEachKindAsItsClass()
    {
        using var server = new Server();
        using var platform = Host(server.Port, Server.Token, Apply, out var errors, ("pLLLNativeShades", true));
        Assert.Null(errors);
        var expected = new Dictionary<string, Type>
        {
            ["Kitchen_Light"] = typeof(CPLLCSDKPairedLight),
            ["Front_Door"] = typeof(CPLLCSDKPairedLock),
            ["Living_Blinds"] = typeof(CPLLCSDKPairedShade),
            ["Bedroom_Fan"] = typeof(CPLLCSDKPairedFan),
            ["Bedroom_Fan-readings"] = typeof(CPLLCSDKPairedSensor),
            ["Hall_Thermostat"] = typeof(CPLLCSDKPairedHVAC),
            ["Living_Speaker"] = typeof(CPLLCSDKPairedMediaPlayer),
            ["Office_Climate"] = typeof(CPLLCSDKPairedSensor),
            ["Hall_Motion"] = typeof(CPLLCSDKPairedSensor),
            ["Back_Door"] = typeof(CPLLCSDKPairedSensor),
            ["Kitchen_Smoke"] = typeof(CPLLCSDKPairedBinarySensor),
            ["Laundry_Leak"] = typeof(CPLLCSDKPairedBinarySensor),
            ["Garden_Outlet"] = typeof(CPLLCSDKPairedSwitch),
            ["Hall_Siren"] = typeof(CPLLCSDKPairedSwitch),
            ["Garden_Valve"] = typeof(CPLLCSDKPairedSwitch),
            ["scene-Good_Night"] = typeof(CPLLCSDKPairedButton),
        };
        // Comparing sorted (ID, runtime type) pairs fails on any missing, extra or differently
        // typed device; one item can give two entries, as with Bedroom_Fan and
        // Bedroom_Fan-readings.
        Assert.Equal(expected.OrderBy(p => p.Key), platform.Paired.Select(p => KeyValuePair.Create(p.ID, p.GetType())).OrderBy(p => p.Key));
        Assert.Equal(DeviceUxCategory.Shade, Paired(platform, "Living_Blinds").UxCategory);
        // The three switches share one class but differ in Settings.ui.
        Assert.Equal(("switchSiren", "switchValve", "Switch"),
            (Paired(platform, "Hall_Siren").Settings.ui, Paired(platform, "Garden_Valve").Settings.ui, Paired(platform, "Garden_Outlet").Settings.ui));
        Assert.Equal("occupancy", Paired(platform, "Hall_Motion").Settings.ui);
        // Right after Apply every paired device must report online as "True".
        Assert.All(platform.Paired, p => Assert.Equal("True", p.liveValues.Values["online"]));
    }

    [Fact]
    public void HostActionsReachTheServer()
    {
        using var server = new Server();
        using var platform = Host(server.Port, Server.Token, Apply, out _);
        // Each row: device ID, action, value, and the exact text the server must receive next.
        // Position 25 arrives as 75 and tilt 30 as 70, so both are sent as 100 minus the value;
        // rgb 255,0,0 arrives as 0,100,100.
        foreach (var (id, action, value, received) in new[]
        {
            ("Kitchen_Light", "hue", "240", "Kitchen_Light_Color 240,0,80"),
            ("Kitchen_Light", "level", "40", "Kitchen_Light_Color 40"),
            ("Kitchen_Light", "rgb", "255,0,0", "Kitchen_Light_Color 0,100,100"),
            ("Kitchen_Light", "ct", "4000", "Kitchen_Light_CT 4000 K"),
            ("Kitchen_Light", "off", "", "Kitchen_Light_Switch OFF"),
            ("Garden_Outlet", "on", "", "Garden_Outlet ON"),
            ("Hall_Siren", "on", "", "Hall_Siren_Switch ON"),
            ("Garden_Valve", "off", "", "Garden_Valve_Switch OFF"),
            ("Front_Door", "unlock", "", "Front_Door_Lock OFF"),
            ("Living_Blinds", "close", "", "Living_Blinds_Shutter DOWN"),
            ("Living_Blinds", "stop", "", "Living_Blinds_Shutter STOP"),
            ("Living_Blinds", "position", "25", "Living_Blinds_Shutter 75"),
            ("Living_Blinds", "tilt", "30", "Living_Blinds_Slat 70"),
            ("Bedroom_Fan", "speed", "3", "Bedroom_Fan_Speed 3"),
            ("Bedroom_Fan", "preset", "Auto", "Bedroom_Fan_Speed auto"),
            ("Hall_Thermostat", "mode", "off", "Hall_Thermostat_Mode off"),
            ("Hall_Thermostat", "fanMode", "Always On", "Hall_Thermostat_FanMode on"),
            ("Hall_Thermostat", "heat", "22.5", "Hall_Thermostat_HeatSet 22.5 °C"),
            ("Living_Speaker", "pause", "", "Living_Speaker_Player PAUSE"),
            ("Living_Speaker", "next", "", "Living_Speaker_Player NEXT"),
            ("scene-Good_Night", "press", "", "rule Good_Night"),
        })
        {
            // The message names the device and action so a false return points at the failing row.
            Assert.True(Paired(platform, id).invoke(action, value), id + " " + action);
            // Next takes the oldest queued command, so each invoke must send exactly one command
            // in row order.
            Assert.Equal(received, server.Next());
        }
        // A binary sensor refuses "on" and returns false.
        Assert.False(Paired(platform, "Kitchen_Smoke").invoke("on", ""));
    }

    [Fact]
    public void ServerStateShowsInLiveValuesAndSensorTexts()
    {
        using var server = new Server();
        using var platform = Host(server.Port, Server.Token, Apply, out _);
        var changes = new BlockingCollection<string>();
        // Each live-value change is queued as "ID name=text" for the wait below.
        platform.onLive = (p, name, text) => changes.Add($"{p.ID} {name}={text}");
        server.Put("Garden_Outlet", "ON");
        // A state of ON put on the server must reach the outlet's live value "on" as "True" within
        // ten seconds.
        Server.WaitFor(() => changes.Contains("Garden_Outlet on=True"), 10);

        var leak = (CPLLCSDKPairedBinarySensor)Paired(platform, "Laundry_Leak");
        Assert.Equal(("Leak detected", "Dry"), (leak.liveValues.Values["On"], leak.liveValues.Values["Off"]));
        // The first call replaces an existing display text; the second uses an unknown key, which
        // must not be added.
        leak.setDisplay("On", "Water!");
        leak.setDisplay("Nothing", "x");
        Assert.Equal("Water!", leak.liveValues.Values["On"]);
        Assert.False(leak.liveValues.Values.ContainsKey("Nothing"));
    }

    [Fact]
    public void RelaysAsLights()
    {
        using var server = new Server();
        using var platform = Host(server.Port, Server.Token, Apply, out _, ("pLLLAsLights", true));
        var outlet = Paired(platform, "Garden_Outlet");
        // With pLLLAsLights the outlet's Device is a SOLNOTECRelayAsLight, while the smoke
        // detector stays a binary sensor.
        Assert.IsType<SOLNOTECRelayAsLight>(outlet.Device);
        Assert.IsType<CPLLCSDKPairedBinarySensor>(Paired(platform, "Kitchen_Smoke"));
        Assert.True(outlet.invoke("on", ""));
        Assert.Equal("Garden_Outlet ON", server.Next());
        // The outlet is turned off only after its live value shows the ON state.
        Server.WaitFor(() => outlet.liveValues.Values["on"] == "True", 10);
        Assert.True(outlet.invoke("off", ""));
        Assert.Equal("Garden_Outlet OFF", server.Next());
    }

    [Fact]
    public void DisposeStopsTheConnection()
    {
        using var server = new Server();
        // No using here, because the test disposes the platform itself partway through.
        var platform = Host(server.Port, Server.Token, Apply, out _);
        var outlet = Paired(platform, "Garden_Outlet");
        platform.Dispose();
        Assert.Empty(platform.Paired);
        // invoke still returns true after Dispose, but the server must receive nothing: Next(2)
        // fails its own assertion, which throws TrueException after two seconds.
        Assert.True(outlet.invoke("on", ""));
        Assert.Throws<Xunit.Sdk.TrueException>(() => server.Next(2));
    }
}

/// <summary>
/// Tests in the "files" collection run one at a time, because they share flag files on disk.
/// </summary>
[Collection("files")]
public class PlatformDebugTests
{
    [Fact]
    public void DebugFlagFileTurnsConsoleOutputOnAndOff()
    {
        // Flag files are read and written under the test folder.
        SOLNOTECFile.Root = TestFolder.Root;
        // The flag starts absent, so onConsole is expected to be null at construction.
        SOLNOTECLicenseFiles.delete("props", "DEBUG");
        using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        Assert.Null(platform.onConsole);
        SOLNOTECLicenseFiles.writeFlag("props", "DEBUG");
        // The platform notices the flag without any call, so the test polls for up to ten seconds
        // each way.
        Server.WaitFor(() => platform.onConsole != null, 10);
        SOLNOTECLicenseFiles.delete("props", "DEBUG");
        Server.WaitFor(() => platform.onConsole == null, 10);
    }
}
