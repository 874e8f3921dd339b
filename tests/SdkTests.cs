/*
 * Tests for a paired appliance and an interlock list built straight on a Platform, with no server.
 * The appliance test applies an empty configuration under the device's own ID, then checks
 * onApplied, its Settings.ui, a live value, and that alert raises onEvent only for a known name.
 * The list test checks that setting a mode updates Current and two live values on the owning
 * appliance.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.OpenHAB.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests;

public class SdkTests
{
    [Fact]
    public void ApplianceIsAppliedAndAlerts()
    {
        using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        var events = new List<string>();
        platform.onEvent = (p, name) => events.Add(p.ID + " " + name);
        var washer = new CPLLCSDKPairedAppliance(platform, new SOLNOTECApplianceDevice { ID = "w1", Name = "Washer", isOn = true }, "State_Washing");
        CPLLCSDKPairedAppliance applied = null;
        washer.onApplied = a => applied = a;
        washer.Link();

        // The step ID is the device ID "w1"; an empty value set is enough to apply, and the null
        // result means no errors.
        Assert.Null(washer.ConfigurationController.ApplyConfigurationItems(Apply, "w1", new Dictionary<string, DriverEntityValue?>()));
        Assert.Same(washer, applied);
        Assert.Equal(("washer", "True"), (washer.Settings.ui, washer.liveValues.Values["serviceWashing"]));
        // A known alert returns true and raises onEvent once; an unknown one returns false and
        // raises nothing, so events holds a single entry.
        Assert.True(washer.alert("serviceWashing"));
        Assert.False(washer.alert("serviceDrying"));
        Assert.Equal(new[] { "w1 serviceWashing" }, events);
    }

    [Fact]
    public void InterlockListShowsItsMode()
    {
        using var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        var owner = new CPLLCSDKPairedAppliance(platform, new SOLNOTECApplianceDevice { ID = "a1", Name = "Robot" }, "robot");
        // The last argument 3 gives the three slots listed below as " 1| 2| 3".
        var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { ID = "l1", Name = "Modes" }, "mode", 3);
        Assert.Equal("", list.Current);
        list.setMode("Eco");
        Assert.Equal("Eco", list.Current);
        Assert.Equal(" 1| 2| 3", owner.liveValues.Values["mode"]);
        // The owner's "modeCurrent" live value follows the list's Current.
        Assert.Equal("Eco", owner.liveValues.Values["modeCurrent"]);
    }
}
