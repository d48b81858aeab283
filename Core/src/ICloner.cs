/*
 * Cloning contracts: a generic cloner, and a self-cloning hook that receives the cloning function.
 */
namespace Core
{
    public interface ICloner {
        T Clone<T>(T source, bool deepClone = true) where T : class;
    }

    public interface ICustomCloneable {
        object Clone(Func<object?, object, bool, object?> cloneFunction, object target, bool deepClone);
    }
}
