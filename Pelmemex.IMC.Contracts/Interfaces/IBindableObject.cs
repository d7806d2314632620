/*
 * Exposes an object of type T plus a method to set data bindings.
 */
namespace Pelmemex.IMC.Contracts.Interfaces
{
    public interface IBindableObject<T>
    {
        T BindableObject { get; set; }

        void SetDataBindings(T obj);
    }
}
