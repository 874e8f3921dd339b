/*
 * Tests item parsing and device construction without any server. Sample parses every entry of the
 * items.json file copied next to the tests, and equipment groups those items. Each test builds a
 * device from one equipment, with a fresh connector as owner. It then changes item states through
 * setState, calls update and checks what the device derived. Reading builds a single Number item
 * whose semantic property class is the given name, for the unit conversion test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests;
public class DeviceTests
{
    /// <summary>
    /// Reads and parses the file anew on every call, so setState changes made by one test never
    /// reach another.
    /// </summary>
    static List<OpenHABItem> Sample() =>
        ((JArray)JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "items.json")))["items"])
            .Select(o => OpenHABItem.parse((JObject)o)).ToList();

    /// <summary>
    /// Single throws unless exactly one equipment has the given name.
    /// </summary>
    static OpenHABEquipment Equipment(string name) =>
        SOLNOTECOpenHAB.equipment(Sample()).Single(e => e.Name == name);

    static OpenHABItem Reading(string property, string state) =>
        OpenHABItem.parse(JObject.FromObject(new { name = "M" + property, type = "Number", state, metadata = new { semantics = new { properties = new { @class = "Property_" + property } } } }));

    [Fact]
    public void ParseSplitsTypeStateSemanticsAndOptions()
    {
        // Number:Temperature splits into base type and dimension, and lastStateUpdate is read as
        // Unix milliseconds and converted to local time. An option with an empty value is dropped
        // and a missing label falls back to the value. When both state and command options exist,
        // only the state options are kept.
        var a = OpenHABItem.parse(JObject.Parse(@"{ 'name': 'A', 'type': 'Number:Temperature', 'state': '21.5 °C', 'lastStateUpdate': 1700000000000,
            'metadata': { 'semantics': { 'value': 'Point_Measurement', 'properties': { 'class': 'Property_Temperature', 'isPointOf': 'Eq' } } },
            'stateDescription': { 'options': [ { 'value': 'a', 'label': 'Aa' }, { 'value': 'b' }, { 'value': '' } ] },
            'commandDescription': { 'commandOptions': [ { 'command': 'x' } ] } }"));
        Assert.Equal(("Number", "Temperature"), (a.BaseType, a.Dimension));
        Assert.Equal("21.5 °C", a.State);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).LocalDateTime, a.Date);
        Assert.Equal(("Point_Measurement", "Property_Temperature", "Eq"), (a.Semantic, a.Property, a.PointOf));
        Assert.Equal(new[] { ("a", "Aa"), ("b", "b") }, a.Options.Select(o => (o.Key, o.Value)));

        var b = OpenHABItem.parse(JObject.Parse(@"{ 'name': 'B', 'type': 'Switch', 'state': 'NULL',
            'commandDescription': { 'commandOptions': [ { 'command': 'ON', 'label': 'On' } ] } }"));
        // A type without a colon gives an empty dimension, and the NULL and UNDEF states both read
        // as a null State.
        Assert.Equal(("Switch", ""), (b.BaseType, b.Dimension));
        Assert.Null(b.State);
        Assert.Equal(new[] { ("ON", "On") }, b.Options.Select(o => (o.Key, o.Value)));
        b.setState("UNDEF");
        Assert.Null(b.State);

        // An item without a name parses to null.
        Assert.Null(OpenHABItem.parse(JObject.Parse("{ 'type': 'Switch' }")));
    }

    [Fact]
    public void StatesReadAsNumberUnitOnAndColour()
    {
        // A unit in the state wins over unitSymbol; a bare number falls back to unitSymbol, and
        // exponent notation such as 1e+3 reads as 1000.
        var i = OpenHABItem.parse(JObject.Parse("{ 'name': 'M', 'type': 'Number:Power', 'state': '21.5 °C', 'unitSymbol': 'W' }"));
        Assert.Equal((21.5, "°C"), (i.number(), i.unit()));
        i.setState("12");
        Assert.Equal((12.0, "W"), (i.number(), i.unit()));
        i.setState("1e+3");
        Assert.Equal(1000, i.number());

        // ON and OPEN are on, and a percent counts as on when above zero. A three-part colour
        // counts as on when its third, brightness, part is non-zero: 120,50,0 is off while 0,0,80
        // is on.
        foreach (var (state, on) in new[] { ("ON", true), ("OPEN", true), ("5 %", true), ("0 %", false), ("120,50,0", false), ("0,0,80", true), ("CLOSED", false) })
        {
            i.setState(state);
            Assert.Equal(on, i.isOn);
        }
        // After CLOSED the state is not numeric, so number gives null.
        Assert.Null(i.number());

        i.setState("120,50,80");
        // hsb needs exactly three numeric parts; two parts or non-numbers give null.
        Assert.Equal(new[] { 120.0, 50, 80 }, i.hsb());
        foreach (string bad in new[] { "1,2", "a,b,c" })
        {
            i.setState(bad);
            Assert.Null(i.hsb());
        }
    }

    [Fact]
    public void ItemMatchingRules()
    {
        var i = OpenHABItem.parse(JObject.Parse(@"{ 'name': 'Node5_sensor_temperature', 'type': 'Number:Temperature', 'tags': [ 'Light' ],
            'metadata': { 'semantics': { 'value': 'Point_Control_Switch', 'properties': { 'class': 'Property_Air_Temperature' } } } }"));
        // isType accepts the bare base type or the full type with dimension, and is true when any
        // of its arguments matches.
        Assert.True(i.isType("Number") && i.isType("Number:Temperature") && i.isType("Switch", "Number"));
        Assert.False(i.isType("Number:Power") || i.isType("Switch"));

        // relates accepts whole trailing parts of the property class such as Air_Temperature or
        // Temperature, but not Air or the partial word Temp; the tag Light matches regardless of
        // case.
        Assert.True(i.relates("Air_Temperature") && i.relates("Temperature") && i.relates("light"));
        Assert.False(i.relates("Temp") || i.relates("Air"));

        // isClass matches the whole Control part of Point_Control_Switch, not a fragment like
        // Cont.
        Assert.True(i.isClass("Control"));
        Assert.False(i.isClass("Cont"));

        // With no arguments isMarked is true here, where the item carries a tag. With arguments it
        // needs a tag matching one of them, ignoring case.
        Assert.True(i.isMarked() && i.isMarked("fan-speed", "LIGHT"));
        Assert.False(i.isMarked("fan-speed"));

        // isLink matches the item name ignoring case, either whole or from an underscore boundary;
        // nsor_temperature starts mid-word and fails.
        Assert.True(i.isLink("SENSOR_TEMPERATURE") && i.isLink("node5_sensor_temperature"));
        Assert.False(i.isLink("nsor_temperature"));
    }

    [Fact]
    public void CreateChoosesDeviceForEachEquipment()
    {
        var owner = new SOLNOTECOpenHAB();
        // create returns null for equipment it has no device for, such as the Good_Night rule
        // group.
        var devices = SOLNOTECOpenHAB.equipment(Sample()).ToDictionary(e => e.Name, e => owner.create(e));

        Assert.IsType<OpenHABLight>(devices["Kitchen_Light"]);
        Assert.IsType<OpenHABLock>(devices["Front_Door"]);
        Assert.IsType<OpenHABCover>(devices["Living_Blinds"]);
        Assert.IsType<OpenHABFan>(devices["Bedroom_Fan"]);
        Assert.IsType<OpenHABThermostat>(devices["Hall_Thermostat"]);
        Assert.IsType<OpenHABMedia>(devices["Living_Speaker"]);
        Assert.Null(devices["Good_Night"]);

        // The three relays differ only in their siren and valve flags.
        foreach (var (name, siren, valve) in new[] { ("Garden_Outlet", false, false), ("Hall_Siren", true, false), ("Garden_Valve", false, true) })
        {
            var relay = Assert.IsType<OpenHABRelay>(devices[name]);
            Assert.Equal((siren, valve), (relay.isSiren, relay.isValve));
        }

        foreach (var (name, kind) in new[] { ("Office_Climate", OpenHABMeasureKind.none), ("Hall_Motion", OpenHABMeasureKind.motion), ("Back_Door", OpenHABMeasureKind.contact) })
            Assert.Equal(kind, Assert.IsType<OpenHABMeasure>(devices[name]).Kind);

        // The smoke sensor has no custom texts, while the leak sensor carries its own on and off
        // texts.
        var smoke = Assert.IsType<OpenHABSensor>(devices["Kitchen_Smoke"]);
        Assert.Equal(("Smoke", null, null), (smoke.Kind, smoke.TextOn, smoke.TextOff));
        var leak = Assert.IsType<OpenHABSensor>(devices["Laundry_Leak"]);
        Assert.Equal(("Leak detected", "Dry"), (leak.TextOn, leak.TextOff));
    }

    [Fact]
    public void LightReadsColourOrTemperatureWhicheverIsNewer()
    {
        // With Color newer than CT, update reads colour: hue 120 degrees becomes 120 / 360 = 1/3,
        // while saturation 50 and brightness 80 become 0.5 and 0.8.
        var light = new OpenHABLight(new SOLNOTECOpenHAB(), Equipment("Kitchen_Light"));
        light.Color.Date = light.CT.Date.AddSeconds(1);
        light.update();
        Assert.True(light.isOn);
        Assert.Equal((1 / 3.0, 0.5, 0.8), (light.H, light.S, light.I));

        // With CT newer, T comes from CT; the state 250 is read as mireds, and 1,000,000 / 250
        // gives 4000 K.
        light.CT.Date = light.Color.Date.AddSeconds(1);
        light.update();
        Assert.Equal(2700, light.T);
        light.CT.setState("250");
        light.update();
        Assert.Equal(4000, light.T);

        // Switch OFF forces the light off with zero intensity, whatever the colour says.
        light.Switch.setState("OFF");
        light.update();
        Assert.Equal((false, 0.0), (light.isOn, light.I));

        // a plain temperature reading is not the colour temperature, a dimmer-typed one is
        var items = new[] { "{ 'name': 'T', 'type': 'Number:Temperature', 'state': '21 °C' }", "{ 'name': 'CT', 'type': 'Dimmer', 'state': '25', 'tags': [ 'ColorTemperature' ] }" }
            .Select(j => OpenHABItem.parse(JObject.Parse(j))).ToArray();
        // The tagged Dimmer becomes CT and no dimmer is assigned; its 25 percent state is read as
        // a colour temperature of 5375 rather than a raw percent.
        var other = new OpenHABLight(new SOLNOTECOpenHAB(), new OpenHABEquipment(OpenHABItem.parse(JObject.Parse("{ 'name': 'L', 'type': 'Group' }")), items));
        Assert.Equal((items[1], null, 5375), (other.CT, other.Dimmer, other.T));
    }

    [Fact]
    public void CoverReadsPositionAndTilt()
    {
        // The blinds read as a shutter, fully open and so not on, with tilt 0.7 compared to six
        // decimals.
        var cover = new OpenHABCover(new SOLNOTECOpenHAB(), Equipment("Living_Blinds"));
        Assert.Equal(SOLNOTECCoverCat.shutter, cover.Category);
        Assert.Equal((1.0, SOLNOTECMoveState.opened, false), (cover.position, cover.state, cover.isOn));
        Assert.Equal(0.7, cover.tilt, 6);

        // Shutter 100 means fully closed: position 0, state closed and isOn true.
        cover.Shutter.setState("100");
        cover.update();
        Assert.Equal((0.0, SOLNOTECMoveState.closed, true), (cover.position, cover.state, cover.isOn));
    }

    [Fact]
    public void FanReadsSpeedAndAutoPreset()
    {
        var fan = new OpenHABFan(new SOLNOTECOpenHAB(), Equipment("Bedroom_Fan"));
        Assert.Equal(new[] { "Auto" }, fan.presets);
        // The fan has only the Auto preset, speed 2 of at most 3, and no preset active.
        Assert.Equal((3.0, 2.0, "", true), (fan.speed.max, fan.speed.value, fan.preset, fan.isOn));

        // The auto state selects the Auto preset but keeps the last speed, 2.
        fan.Speed.setState("auto");
        fan.update();
        Assert.Equal(("Auto", 2.0), (fan.preset, fan.speed.value));

        // Switching off drops the speed value to 0.
        fan.Switch.setState("OFF");
        fan.update();
        Assert.Equal((false, 0.0), (fan.isOn, fan.speed.value));

        // an unmarked Dimmer is the speed item
        var dimmer = new OpenHABEquipment(OpenHABItem.parse(JObject.Parse("{ 'name': 'F', 'type': 'Group' }")), new[] { OpenHABItem.parse(JObject.Parse("{ 'name': 'S', 'type': 'Dimmer', 'state': '60' }")) });
        Assert.True(OpenHABFan.isFan(dimmer));
        // The Dimmer state 60 is read as speed 3.
        Assert.Equal(3.0, new OpenHABFan(new SOLNOTECOpenHAB(), dimmer).speed.value);
    }

    [Fact]
    public void ThermostatReadsModesAndSetPoints()
    {
        // Mode keys are the device names off, heat and heat_cool, and all three set points read
        // 21.
        var t = new OpenHABThermostat(new SOLNOTECOpenHAB(), Equipment("Hall_Thermostat"));
        Assert.Equal(new[] { "off", "heat", "heat_cool" }, t.modes.Keys);
        Assert.Equal(("heat", "Auto", true), (t.currentMode, t.currentFanMode, t.isOn));
        Assert.Equal((21.0, 21.0, 21.0, 19.5, 45.0), (t.heat.value, t.cool.value, t.auto.value, t.currentTemp, t.humidity));

        // openHAB auto maps back to heat_cool, and off makes the thermostat not on.
        t.ModePoint.setState("auto");
        t.update();
        Assert.Equal("heat_cool", t.currentMode);
        t.ModePoint.setState("off");
        t.update();
        Assert.False(t.isOn);
    }

    [Fact]
    public void MeasureConvertsUnits()
    {
        // Readings are normalised: 2 kW gives 2000 W, 1500 Wh gives 1.5, 500 mA gives 0.5 and 68
        // °F gives 20 °C, while battery 104.6 % is capped at 100.
        var items = new[] { Reading("Power", "2 kW"), Reading("Energy", "1500 Wh"), Reading("Current", "500 mA"), Reading("Temperature", "68 °F"), Reading("Battery", "104.6 %") };
        var root = OpenHABItem.parse(JObject.Parse("{ 'name': 'Eq', 'type': 'Group', 'metadata': { 'semantics': { 'value': 'Equipment_Sensor' } } }"));
        var m = new OpenHABMeasure(new SOLNOTECOpenHAB(), new OpenHABEquipment(root, items));
        Assert.Equal((2000.0, 1.5, 0.5), (m.powerMeter.power, m.powerMeter.energy, m.powerMeter.amperage));
        Assert.Equal((20.0, 100L), (m.temperature, m.batteryLevel));

        // With isCelsius false, 20 °C is shown as 68 °F, and a negative battery reading of -3 is
        // raised to 0.
        items[0].setState("40 W");
        items[3].setState("20 °C");
        items[4].setState("-3 %");
        m.isCelsius = false;
        m.update();
        Assert.Equal((40.0, 68.0, 0L), (m.powerMeter.power, m.temperature, m.batteryLevel));

        // The contact measure turns on and reports opened once its binary item reads OPEN.
        var door = new OpenHABMeasure(new SOLNOTECOpenHAB(), Equipment("Back_Door"));
        Assert.False(door.isOn);
        door.Binary.setState("OPEN");
        door.update();
        Assert.Equal((true, SOLNOTECMoveState.opened), (door.isOn, door.state));
    }
}
