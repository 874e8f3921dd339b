/*
 * What the platform and the host need of a paired device: its device and category, the steps of
 * its life (link, update, dispose) and the actions and live values through which the host's user
 * controls it and sees its state.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Base;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
    public interface IPlatformExtension : IDisposable
    {
        string ID { get; }

        SOLNOTECBaseDevice Device { get; }

        DeviceUxCategory UxCategory { get; }

        CPLLCSDKSettings Settings { get; }

        CPLLCSDKLiveValues liveValues { get; }

        IEnumerable<string> Actions { get; }

        bool invoke(string action, string value);

        void Link();

        void setup();

        void Update();

        void onInitialize();

        void onUpdate();

        void updateDevice(SOLNOTECBaseDevice device);
    }
}
