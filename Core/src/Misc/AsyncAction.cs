/*
 * Declares a parameterless asynchronous callback that returns a Task to await.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Core.Misc {
  public delegate Task AsyncAction();
}
