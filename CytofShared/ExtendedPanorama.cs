/*
 * Wraps a panorama row and, when constructed, fills in its size and status from the stored slide
 * positions and image offsets.
 */
using static CytofShared.MCDSchema;
using System.ComponentModel;

namespace CytofShared
{
    public class ExtendedPanorama : INotifyPropertyChanged
    {
        public ExtendedPanorama(PanoramaRow panoramaRow)
        {
            this.PanoramaRow = panoramaRow;
            // Width is X3 minus X1 and height is Y1 minus Y3, so X1 1000 and X3 4000 give 3000 µm.
            this.PanoramaRow.WidthUm = panoramaRow.SlideX3PosUm - panoramaRow.SlideX1PosUm;
            this.PanoramaRow.HeightUm = panoramaRow.SlideY1PosUm - panoramaRow.SlideY3PosUm;
            // Equal offsets mean no image bytes, which counts as Pending.
            this.PanoramaRow.Status = (panoramaRow.ImageEndOffset > panoramaRow.ImageStartOffset) ? PanoramaStatus.Done : PanoramaStatus.Pending;
        }

        public PanoramaRow PanoramaRow { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
