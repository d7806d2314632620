using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;

namespace Pelmemex.IMC.Data.Serialization
{
    public static class Serialization
    {
        public static object ConvertByteArrayToDataset(byte[] array)
        {
            var obj = new object();
            try
            {
                using (var strm = new MemoryStream(array))
                {
                    var formatter = new BinaryFormatter { Binder = new SettingsBinder() };
                    obj = formatter.Deserialize(strm);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return obj;
        }

        public static byte[] ConvertDataSetToByteArray(object obj)
        {
            byte[] buf = null;
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                buf = ms.ToArray();
            }
            return buf;
        }

        public static object DeserializeFromXml(string filename, XmlSerializer serializer)
        {
            var obj = new object();
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var reader = XmlReader.Create(fs);
                obj = serializer.Deserialize(reader);
            }
            return obj;
        }

        public static void SerializeToXml(object obj, string filename)
        {
            var xdsx = new XmlSerializer(obj.GetType());
            using (var stream = File.Create(filename))
            {
                xdsx.Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Admits only the types that ConvertDataSetToByteArray writes for the settings list.
        /// </summary>
        private sealed class SettingsBinder : SerializationBinder
        {
            private static readonly Type[] Allowed =
            {
                typeof(ObservableCollection<SettingsData>),
                typeof(ObservableCollection<>).GetNestedType("SimpleMonitor", BindingFlags.NonPublic).MakeGenericType(typeof(SettingsData)),
                typeof(List<SettingsData>),
                typeof(SettingsData),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (!Allowed.Contains(type))
                    throw new SerializationException("Unexpected type in settings data: " + typeName);
                return type;
            }
        }
    }
}
