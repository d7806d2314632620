/*
 * View model contract exposing the file handler behind its data.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IViewModel
    {
        IFileHandlerStrategy FileHandler { get; }
    }
}
