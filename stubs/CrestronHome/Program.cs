/*
 * Stand-in for Crestron Home, the host program that loads the driver (not rebuilt here); it does
 * the host's part and no more. It creates the platform, applies the login step with the openHAB
 * IP, port and token from its command line, and each further argument "<item id>=<value>" as an
 * option of the same step (true/false a flag, a whole number a number, else text), as the host's
 * user sets them (Test, then Apply), and prints each step's errors, lists the paired devices with
 * their kind, live values and actions, then reads typed lines "<device id> <action> [value]" and
 * hands each to that device's action; "<device id> trigger" triggers the device as the user
 * "console", "list" lists again and "quit" ends. Live-value changes and events are printed as they
 * come.
 * Usage: dotnet run --project stubs/CrestronHome -- <ip> <port> [token [<item id>=<value> ...]]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.OpenHAB.Platform;
using SOLNOTEC.SDK.Platform;

namespace CrestronHome.Stub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            long port;
            if (args.Length < 2 || !long.TryParse(args[1], out port) || args.Skip(3).Any(option => !option.Contains("=")))
            {
                Console.Error.WriteLine("usage: CrestronHome <ip> <port> [token [<item id>=<value> ...]]");
                return 2;
            }
            Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            Console.WriteLine($"{platform.Module} driver {platform.Identity}, {platform.Device.URL}");
            DelegateDataDrivenConfigurationController controller = (DelegateDataDrivenConfigurationController)platform.ConfigurationController;
            string step = controller.Args.Definition.Items.First(item => item.Id == "pLLLIP").StepId;
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
            {
                ["pLLLIP"] = new DriverEntityValue(args[0]),
                ["pLLLPort"] = new DriverEntityValue(port),
                ["pLLLToken"] = new DriverEntityValue(args.Length > 2 ? args[2] : string.Empty)
            };
            foreach (string[] option in args.Skip(3).Select(option => option.Split(new[] { '=' }, 2)))
            {
                bool flag;
                long number;
                values[option[0]] = new DriverEntityValue(bool.TryParse(option[1], out flag) ? flag :
                    long.TryParse(option[1], out number) ? (object)number : option[1]);
            }
            foreach (DataDrivenConfigurationController.ApplyConfigurationAction action in new[] {
                DataDrivenConfigurationController.ApplyConfigurationAction.Test, DataDrivenConfigurationController.ApplyConfigurationAction.Apply })
            {
                ConfigurationItemErrors errors = controller.ApplyConfigurationItems(action, step, values);
                Console.WriteLine($"{action} {step}: " + (errors == null || errors.Count == 0 ? "no errors" :
                    string.Join(", ", errors.Select(error => $"{error.Key}: {error.Value}"))));
            }
            list(platform);
            platform.onLive = (device, name, text) => Console.WriteLine($"{device.ID} {name} = {text}");
            platform.onEvent = (device, name) => Console.WriteLine($"{device.ID} event {name}");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 1 && words[0] == "list")
                {
                    list(platform);
                    continue;
                }
                var paired = words.Length < 2 ? null : platform.Paired.FirstOrDefault(device => device.ID == words[0]);
                if (paired is CPLLCSDKPlatformExtension extension && words.Length == 2 && words[1] == "trigger")
                {
                    extension.Trigger("console");
                }
                else if (paired == null || !paired.invoke(words[1], words.Length > 2 ? words[2] : string.Empty))
                {
                    Console.WriteLine("type <device id> <action> [value], <device id> trigger, list or quit");
                }
            }
            platform.Dispose();
            return 0;
        }

        private static void list(Platform platform)
        {
            foreach (var device in platform.Paired.OrderBy(device => device.ID))
            {
                Console.WriteLine($"{device.ID} [{device.UxCategory} {device.Settings.ui}] " +
                    string.Join(", ", device.liveValues.Values.Select(value => $"{value.Key}={value.Value}")) +
                    " actions: " + string.Join(" ", device.Actions));
            }
        }
    }
}
