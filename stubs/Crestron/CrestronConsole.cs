/*
 * Stand-in for the control system's console (a device, not rebuilt here). PrintLine writes to
 * standard output. SendControlSystemCommand answers a command from a setting: the environment
 * variable CONSOLE_ followed by the command in capitals with every run of other characters as "_"
 * (CONSOLE_VER_P for "ver -p"); with no such setting it answers false.
 */
using System;
using System.Text.RegularExpressions;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string answer = Environment.GetEnvironmentVariable("CONSOLE_" + Regex.Replace((command ?? string.Empty).Trim().ToUpperInvariant(), "[^A-Z0-9]+", "_"));
            if (answer == null)
                return false;
            reply = answer;
            return true;
        }
    }
}
