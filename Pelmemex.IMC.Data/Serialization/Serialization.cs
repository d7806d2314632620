/*
 * These static helpers convert the settings list to and from BinaryFormatter bytes, and save or
 * load objects as XML files. The byte methods work on memory streams, and the XML methods work on
 * files given by path. When reading, the binder limits which types are read to the collection
 * shapes that the byte writer produces for SettingsData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Serialization;
using Pelmemex.Shared.ComponentModel;

namespace Pelmemex.IMC.Data.Serialization
{
    public static class Serialization
    {
        public static object ConvertByteArrayToDataset(byte[] array)
        {
            // The stream reads the caller's array and does not copy it.
            using (var strm = new MemoryStream(array))
            {
                // Only the types that ConvertDataSetToByteArray writes for the settings list
                // are read.
                var formatter = new BinaryFormatter
                {
                    Binder = new AllowedTypesBinder(typeof(ObservableCollection<SettingsData>), typeof(ObservableCollection<>).GetNestedType("SimpleMonitor", BindingFlags.NonPublic).MakeGenericType(typeof(SettingsData)), typeof(List<SettingsData>), typeof(SettingsData))
                };
                return formatter.Deserialize(strm);
            }
        }

        public static byte[] ConvertDataSetToByteArray(object obj)
        {
            using (var ms = new MemoryStream())
            {
                // No binder is set when writing, so any serializable graph is accepted.
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The caller's serializer decides the expected root type. FileMode.Open throws if the file
        /// is missing.
        /// </summary>
        public static object DeserializeFromXml(string filename, XmlSerializer serializer)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                var reader = XmlReader.Create(fs);
                return serializer.Deserialize(reader);
            }
        }

        public static void SerializeToXml(object obj, string filename)
        {
            // The serializer is built from the runtime type, so a derived object is written with
            // its own members. File.Create overwrites any existing file.
            var serializer = new XmlSerializer(obj.GetType());
            using (var stream = File.Create(filename))
            {
                serializer.Serialize(stream, obj);
            }
        }
    }
}
