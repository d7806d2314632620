/*
 * Holds an observable list of SettingsData and saves or loads it as binary or XML. Every load ends
 * in SetData, which empties and refills the same collection instead of replacing it, so references
 * to SettingsList stay valid. Change tracking is delegated to each item: HasChanges asks every
 * item, and a successful save or load calls AcceptChanges on all of them.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Pelmemex.IMC.Data.Serialization;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Pelmemex.IMC.Data
{
    [Serializable]
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SettingsDataObject
    {
        /// <summary>
        /// A new object starts with one default SettingsData, and LoadXml depends on that entry
        /// existing.
        /// </summary>
        public SettingsDataObject()
        {
            SettingsList = new ObservableCollection<SettingsData>();
            SettingsList.Add(new SettingsData());
        }

        /// <summary>
        /// Reads the list that GetObjectData stores under "props".
        /// </summary>
        public SettingsDataObject(SerializationInfo info, StreamingContext context)
        {
            SettingsList = (ObservableCollection<SettingsData>)info.GetValue("props", typeof(ObservableCollection<SettingsData>));
        }

        public ObservableCollection<SettingsData> SettingsList { get; set; }

        public void AcceptChanges()
        {
            // The list is copied first because ForEach is defined on List and not on
            // ObservableCollection.
            SettingsList.ToList().ForEach(x => x.AcceptChanges());
        }

        /// <summary>
        /// Accepts either a whole SettingsDataObject or a bare list, wrapping the list. The method
        /// returns true when settings were found. With set false it only checks the bytes, and with
        /// set true a null result leaves the current list untouched.
        /// </summary>
        public bool ConvertBytesToDataset(byte[] dataset_bytes, bool set)
        {
            var result = Serialization.Serialization.ConvertByteArrayToDataset(dataset_bytes);
            var obj = result as SettingsDataObject;
            var list = result as ObservableCollection<SettingsData>;
            if (obj == null && list != null)
            {
                obj = new SettingsDataObject { SettingsList = list };
            }

            if (set)
            {
                SetData(obj);
            }
            return obj != null;
        }

        public byte[] ConvertToByteArray()
        {
            // Only the list is written, so loading yields the bare-list case in
            // ConvertBytesToDataset.
            return Serialization.Serialization.ConvertDataSetToByteArray(SettingsList);
        }

        public void CreateNewSetting(SettingsData setting)
        {
            SettingsList.Add(setting);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("props", SettingsList, typeof(ObservableCollection<SettingsData>));
        }

        public bool HasChanges()
        {
            // An empty list reports no changes.
            return SettingsList.Any(x => x.HasChanges());
        }

        public void LoadBinary(string filename)
        {
            // A missing or empty path is ignored, which leaves the current settings as they are.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                return;
            }

            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (var br = new BinaryReader(fs))
                {
                    // The whole file is read into memory before it is parsed.
                    ConvertBytesToDataset(br.ReadBytes((int)fs.Length), true);
                }
            }
        }

        public void LoadXml(string filename)
        {
            var obj = Serialization.Serialization.DeserializeFromXml(filename, new XmlSerializer(typeof(SettingsDataObject))) as SettingsDataObject;
            // XmlSerializer appends the file's settings after the default one that the constructor
            // adds, so that default is dropped.
            obj?.SettingsList.RemoveAt(0);
            // A file whose root is not a SettingsDataObject gives null, which SetData ignores.
            SetData(obj);
        }

        public void SaveBinary(string filename)
        {
            // With no filename nothing is written, and changes stay pending.
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            var datasetBytes = ConvertToByteArray();
            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                fs.Write(datasetBytes, 0, datasetBytes.Length);
            }
            // AcceptChanges runs only after the write has finished, so a failed write leaves the
            // changes pending.
            AcceptChanges();
        }

        public void SaveXml(string filename)
        {
            Serialization.Serialization.SerializeToXml(this, filename);
            AcceptChanges();
        }

        void SetData(SettingsDataObject data)
        {
            if (data == null)
                return;

            // Clearing and refilling the same collection raises collection-changed events for
            // anyone bound to it.
            SettingsList.Clear();
            data.SettingsList.ToList().ForEach(x => SettingsList.Add(x));
            // Loaded items are marked unchanged, so HasChanges is false right after a load.
            AcceptChanges();
        }
    }
}
