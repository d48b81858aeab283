/*
 * Declares an action applied to an arbitrary object through Invoke.
 */
namespace Core.Misc {
  public interface IInitializer {
    void Invoke(object obj);
  }
}
