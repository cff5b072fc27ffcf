// Stand-in for the phone platform: the app's isolated settings, kept in memory and saved with
// DataContractSerializer to a file in the store folder that PHONE_STORE names ("store" if unset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings applicationSettings;
        readonly Dictionary<string, object> values;

        IsolatedStorageSettings(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = new IsolatedStorageSettings(Store.Read(Path.Combine(Store.Folder, "settings.xml")))); }
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool Remove(string key)
        {
            return values.Remove(key);
        }

        public void Save()
        {
            Store.Write(Path.Combine(Store.Folder, "settings.xml"), values);
        }

        // As the phone does when the app ends: the settings that the app opened are written.
        internal static void SaveOpened()
        {
            if (applicationSettings != null)
                applicationSettings.Save();
        }
    }

    // Files of named values, in the store folder; each file lists the types of its values first, so
    // that they read back as they were written.
    internal static class Store
    {
        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable("PHONE_STORE") ?? "store"; }
        }

        internal static void Write(string path, IDictionary<string, object> values)
        {
            Dictionary<string, object> copy = new Dictionary<string, object>(values);
            Type[] types = copy.Values.Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (XmlWriter writer = XmlWriter.Create(path + ".new"))
            {
                writer.WriteStartElement("store");
                foreach (Type type in types)
                    writer.WriteElementString("type", type.AssemblyQualifiedName);
                new DataContractSerializer(copy.GetType(), types).WriteObject(writer, copy);
                writer.WriteEndElement();
            }
            File.Move(path + ".new", path, true);
        }

        internal static Dictionary<string, object> Read(string path)
        {
            if (!File.Exists(path))
                return new Dictionary<string, object>();
            using (XmlReader reader = XmlReader.Create(path))
            {
                reader.ReadStartElement("store");
                List<Type> types = new List<Type>();
                while (reader.IsStartElement("type"))
                    types.Add(Type.GetType(reader.ReadElementContentAsString()));
                return (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>), types).ReadObject(reader);
            }
        }
    }
}
