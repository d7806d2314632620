/*
 * Tracks pending changes: HasChanges reports them and AcceptChanges accepts them.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IDirtyData
    {
        void AcceptChanges();

        bool HasChanges();
    }
}
