/*
 * Exercises the openHAB connector end to end against a local REST server that each test starts
 * itself. Hub wires every connector callback into a log, a map of added devices and a blocking
 * queue of updates. Each test links, then asserts on what those callbacks recorded, with
 * NextUpdate waiting for the connector to report a device change. The tests cover login checks,
 * failed links, device discovery, outgoing commands read back through server.Next, incoming state
 * pushed through server.Put, stream loss and recovery, and a resync after the item file changes.
 * Servers and hubs sit in using declarations, so each test disposes its connector and listeners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OpenHAB.Stub;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests;

/// <summary>A connector wired as the platform wires it, recording every callback.</summary>
sealed class Hub : IDisposable
{
    public readonly SOLNOTECOpenHAB Connector = new SOLNOTECOpenHAB();
    /// <summary>
    /// Ordered record of every callback except onUpdate; a ConcurrentQueue lets callbacks enqueue
    /// while the test thread enumerates it.
    /// </summary>
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
    /// <summary>
    /// Keyed by device ID, so a later onAdd with the same ID overwrites the entry; the resync test
    /// relies on this to find the replacement device.
    /// </summary>
    public readonly ConcurrentDictionary<string, SOLNOTECBaseDevice> Added = new ConcurrentDictionary<string, SOLNOTECBaseDevice>();
    /// <summary>
    /// Updates go to a blocking collection, apart from Log, so NextUpdate can wait on them without
    /// disturbing order checks such as the last log entry being end.
    /// </summary>
    public readonly BlockingCollection<SOLNOTECBaseDevice> Updates = new BlockingCollection<SOLNOTECBaseDevice>();

    /// <summary>
    /// Every callback is hooked before Link is called, so nothing reported while linking is lost.
    /// </summary>
    public Hub()
    {
        Connector.onException = (where, e) => Log.Enqueue("exception " + where + ": " + e.Message);
        Connector.onError = text => Log.Enqueue("error " + text);
        Connector.onInvalidIP = () => Log.Enqueue("invalid IP");
        Connector.onInvalidToken = () => Log.Enqueue("invalid token");
        Connector.onNotFound = () => Log.Enqueue("not found");
        // Adds are both stored and logged, so tests can check the devices themselves and also that
        // end follows them.
        Connector.onAdd = d => { Added[d.ID] = d; Log.Enqueue("add " + d.ID); };
        Connector.onUpdate = d => Updates.Add(d);
        Connector.onEnd = () => Log.Enqueue("end");
    }

    /// <summary>
    /// Wraps Connector.Link with the loopback host and the server's accepted token as defaults; the
    /// failure test overrides all of them.
    /// </summary>
    public bool Link(int port, string token = Server.Token, bool wait = true, string host = "127.0.0.1") =>
        Connector.Link(host, port, token, wait);

    /// <summary>
    /// Keeps only the three connection-failure callbacks, so the failure test can demand exactly
    /// one of them while ignoring error or end entries.
    /// </summary>
    public IEnumerable<string> Notices => Log.Where(e => e is "invalid IP" or "invalid token" or "not found");

    /// <summary>
    /// Casts the connector's own Devices entry, so asking for the wrong type fails with an
    /// InvalidCastException.
    /// </summary>
    public T Device<T>(string id) => (T)Connector.Devices[id];

    /// <summary>The next device the connector reported as updated, waiting up to 10 s.</summary>
    public SOLNOTECBaseDevice NextUpdate()
    {
        // The ten-second bound turns a missing update into an assertion failure instead of a hang.
        Assert.True(Updates.TryTake(out var d, TimeSpan.FromSeconds(10)), "no update");
        return d;
    }

    public void Dispose() => Connector.Dispose();
}

public class ConnectorTests
{
    /// <summary>
    /// checkLogin gives true for the right token, and false for a rejected token or a blank host.
    /// It gives null for a port with no listener and for the PageServer port.
    /// </summary>
    [Fact]
    public void CheckLoginTellsTokenFromAddressProblems()
    {
        using var server = new Server();
        using var page = new PageServer();
        using var hub = new Hub();
        var c = hub.Connector;
        // The expected array lines up with the five calls in order.
        Assert.Equal(new bool?[] { true, false, null, null, false }, new[] {
            c.checkLogin("127.0.0.1", server.Port, Server.Token),
            c.checkLogin("127.0.0.1", server.Port, "wrong"),
            c.checkLogin("127.0.0.1", OpenHABServer.FreePort(), Server.Token),
            c.checkLogin("127.0.0.1", page.Port, Server.Token),
            c.checkLogin(" ", server.Port, Server.Token) });
    }

    [Fact]
    public void FailedLinkRaisesTheMatchingCallback()
    {
        using var server = new Server();
        using var page = new PageServer();
        // Each case runs on a fresh Hub, so Notices holds only that case's callback. A wrong token
        // maps to invalid token, no listener or an empty host to invalid IP, and the page server
        // port to not found. In every case no device is added and the connector stays offline.
        foreach (var (host, port, token, notice) in new[] {
            ("127.0.0.1", server.Port, "wrong", "invalid token"),
            ("127.0.0.1", OpenHABServer.FreePort(), Server.Token, "invalid IP"),
            ("127.0.0.1", page.Port, Server.Token, "not found"),
            ("", server.Port, Server.Token, "invalid IP") })
        {
            using var hub = new Hub();
            Assert.False(hub.Link(port, token, false, host));
            Assert.Equal(new[] { notice }, hub.Notices);
            Assert.Empty(hub.Added);
            Assert.False(hub.Connector.isOnline);
        }
    }

    /// <summary>
    /// A full link yields one device per equipment, plus a separate readings measure for the fan
    /// and a scene device prefixed scene- for the rule.
    /// </summary>
    [Fact]
    public void LinkAnnouncesOneDeviceOfEachKind()
    {
        using var server = new Server();
        using var hub = new Hub();
        Assert.True(hub.Link(server.Port));
        var expected = new Dictionary<string, Type>
        {
            ["Kitchen_Light"] = typeof(OpenHABLight),
            ["Garden_Outlet"] = typeof(OpenHABRelay),
            ["Hall_Siren"] = typeof(OpenHABRelay),
            ["Garden_Valve"] = typeof(OpenHABRelay),
            ["Front_Door"] = typeof(OpenHABLock),
            ["Living_Blinds"] = typeof(OpenHABCover),
            ["Bedroom_Fan"] = typeof(OpenHABFan),
            ["Bedroom_Fan-readings"] = typeof(OpenHABMeasure),
            ["Hall_Thermostat"] = typeof(OpenHABThermostat),
            ["Living_Speaker"] = typeof(OpenHABMedia),
            ["Office_Climate"] = typeof(OpenHABMeasure),
            ["Hall_Motion"] = typeof(OpenHABMeasure),
            ["Back_Door"] = typeof(OpenHABMeasure),
            ["Kitchen_Smoke"] = typeof(OpenHABSensor),
            ["Laundry_Leak"] = typeof(OpenHABSensor),
            ["scene-Good_Night"] = typeof(OpenHABScene),
        };
        // Both sides are sorted by key, so the order of onAdd calls does not matter while any
        // extra, missing or mistyped device still fails.
        Assert.Equal(expected.OrderBy(p => p.Key), hub.Added.ToDictionary(p => p.Key, p => p.Value.GetType()).OrderBy(p => p.Key));
        // The readings measure points back through Of to the very fan instance the connector
        // keeps.
        Assert.Same(hub.Connector.Devices["Bedroom_Fan"], ((OpenHABMeasure)hub.Added["Bedroom_Fan-readings"]).Of);
        // onEnd closes discovery: it must come after every add and only once for a single link.
        Assert.Equal("end", hub.Log.Last());
        Assert.Single(hub.Log, "end");
        Assert.True(hub.Connector.isOnline);
        Assert.All(hub.Added.Values, d => Assert.True(d.isAvailable, d.ID));
        Assert.DoesNotContain(hub.Log, e => e.StartsWith("error") || e.StartsWith("exception"));
    }

    /// <summary>
    /// Each action must make the server record exactly the given command line.
    /// </summary>
    [Fact]
    public void EachDeviceKindSendsItsCommand()
    {
        using var server = new Server();
        using var hub = new Hub();
        Assert.True(hub.Link(server.Port));
        var light = hub.Device<OpenHABLight>("Kitchen_Light");
        var cover = hub.Device<OpenHABCover>("Living_Blinds");
        var fan = hub.Device<OpenHABFan>("Bedroom_Fan");
        var thermostat = hub.Device<OpenHABThermostat>("Hall_Thermostat");
        // Do runs the action and then takes the next command the server recorded. An action that
        // sends nothing or sends twice therefore shifts every later comparison.
        void Sends(string expected, Action act) => Assert.Equal(expected, Do(act));
        string Do(Action act) { act(); return server.Next(); }

        // the light's own state echo must land before its next values are set
        Sends("Kitchen_Light_Color 40", () => { light.I = 0.4; light.setI(); });
        Assert.Same(light, hub.NextUpdate());
        // Hue 0.5 goes out as 180 degrees, while saturation 0.25 and intensity 0.6 go out as
        // percents 25 and 60, all on the Color item.
        Sends("Kitchen_Light_Color 180,25,60", () => { light.H = 0.5; light.S = 0.25; light.I = 0.6; light.setHSV(); });
        Assert.Same(light, hub.NextUpdate());
        // Colour temperature goes to the separate CT item in kelvin with its unit.
        Sends("Kitchen_Light_CT 4000 K", () => { light.T = 4000; light.setT(); });

        var outlet = hub.Device<OpenHABRelay>("Garden_Outlet");
        Sends("Garden_Outlet ON", outlet.setOn);
        // Waits for the server's echo to switch the outlet on; an on relay then reports its move
        // state as closed.
        Server.WaitFor(() => outlet.isOn, 10);
        Assert.Equal(SOLNOTECMoveState.closed, outlet.state);
        Sends("Front_Door_Lock ON", hub.Device<OpenHABLock>("Front_Door").setLock);
        Sends("Living_Blinds_Shutter UP", cover.setOpen);
        Sends("Living_Blinds_Shutter STOP", cover.setStop);
        // Cover positions are sent inverted as percent closed: 0.25 open becomes 100 - 25 = 75,
        // and tilt 0.3 becomes 70 on the Slat item.
        Sends("Living_Blinds_Shutter 75", () => cover.setPosition(0.25));
        Sends("Living_Blinds_Slat 70", () => cover.setTiltPosition(0.3));
        // A non-zero speed goes to the Speed item, while speed 0 switches the fan off instead of
        // sending a speed.
        Sends("Bedroom_Fan_Speed 3", () => fan.setFanSpeed(3));
        Sends("Bedroom_Fan_Switch OFF", () => fan.setFanSpeed(0));
        // Waits for the echo so the next call exercises the path where the fan is already off.
        Server.WaitFor(() => fan.Switch.State == "OFF", 10);
        // speed 0 on a fan that is off sends no ON
        Sends("Bedroom_Fan_Switch OFF", () => fan.setFanSpeed(0));
        // The Auto preset is sent in lower case on the Speed item.
        Sends("Bedroom_Fan_Speed auto", () => fan.setFanPreset("Auto"));
        // The device mode heat_cool is sent as openHAB mode auto; DeviceTests checks the reverse
        // mapping.
        Sends("Hall_Thermostat_Mode auto", () => thermostat.sendModeCommand("heat_cool"));
        Sends("Hall_Thermostat_HeatSet 22.5 °C", () => thermostat.setHeatTemp(22.5));
        Sends("Living_Speaker_Player PLAY", hub.Device<OpenHABMedia>("Living_Speaker").setPlay);
        // Pressing the scene sends a rule command named by the scene ID without its scene- prefix.
        Sends("rule Good_Night", hub.Device<OpenHABScene>("scene-Good_Night").setPress);
        Assert.DoesNotContain(hub.Log, e => e.StartsWith("error") || e.StartsWith("exception"));
    }

    [Fact]
    public void ReportedStateReachesTheDevice()
    {
        using var server = new Server();
        using var hub = new Hub();
        Assert.True(hub.Link(server.Port));
        var outlet = hub.Device<OpenHABRelay>("Garden_Outlet");
        // The outlet starts off, so the later isOn can only come from the pushed state.
        Assert.False(outlet.isOn);
        server.Put("Garden_Outlet", "ON");
        // only the outlet, first: a full resync would update every device
        Assert.Same(outlet, hub.NextUpdate());
        Assert.True(outlet.isOn);
    }

    /// <summary>
    /// Stopping the server's listener must take the connector offline and every device unavailable.
    /// Restarting on the same port must bring all of them back without calling Link again.
    /// </summary>
    [Fact]
    public void LostStreamMarksDevicesUnavailableUntilReopened()
    {
        using var server = new Server();
        using var hub = new Hub();
        Assert.True(hub.Link(server.Port));
        var devices = hub.Added.Values.ToList();
        server.Stub.Stop();
        Server.WaitFor(() => !hub.Connector.isOnline && devices.All(d => !d.isAvailable), 10);
        server.Stub.Start(server.Port);
        Server.WaitFor(() => hub.Connector.isOnline && devices.All(d => d.isAvailable), 40);
    }

    /// <summary>
    /// After the item file changes, the connector must swap in a new device instance under the same
    /// ID for changed equipment. It must mark both the old instance and the removed siren
    /// unavailable.
    /// </summary>
    [Fact]
    public void ResyncReplacesChangedAndRetiresRemovedEquipment()
    {
        using var server = new Server();
        using var hub = new Hub();
        Assert.True(hub.Link(server.Port));
        var blinds = hub.Added["Living_Blinds"];
        var siren = hub.Added["Hall_Siren"];
        var root = JObject.Parse(File.ReadAllText(Server.Items));
        var items = (JArray)root["items"];
        // Changing the slat item's type alters the blinds equipment, so the resync has to build a
        // new cover.
        items.Single(i => (string)i["name"] == "Living_Blinds_Slat")["type"] = "Rollershutter";
        // ToList takes a snapshot first, because removing tokens while the query still enumerates
        // the array would fail.
        foreach (var gone in items.Where(i => ((string)i["name"]).StartsWith("Hall_Siren")).ToList())
            gone.Remove();
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, root.ToString());
        // Stop comes before Load and Start after it, so the reconnect reads the new items; the
        // temporary file is deleted once loaded.
        server.Stub.Stop();
        server.Stub.Load(file);
        File.Delete(file);
        server.Stub.Start(server.Port);

        // a second onEnd closes the resync that announced the replacement
        Server.WaitFor(() => hub.Log.Count(e => e == "end") == 2, 40);
        var replaced = hub.Added["Living_Blinds"];
        Assert.NotSame(blinds, replaced);
        Assert.IsType<OpenHABCover>(replaced);
        Assert.Same(replaced, hub.Connector.Devices["Living_Blinds"]);
        Assert.False(blinds.isAvailable);
        Assert.False(siren.isAvailable);
        Assert.True(hub.Connector.isOnline);
        // The retired siren is left out here; only its unavailability is asserted above.
        Assert.All(hub.Connector.Devices.Values.Where(d => d.DeviceId != "Hall_Siren"), d => Assert.True(d.Device.isAvailable, d.DeviceId));
    }
}
