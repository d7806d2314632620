/*
 * Holds only an empty constructor.
 */
using BitMiracle.LibTiff.Classic;

namespace Pelmemex.IMC.ImageProcessing.OmeTiff
{
    public class MCDtoOME
    {
        public MCDtoOME()
        {

        }
    }
}
