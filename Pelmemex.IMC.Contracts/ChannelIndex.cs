/*
 * Pairs a channel name and label with its position and float value.
 */
namespace Pelmemex.IMC.Contracts
{
    public struct ChannelIndex
    {
        public string Channel { get; set; }
        public int Index { get; set; }
        public float Value { get; set; }
        public string Label { get; set; }
    }
}
