using System.Collections.Generic;

namespace Proxy.Mono.Utility.EvvorioConfig
{
    /// <summary>
    /// A store of named settings: plain strings, string dictionaries and lists of them.
    /// </summary>
    public interface IEvvorioConfigHandler
    {
        void GetValue(string Name, out string Value);
        void GetValue(string Name, out Dictionary<string, string> Value);
        void GetValue(string Name, out List<Dictionary<string, string>> Value);
        void SetValue(string Name, string Value);
        void SetValue(string Name, Dictionary<string, string> Value);
        void SetValue(string Name, List<Dictionary<string, string>> Value);
        void RemoveValue(string Name);
        void GetUserPreferenceValue(string Name, out string Value);
        void SetUserPreferenceValue(string Name, string Value);
        void Save();
        void Reload();
    }
}
