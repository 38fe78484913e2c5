/*
 * Keeps string settings in a per-instance dictionary with no persistence, implementing the config
 * handler interface for the string case only. Save and Reload do nothing, so values last only as
 * long as the instance. The dictionary and list overloads, removal and user preferences throw
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Utility.EvvorioConfig
{
    /// <summary>
    /// Used for mono config
    /// </summary>
    public class EvvorioConfigLinuxInMemory : IEvvorioConfigHandler
    {
        /// <summary>
        /// Holds every value set through SetValue; nothing loads it from elsewhere.
        /// </summary>
        Dictionary<string, string> stringValues = new Dictionary<string, string>();

        public EvvorioConfigLinuxInMemory(String gwsid = "") { }

        public void GetValue(string Name, out string Value)
        {
            // A missing name yields an empty string rather than null, unlike the on-disk handler.
            Value = "";
            if (stringValues.ContainsKey(Name))
            {
                Value = stringValues[Name];
            }
        }

        public void GetValue(string Name, out Dictionary<string, string> Value)
        {
            throw new System.NotImplementedException();
        }

        public void GetValue(string Name, out List<Dictionary<string, string>> Value)
        {
            throw new System.NotImplementedException();
        }

        public void SetValue(string Name, string Value)
        {
            // Overwrites an existing name, so the latest SetValue for a name wins.
            if (stringValues.ContainsKey(Name))
            {
                stringValues[Name] = Value;
            }
            else
            {
                stringValues.Add(Name, Value);
            }
        }

        public void SetValue(string Name, Dictionary<string, string> Value)
        {
            throw new System.NotImplementedException();
        }

        public void SetValue(string Name, List<Dictionary<string, string>> Value)
        {
            throw new System.NotImplementedException();
        }

        public void RemoveValue(string Name)
        {
            throw new System.NotImplementedException();
        }

        public void GetUserPreferenceValue(string Name, out string Value)
        {
            throw new System.NotImplementedException();
        }

        public void SetUserPreferenceValue(string Name, string Value)
        {
            throw new System.NotImplementedException();
        }

        public void Save()
        {
            // no-op
        }

        public void Reload()
        {
            // no-op
        }

        /// <summary>
        /// Created on first use, wrapping the shared Debug.Log together with this instance.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (_InstanceLogger == null)
                    _InstanceLogger = new InstanceLogger(Debug.Log, this);

                return _InstanceLogger;
            }
        }

        private InstanceLogger _InstanceLogger;
    }
}
