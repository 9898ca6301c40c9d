/*
 * Keeps process-wide registries that other runtime parts reach by name. Operations are keyed by
 * string and run through OP.DoOperation, data getters are keyed by string and read through
 * DATA.Poll, and typed configuration items live as Item elements of SystemConfig.xml and are read
 * or written through SC. Each static facade reaches its store through Singleton<...>.Instance, so
 * the manager instance holds the state. Most Initialize methods here only log, but
 * SCManager.Initialize loads the XML, and it must succeed before SC can find any item. CONFIG
 * reads raw files from the config directory and forwards key polls to SC.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.OperationCenter
{
    public class OperationManager
    {
        /// <summary>
        /// Handlers keyed by operation name; a later Subscribe with the same name replaces the
        /// earlier handler, and the concurrent dictionary lets registration and lookup happen on
        /// different threads.
        /// </summary>
        internal readonly ConcurrentDictionary<string, Func<string, object[], bool>> Operations = new ConcurrentDictionary<string, Func<string, object[], bool>>();

        public void Initialize()
        {
            LOG.Write("OperationManager initialized");
        }
    }

    public static class OP
    {
        public static void Subscribe(string name, Func<string, object[], bool> operation)
        {
            // Indexer assignment adds or overwrites, so subscribing a name twice never throws.
            Singleton<OperationManager>.Instance.Operations[name] = operation;
        }

        public static bool DoOperation(string name, params object[] args)
        {
            Func<string, object[], bool> operation;
            // An unknown name posts a DefaultWarning event and returns false instead of throwing.
            if (!Singleton<OperationManager>.Instance.Operations.TryGetValue(name, out operation))
            {
                EV.PostMessage("System", EventEnum.DefaultWarning, "System", "Operation " + name + " is not defined");
                return false;
            }
            // The handler receives its own name as the first argument, and a null args array is
            // replaced by an empty one, so handlers can always read args.Length.
            return operation(name, args ?? new object[0]);
        }
    }
}

namespace Torrozo.Core.RT.DataCenter
{
    public class DataManager
    {
        /// <summary>
        /// Getters are stored, not values, so each Poll calls the getter at that moment.
        /// </summary>
        internal readonly ConcurrentDictionary<string, Func<object>> Items = new ConcurrentDictionary<string, Func<object>>();

        public void Initialize()
        {
            LOG.Write("DataManager initialized");
        }
    }

    public static class DATA
    {
        internal static IEnumerable<string> Keys
        {
            // Returns a sorted view of the keys, so lists built from it appear in name order.
            get { return Singleton<DataManager>.Instance.Items.Keys.OrderBy(k => k); }
        }

        public static void Subscribe(string key, Func<object> getter)
        {
            Singleton<DataManager>.Instance.Items[key] = getter;
        }

        public static object Poll(string key)
        {
            Func<object> getter;
            // An unknown key returns null, the same as a getter that throws, so callers cannot
            // tell the two cases apart from the result.
            if (!Singleton<DataManager>.Instance.Items.TryGetValue(key, out getter))
                return null;
            try
            {
                return getter();
            }
            catch (Exception ex)
            {
                LOG.Error("Poll " + key, ex);
                return null;
            }
        }

        public static Dictionary<string, object> PollData(IEnumerable<string> keys)
        {
            // Distinct keeps ToDictionary from throwing on repeated keys; for example, keys {a, b,
            // a} give two entries.
            return keys.Distinct().ToDictionary(k => k, Poll);
        }
    }
}

namespace Torrozo.Core.RT.SCCore
{
    public class SCManager
    {
        private XDocument _doc;
        private string _file;

        public bool Initialize()
        {
            try
            {
                // The file name is appended to the directory string with no separator added.
                _file = PathManager.GetCfgDir() + "SystemConfig.xml";
                _doc = XDocument.Load(_file);
                LOG.Write("SCManager initialized");
                return true;
            }
            catch (Exception ex)
            {
                // After a failed load _doc stays null, so Find returns null for every name and
                // GetItemValue returns null.
                LOG.Error("SCManager initialize", ex);
                return false;
            }
        }

        public void Terminate()
        {
        }

        internal XElement Find(string name)
        {
            // Takes the first Item child of the root whose Name attribute equals name, so later
            // duplicates are ignored.
            return _doc == null ? null : _doc.Root.Elements("Item").FirstOrDefault(e => (string)e.Attribute("Name") == name);
        }

        internal void Save()
        {
            // Locking the document serializes file writes from concurrent SetItemValue calls.
            lock (_doc)
                _doc.Save(_file);
        }
    }

    public static class SC
    {
        public static object GetItemValue(string name)
        {
            var item = Singleton<SCManager>.Instance.Find(name);
            // The Value text is converted to the CLR type chosen by the Type attribute. For
            // example, Type="Integer" with Value="42" gives the int 42. Text that does not parse
            // makes Convert.ChangeType throw.
            return item == null ? null : Convert.ChangeType((string)item.Attribute("Value"), ItemType(item));
        }

        public static void SetItemValue(string name, object value)
        {
            var item = Singleton<SCManager>.Instance.Find(name);
            if (item == null)
            {
                EV.PostMessage("System", EventEnum.DefaultWarning, "System", "SC item " + name + " is not defined");
                return;
            }
            // The value is converted to the item's declared type before it is stored, so a value
            // that cannot convert throws before anything changes. The whole file is saved after
            // every set.
            item.SetAttributeValue("Value", Convert.ChangeType(value, ItemType(item)));
            Singleton<SCManager>.Instance.Save();
        }

        private static Type ItemType(XElement item)
        {
            // A missing or unrecognized Type falls back to string, so such items come back as raw
            // text.
            switch ((string)item.Attribute("Type"))
            {
                case "Integer":
                    return typeof(int);
                case "Double":
                    return typeof(double);
                case "Bool":
                    return typeof(bool);
                default:
                    return typeof(string);
            }
        }
    }
}

namespace Torrozo.Core.RT.ConfigCenter
{
    public class ConfigManager
    {
        public void Initialize()
        {
            LOG.Write("ConfigManager initialized");
        }
    }

    public static class CONFIG
    {
        public static string GetFileContent(string fileName)
        {
            // Reads the whole file at once; a missing file throws FileNotFoundException.
            return File.ReadAllText(PathManager.GetCfgDir() + fileName);
        }

        public static object Poll(string key)
        {
            // Config keys are SC item names, so an unknown key yields null.
            return SC.GetItemValue(key);
        }

        public static Dictionary<string, object> PollConfig(IEnumerable<string> keys)
        {
            return keys.Distinct().ToDictionary(k => k, Poll);
        }
    }
}
