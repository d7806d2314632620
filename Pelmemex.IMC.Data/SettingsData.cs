/*
 * Holds one settings entry, a pixel size in micrometres that defaults to 1 and is shown in
 * property grids as "PixelSize (um)", and reports no validation errors for any column.
 */
using Pelmemex.Shared.ComponentModel;
using System;
using System.ComponentModel;

namespace Pelmemex.IMC.Data
{
    [Serializable]
    public class SettingsData : NotifyPropertyChangedBase, IDataErrorInfo
    {
        private double pixelSizeUm = 1;

        [DisplayName("PixelSize (um)")]
        [Browsable(true)]
        public double PixelSize
        {
            get => pixelSizeUm;
            set => SetProperty(ref pixelSizeUm, value);
        }

        [Browsable(false)]
        public string Error => string.Empty;

        [Browsable(false)]
        public string this[string columnName] => Validate(columnName);

        public string Validate(string columnName)
        {
            return string.Empty;
        }
    }
}
