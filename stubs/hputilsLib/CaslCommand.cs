// Stand-in for hputilsLib's CaslCommand (the notebook light service, a COM server). The service is
// present only when the environment variable HPUTILSLIB_CAPABILITIES names an existing file: the
// capabilities XML that Get("LED.VersionAndCapabilities") returns. Otherwise creating a
// CaslCommand throws as for an unregistered COM class. Set keeps the last value for each name,
// for the whole process, and Get of that name returns it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace hputilsLib
{
    public class CaslCommand
    {
        private const string Capabilities = "LED.VersionAndCapabilities";
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        private readonly string capabilitiesFile;

        public CaslCommand()
        {
            capabilitiesFile = Environment.GetEnvironmentVariable("HPUTILSLIB_CAPABILITIES");
            if (string.IsNullOrEmpty(capabilitiesFile) || !File.Exists(capabilitiesFile))
            {
                throw new COMException("Class not registered", unchecked((int)0x80040154));
            }
        }

        /// <summary>
        /// Null for a name that was never set.
        /// </summary>
        public void Get(string name, out object value)
        {
            if (name == Capabilities)
            {
                value = File.ReadAllText(capabilitiesFile);
                return;
            }
            lock (Values)
            {
                string stored;
                value = Values.TryGetValue(name, out stored) ? stored : null;
            }
        }

        public void Set(string name, string value)
        {
            lock (Values)
            {
                Values[name] = value;
            }
        }
    }
}
