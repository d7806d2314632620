/*
 * Holds summary statistics for an image: size, minimum, maximum, integral, mean, standard
 * deviation, coefficient of variation and a distance.
 */
namespace Pelmemex.IMC.Contracts
{
    public class ImageStats
    {
        public double CVPercentage { get; set; }
        public int Distance { get; set; }
        public int Height { get; set; }
        public double Integral { get; set; }
        public double Max { get; set; }
        public double Mean { get; set; }
        public double Min { get; set; }
        public double StdDev { get; set; }
        public int Width { get; set; }

        /// <summary>
        /// Prints one value per line, each double to one decimal; StdDev and Distance are left out.
        /// </summary>
        public override string ToString()
        {
            return $"Height: {this.Height}\nWidth: {this.Width}\nMin: {this.Min:F1}\nMax: {this.Max:F1}\nIntegral: {this.Integral:F1}\nMean: {this.Mean:F1}\nCV(%): {this.CVPercentage:F1}";
        }
    }
}
