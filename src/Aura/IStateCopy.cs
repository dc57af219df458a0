/*
 * Declares a generic contract for copying state from another instance.
 */
namespace Aura
{
    public interface IStateCopy<T>
    {
        void CopyStateFrom(T other);
    }
}
