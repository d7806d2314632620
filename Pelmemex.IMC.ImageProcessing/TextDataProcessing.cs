/*
 * Writes tab-separated summary tables of ROI channel settings to text files: a header line, then
 * one line per channel in enumeration order. Each line joins an object array with the delimiter.
 * Decimal settings use two-decimal formatting in the current culture, so the decimal separator
 * depends on the machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Pelmemex.Shared.DataExtensions;
using System.ComponentModel.Composition;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TextDataProcessing
    {
        private static readonly string dlmS = "\t";

        public void CreateMultiPageSumData(IEnumerable<ROIChannel> channels, string filename)
        {
            try
            {
                string header = "Page" + dlmS
                    + "Channel" + dlmS
                    + "Label" + dlmS
                    + "MinValue" + dlmS
                    + "MaxValue";


                // Page is the zero-based position of the channel in the sequence. The projection
                // is lazy and runs while the file is open.
                var values = channels.Select((roi, index) => new object[] { index, roi.Channel, roi.Label, roi.MinValue.ToString("F2"), roi.MaxValue.ToString("F2") });

                // File.CreateText replaces any existing file.
                using (StreamWriter sw = File.CreateText(filename))
                {
                    sw.WriteLine(header);
                    values.DoForEach((line) => sw.WriteLine(string.Join(dlmS, line)));
                }
            }
            catch (Exception ex)
            { throw ex; }
        }

        public void CreateImageSumData(string filename, IEnumerable<ROIChannel> roiParams)
        {
            string header = "Channel" + dlmS
                + "Label" + dlmS
                + "Color" + dlmS
                + "ThresholdMin" + dlmS
                + "ThresholdMax" + dlmS
                + "Gamma" + dlmS
                + "ColorMin(%)" + dlmS
                + "ColorMax(%)" + dlmS
                + "Red(%)" + dlmS
                + "Green(%)" + dlmS
                + "Blue(%)";

            try
            {
                var values = roiParams.Select(roi => new object[]
                                              {
                                                  roi.Channel,
                                                  roi.Label,
                                                  roi.ColorCode,
                                                  roi.I_MinQ.ToString("F2"),
                                                  roi.I_MaxQ.ToString("F2"),
                                                  roi.Gamma.ToString("F2"),
                                                  roi.Cch_Min.ToString(),
                                                  roi.Cch_Max.ToString(),
                                                  roi.RchPercent.ToString(),
                                                  roi.GchPercent.ToString(),
                                                  roi.BchPercent.ToString()
                                              });

                // The extension is always forced to .txt, so "summary.csv" is written as
                // "summary.txt".
                using (StreamWriter sw = File.CreateText(Path.ChangeExtension(filename, ".txt")))
                {
                    sw.WriteLine(header);
                    values.DoForEach((line) => sw.WriteLine(string.Join(dlmS, line)));
                }
            }
            catch (Exception ex) { throw ex; }
        }
    }
}
