/*
 * Lists the kinds of channel: ion, optical, or total ion current.
 */
namespace Pelmemex.IMC.Contracts.Enums
{
    public enum ChannelType
    {
        Ion,
        Optical,
        TotalIonCurrent
    }
}
