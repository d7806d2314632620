/*
 * Thin wrapper over an imported SettingsDataObject. The part is exported as non-shared, so each
 * import gets its own instance and its own remembered filename. The load methods store the
 * filename they are given, and the save methods reuse it when called without one. For example,
 * LoadXml("a.xml") followed by SaveBinary() writes binary data to "a.xml".
 */
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;

namespace Pelmemex.IMC.Data
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SettingsDAL
    {
        /// <summary>
        /// Set by composition after construction, so it is not assigned until the part has been
        /// composed.
        /// </summary>
        [Import]
        private SettingsDataObject settingsDataset;

        private string filename = string.Empty;

        public SettingsDataObject GetSettingsDataset()
        {
            return settingsDataset;
        }

        public void CreateNew(SettingsData row)
        {
            settingsDataset.CreateNewSetting(row);
        }

        public ObservableCollection<SettingsData> GetSettings()
        {
            return settingsDataset.SettingsList;
        }

        public bool HasChanges()
        {
            return settingsDataset.HasChanges();
        }

        public void LoadBinary(string filename)
        {
            this.filename = filename;
            settingsDataset.LoadBinary(this.filename);
        }

        public void LoadXml(string filename)
        {
            this.filename = filename;
            settingsDataset.LoadXml(this.filename);
        }

        /// <summary>
        /// An empty or null argument keeps the last filename; before any load or named save, that
        /// filename is an empty string.
        /// </summary>
        public void SaveBinary(string filename = "")
        {
            if (!string.IsNullOrEmpty(filename))
                this.filename = filename;

            settingsDataset.SaveBinary(this.filename);
        }

        public void SaveXml(string filename = "")
        {
            if (!string.IsNullOrEmpty(filename))
                this.filename = filename;

            settingsDataset.SaveXml(this.filename);
        }
    }
}
