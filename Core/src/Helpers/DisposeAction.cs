/*
 * Wraps a delegate as an IDisposable: each call to Dispose runs the given action again, with no
 * guard against repeat calls.
 */
namespace Core.Helpers;

public class DisposeAction : System.IDisposable
{
    protected System.Action _DisposeAction;

    public DisposeAction(System.Action disposeAction)
    {
        this._DisposeAction = disposeAction;
    }

    public void Dispose()
    {
        _DisposeAction();
    }
}
