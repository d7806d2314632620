/*
 * Names seven display colours, from White through Yellow, numbered zero to six.
 */
namespace Pelmemex.IMC.Contracts
{
    public enum IMCColor { White, Red, Lime, Blue, Cyan, Magenta, Yellow }
}
