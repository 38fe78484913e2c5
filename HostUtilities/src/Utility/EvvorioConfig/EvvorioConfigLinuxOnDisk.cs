/*
 * Keeps settings in memory and mirrors them to an XML appSettings file whose path joins the shared
 * path and name. String values are stored as given, while dictionary and list-of-dictionary values
 * are stored in the same map as JSON text and parsed back on read. Every SetValue that changes a
 * value rewrites the whole file at once, and Reload replaces the map with the file contents. File
 * opens retry with 250 ms pauses, a read-only instance never writes, and a comma-separated filter
 * can limit which keys reach the file. Map access goes through lock(this).
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Utility.EvvorioConfig
{
    public class EvvorioConfigLinuxOnDisk : IEvvorioConfigHandler
    {
        /// <summary>
        /// When true, Save only logs and returns, and the constructor skips its directory write
        /// check.
        /// </summary>
        bool readonly_;

        /// <summary>
        /// Retry count used by Save() and Reload, and by the constructor's initial load.
        /// </summary>
        public int Retries{ 
            get { return retries_; }
            set { retries_ = value; }
        }
        int retries_ = 5;

        /// <summary>
        /// The single in-memory store. Load swaps in a new dictionary rather than editing this one.
        /// </summary>
        Dictionary<string, string> stringValues = new Dictionary<string, string>();
        /// <summary>
        /// Keys allowed into the file; an empty set lets every key through.
        /// </summary>
        HashSet<string> saveFilters = new HashSet<string>();

        public EvvorioConfigLinuxOnDisk(String configSharedName, String configSharedPath,
            String saveFiltersString = "", bool readOnly = false, int retries = 5)
        {
            readonly_ = readOnly;
            retries_ = retries;

            if (saveFiltersString != null && saveFiltersString.Length > 0)
            {
                // Entries are kept exactly as split, so "a, b" adds "a" and " b", and "a,,b" also
                // adds an empty entry.
                String[] parts = saveFiltersString.Split(',');

                foreach (String p in parts)
                    saveFilters.Add(p);
            }

            // Under Path.Combine, a rooted configSharedName replaces the shared path.
            this.ConfigFilePath = Path.Combine(configSharedPath, configSharedName);

            // IsDirectoryWritableNoThrow creates the directory if it is missing and test-writes a
            // temporary file there. A writable instance will not start without passing that check.
            if (!readOnly && !Utilities.IsDirectoryWritableNoThrow(configSharedPath))
            {
                Log.WriteError("EvvorioConfigLinuxOnDisk failed to find write-accessible settings config dir");
                throw new Exception("Failed to find write-accessible settings config dir");
            }

            // With no file the map stays empty, and the first changing SetValue creates the file.
            if (!File.Exists(ConfigFilePath))
            {
                Log.WriteWarning("EvvorioConfigLinuxOnDisk no config file found at {0}, default settings will be used", ConfigFilePath);
            }
            else
            {
                Log.WriteInfo("EvvorioConfigLinuxOnDisk loading config file {0}", ConfigFilePath);
                // If every open attempt fails, Load only logs, and the instance starts empty
                // instead of throwing.
                Load(retries_);
            }
        }

        public void GetValue(string Name, out string Value)
        {
            lock (this)
            {
                // A missing name yields null, unlike the in-memory handler's empty string.
                Value = null;
                if (stringValues.ContainsKey(Name))
                {
                    Value = stringValues[Name];
                }
            }
        }

        public void GetValue(string Name, out Dictionary<string, string> Value)
        {
            lock (this)
            {
                Value = null;
                if (stringValues.Keys.Contains(Name))
                {
                    Value = new Dictionary<string, string>();
                    // Stored text that parses to something other than a JSON object gives an empty
                    // dictionary, not null.
                    JsonObject keyValuePairs = JsonValue.Parse(stringValues[Name]) as JsonObject;
                    if (keyValuePairs != null && keyValuePairs.Keys != null)
                    {
                        foreach (String k in keyValuePairs.Keys)
                        {
                            Value.Add(k, (string)keyValuePairs[k]);
                        }
                    }
                }
            }
        }
        public void GetValue(string Name, out List<Dictionary<string, string>> Value)
        {
            lock (this)
            {
                Value = null;
                if (stringValues.Keys.Contains(Name))
                {
                    // Each array element becomes one dictionary. An element that is not an object
                    // still adds an empty one, so positions match the stored array.
                    Value = new List<Dictionary<string, string>>();
                    JsonArray keyValueArray = JsonValue.Parse(stringValues[Name]) as JsonArray;
                    if (keyValueArray != null)
                    {
                        for (int i = 0; i < keyValueArray.Count; ++i)
                        {
                            Dictionary<string, string> d = new Dictionary<string, string>();
                            JsonObject keyValuePairs = keyValueArray[i] as JsonObject;
                            if (keyValuePairs != null && keyValuePairs.Keys != null)
                            {
                                foreach (String k in keyValuePairs.Keys)
                                {
                                    d.Add(k, (string)keyValuePairs[k]);
                                }
                            }
                            Value.Add(d);
                        }
                    }
                }
            }
        }

        public void SetValue(string Name, string Value)
        {
            lock (this)
            {
                // Only a new name or a different value triggers a save, so setting the same value
                // again costs no file write.
                bool changed = false;
                if (stringValues.ContainsKey(Name))
                {
                    changed = stringValues[Name] != Value;
                    stringValues[Name] = Value;
                }
                else
                {
                    stringValues.Add(Name, Value);
                    changed = true;
                }

                if (changed)
                {
                    // Save runs while this lock is held. Its own lock(this) re-enters the same
                    // monitor on this thread.
                    Save();
                }
            }
        }
        public void SetValue(string Name, Dictionary<string, string> Value)
        {
            lock (this)
            {
                bool changed = false;
                JsonObject KeyValuePairs = new JsonObject();
                foreach (string k in Value.Keys)
                {
                    KeyValuePairs[k] = Value[k];
                }
                // Serialising to text lets the JSON live in the same string map and file. The
                // change check compares these texts.
                StringWriter s = new StringWriter();

                KeyValuePairs.Save(s);

                if (stringValues.Keys.Contains(Name))
                {
                    string old = stringValues[Name];
                    string current = s.ToString();
                    changed = old != current;
                    stringValues[Name] = current;
                }
                else
                {
                    stringValues.Add(Name, s.ToString());
                    changed = true;
                }

                if (changed)
                {
                    Save();
                }
            }
        }

        public void SetValue(string Name, List<Dictionary<string, string>> Value)
        {
            lock (this)
            {
                bool changed = false;
                // Each dictionary becomes one JSON object, kept in list order.
                JsonArray keyValueArray = new JsonArray();
                foreach (Dictionary<string, string> d in Value)
                {
                    JsonObject KeyValuePairs = new JsonObject();
                    foreach (string k in d.Keys)
                    {
                        KeyValuePairs[k] = d[k];
                    }
                    keyValueArray.Add(KeyValuePairs);
                }
                StringWriter s = new StringWriter();

                keyValueArray.Save(s);

                if (stringValues.Keys.Contains(Name))
                {
                    String old = stringValues[Name];
                    String current = s.ToString();
                    changed = old != current;
                    stringValues[Name] = current;
                }
                else
                {
                    stringValues.Add(Name, s.ToString());
                    changed = true;
                }

                if (changed)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Removal does not call Save. The file still holds the key until a later save rewrites it,
        /// and a Reload before then brings the key back.
        /// </summary>
        public void RemoveValue(string Name)
        {
            lock (this)
            {
                if (stringValues.Keys.Contains(Name))
                {
                    stringValues.Remove(Name);
                }
            }
        }

        public void GetUserPreferenceValue(string Name, out string Value)
        {
            throw new System.NotImplementedException();
        }

        public void SetUserPreferenceValue(string Name, string Value)
        {
            throw new System.NotImplementedException();
        }


        public void Reload()
        {
            // File reading happens inside the lock, so other getters and setters wait for the load
            // to finish.
            lock (this)
            {
                Load(retries_);
            }
        }

        /// <summary>
        /// Makes one open attempt, then up to retries more, each after a 250 ms pause. With 5
        /// retries that is at most six attempts and about 1.25 s of waiting. If all of them fail,
        /// the current values stay.
        /// </summary>
        void Load(int retries)
        {
            FileStream fileconfig = null;
            int iRetry = 0;
            try
            {
                fileconfig = File.OpenRead(ConfigFilePath);
            }
            catch (Exception e)
            {
                Log.WriteError("Load OpenRead config file: {0} Error: {1}.", ConfigFilePath, e.Message);
            }

            while (fileconfig == null && iRetry++ < retries)
            {
                Task.Delay(250).Wait();
                try
                {
                    fileconfig = File.OpenRead(ConfigFilePath);
                }
                catch (Exception e)
                {
                    Log.WriteError("Load OpenRead retry({0}) config file: {1} Error: {2}.", iRetry, ConfigFilePath, e.Message);
                }
            }

            if (fileconfig == null)
            {
                Log.WriteError("Load failed to OpenRead config file: {0}", ConfigFilePath);
                return;
            }

            // Read into a new store that replaces the values only when the whole file has
            // loaded, so a parse error keeps the previous values.
            var loaded = new Dictionary<string, string>();

            try
            {
                XmlDocument map = new XmlDocument();
                map.Load(fileconfig);

                //loading appSettings;
                XmlNodeList keys = map.GetElementsByTagName("add");
                // keys holds every add element anywhere in the document, not only those under
                // appSettings. An element lacking either attribute is skipped.
                for (int i = 0; i < keys.Count; ++i)
                {
                    var key = keys[i]?.Attributes?["key"]?.InnerText;
                    var value = keys[i]?.Attributes?["value"]?.InnerText;
                    if (key != null && value != null)
                    {
                        // A duplicate key takes the later value.
                        loaded[key] = value;
                    }
                }
                // Keys absent from the file, including ones the save filter kept out, are gone
                // after this swap.
                stringValues = loaded;
            }
            catch (Exception e)
            {
                // The stream is disposed on both the error path and the success path, so the file
                // is not left open.
                fileconfig.Dispose();
                Log.WriteError("Load Loading config file: {0} Error: {1}.", ConfigFilePath, e.Message);
                return;
            }

            fileconfig.Dispose();
        }

        public void Save()
        {
            this.Save(this.retries_);
        }
        public void Save(int retries)
        {
            if (readonly_)
            {
                Log.WriteInfo("Save ignoring attempted write in readonly mode: {0}", ConfigFilePath);
                return;
            }

            Log.WriteInfo("Save starting OpenWrite config file: {0}", ConfigFilePath);
            FileStream fileconfig = null;
            int iRetry = 0;
            try
            {
                // FileMode.Create truncates an existing file as it opens. FileShare.None keeps
                // others from opening the file until it is disposed.
                fileconfig = System.IO.File.Open(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (Exception e)
            {
                Log.WriteError("Save OpenWrite config file: {0} Error: {1}.", ConfigFilePath, e.Message);
            }

            // Uses the same retry pattern as Load: one attempt plus up to retries more, 250 ms
            // apart.
            while (fileconfig == null && iRetry++ < retries)
            {
                Task.Delay(250).Wait();
                try
                {
                    fileconfig = System.IO.File.Open(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                }
                catch (Exception e)
                {
                    Log.WriteError("Save OpenWrite retry({0}) config file: {1} Error: {2}.", iRetry, ConfigFilePath, e.Message);
                }
            }

            if (fileconfig == null)
            {
                Log.WriteError("Save failed to OpenWrite config file: {0}", ConfigFilePath);
                return;
            }

            // The file is opened before the lock is taken, so the lock covers only enumerating the
            // map and writing it.
            lock (this)
            {
                try
                {
                    var settings = new XmlWriterSettings()
                    {
                        Encoding = System.Text.Encoding.UTF8,
                        Indent = true,
                    };

                    // Writes configuration/appSettings with one add element per key, the shape
                    // that Load reads back.
                    using (var writer = XmlWriter.Create(fileconfig, settings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("configuration");
                        writer.WriteStartElement("appSettings");
                        foreach (var i in stringValues.Keys)
                        {
                            // For example, with the filter "a,b" a key named c stays in memory but
                            // is not written.
                            if (saveFilters.Count <= 0 || saveFilters.Contains(i)) // filter must contain value to be saved
                            {
                                writer.WriteStartElement("add");
                                writer.WriteAttributeString("key", i);
                                writer.WriteAttributeString("value", stringValues[i]);
                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                        writer.Flush();
                    }
                }
                catch (Exception e)
                {
                    fileconfig.Dispose();
                    Log.WriteError("Save writing config file: {0} Error: {1}.", ConfigFilePath, e.Message);
                    return;
                }

                fileconfig.Dispose();

                Log.WriteInfo("Save completed writing config file: {0}", ConfigFilePath);
            }
        }

        /// <summary>
        /// Set once by the constructor from the shared path and name.
        /// </summary>
        string ConfigFilePath { get; set; }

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
