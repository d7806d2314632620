/*
 * Wraps a slide row for binding as an INotifyPropertyChanged item; the constructor stores the row
 * and derives nothing.
 */
using static CytofShared.MCDSchema;
using System.ComponentModel;

namespace CytofShared
{
    public class ExtendedSlide : INotifyPropertyChanged
    {
        public ExtendedSlide(SlideRow slideRow)
        {
            this.SlideRow = slideRow;
        }

        public SlideRow SlideRow { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
