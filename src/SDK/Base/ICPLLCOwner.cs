/*
 * What a device handler needs of the paired device that owns it: its settings, its live values,
 * its own configuration, and the places to declare actions and events and to raise an event.
 */
using System;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Base
{
    public interface ICPLLCOwner
    {
        CPLLCSDKSettings Settings { get; }

        CPLLCSDKLiveValues liveValues { get; }

        CPLLCIO IO { get; set; }

        DataDrivenConfigurationController ConfigurationController { get; set; }

        void addAction(string name, Action<string> action);

        void addEvent(string name);

        bool raiseEvent(string name);
    }
}
