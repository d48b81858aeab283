/*
 * Wraps an async delegate as a command whose availability is kept in observable properties.
 * ExecutePossible is fed either by an optional control observable combined with Running, or by
 * Running alone. Each change of ExecutePossible raises CanExecuteChanged, so bound controls ask
 * CanExecute again. Execute sets Running for as long as the awaited Invoked delegate runs, which
 * makes ExecutePossible false and the command unavailable during the run.
 */
using System.Reactive.Linq;
using Core.Ext;
using Core.Misc;

namespace Core;

public class CAction : PropertyBag, System.Windows.Input.ICommand
{
    protected IObservable<bool> CanExecuteObservable;
    public event EventHandler? CanExecuteChanged;

    public AsyncAction Invoked = null;

    [Internal]
    public IProperty<string?> CanExecuteReasonProperty;

    [Internal]
    public IProperty<bool> ExecutePossibleProperty;

    [Internal]
    public IProperty<bool> RunningProperty;

    public string? CanExecuteReason
    {
        get => CanExecuteReasonProperty.Value;
        set => CanExecuteReasonProperty.Value = value;
    }

    [Internal]
    public bool ExecutePossible
    {
        get => ExecutePossibleProperty.Value;
        set => ExecutePossibleProperty.Value = value;
    }

    [Internal]
    protected bool Running
    {
        get => RunningProperty.Value;
        set => RunningProperty.Value = value;
    }

    public CAction(
        IObservable<bool>? executeControlObservable = null, 
        IObservable<string>? canExecuteReasonObservable = null)
    {
        CanExecuteReasonProperty = this.AddCompileTimeProperty<string?>("CanExecuteReason", null);
        ExecutePossibleProperty = this.AddCompileTimeProperty<bool>("ExecutePossible", true);
        ExecutePossibleProperty.AddAttribute(new Internal());
        RunningProperty = this.AddCompileTimeProperty<bool>("Running", false);
        RunningProperty.AddAttribute(new Internal());

        if (executeControlObservable != null)
        {
            // CombineLatest pushes nothing until both the control observable and Running.Changed
            // have produced a value, so ExecutePossible keeps its initial true until then;
            // afterwards control true with Running true gives false, and control true with Running
            // false gives true.
            CanExecuteObservable =
                executeControlObservable.CombineLatest(
                RunningProperty.Changed, (canExecute, running) => canExecute && !running.Value);
        }
        else
        {
            CanExecuteObservable =
                RunningProperty.Changed.Select(running => !running.Value);
        }

        CanExecuteObservable?.Subscribe(canE => ExecutePossible = canE);

        // Without a reason observable, CanExecuteReason stays at its initial null.
        canExecuteReasonObservable?.Subscribe(r => CanExecuteReason = r);

        ExecutePossibleProperty.Changed.Subscribe(p =>
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// The parameter is ignored; the answer is only the current ExecutePossible value.
    /// </summary>
    public bool CanExecute(object? parameter) => ExecutePossible;

    public void Execute(object? parameter)
    {
        // The ICommand entry point starts the async Execute without awaiting it, and the parameter
        // is ignored.
        Execute().InvokeTask();
    }

    public async Task Execute()
    {
        // With no Invoked delegate nothing runs, and Running and ExecutePossible stay unchanged.
        if (Invoked == null) return;
        // Running is reset even if Invoked throws.
        Running = true;
        try
        {
            await Invoked();
        }
        finally
        {
            Running = false;
        }
    }
}
