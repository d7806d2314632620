/*
 * Pairs a channel name with a float value; its string form shows only the value.
 */
namespace Pelmemex.IMC.Contracts
{
    public struct ChannelValue
    {
        public string ChannelName { get; set; }
        public float Value { get; set; }

        public override string ToString()
        {
            return string.Format("{0}", this.Value);
        }
    }
}
