/*
 * Holds a colour as three float channels in blue, green, red order, with Gray as a shortcut that
 * fills all three.
 */
namespace Pelmemex.IMC.Contracts
{
    public class BGR
    {
        private float gray;
        public BGR(float blue, float green, float red)
        {
            this.B = blue;
            this.G = green;
            this.R = red;
        }

        public BGR()
        {
        }

        public float B { get; set; }
        public float G { get; set; }
        public float Gray
        {
            get
            {
                return this.gray;
            }
            // Assigning 0.5 sets B, G and R to 0.5, but later writes to B, G or R do not update
            // the stored gray.
            set
            {
                this.gray = value;
                this.B = value;
                this.G = value;
                this.R = value;
            }
        }

        public float R { get; set; }

        public override string ToString()
        {
            return string.Format("[{0},{1},{2}]", this.B, this.G, this.R);
        }
    }
}
