/*
 * Contract for loading a file by name, returning a bool result.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IChildFormLoad
    {
        bool LoadFile(string filename);
    }
}
