using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.Models.DeviceConfiguration;

// Observable view model for one parameter row. It exposes the states a row can
// be in: marked for sync (IsMarkedForSync), mixed across several devices
// (IsMixed), not editable (!CanEdit) and not read yet (!IsValueKnown).
//
// While RequiresSyncMark is on, the per-row editors are additionally gated
// on IsMarkedForSync.
public sealed class DeviceParameter : ObservableObject
{
    public const string MixedText = "<VARIOUS>";
    public const string UnknownText = "-";

    private int value;
    private bool isMarkedForSync;
    private bool isMixed;
    private bool isBusy;
    private bool suppressEdits;
    private bool requiresSyncMark;

    // Raised whenever the value is edited. Does not fire for values applied
    // through ApplyReadValue.
    public event Action<DeviceParameter>? ValueEdited;

    public required DeviceParameterDefinition Definition { get; init; }

    public int Value
    {
        get { return value; }
        set
        {
            // Value-dependent properties are notified only on a change, but an
            // edit is also reported when the row was mixed or not known yet.
            var valueChanged = SetProperty(ref this.value, ClampToDefinition(value));
            if (valueChanged)
            {
                NotifyValueDependents();
            }

            // While the row shows mixed or unknown, re-entering the same number still counts as an
            // edit, so that value gets pushed to every target.
            if (!suppressEdits && (valueChanged || IsMixed || !IsValueKnown))
            {
                ValueEdited?.Invoke(this);
            }
        }
    }

    // False while no value has been read for this parameter.
    private bool isValueKnown = true;

    public bool IsValueKnown
    {
        get { return isValueKnown; }
        private set { SetProperty(ref isValueKnown, value); }
    }

    // True while the read values differ across the synced targets.
    public bool IsMixed
    {
        get { return isMixed; }
        private set { SetProperty(ref isMixed, value); }
    }

    // Presentation flag owned by the view model; gates editability while the
    // parameter is in use. The definition's RdmType stays untouched.
    public bool IsBusy
    {
        get { return isBusy; }
        set
        {
            if (SetProperty(ref isBusy, value))
            {
                OnPropertyChanged(nameof(CanEdit));
                OnPropertyChanged(nameof(IsEditorEnabled));
            }
        }
    }

    public bool IsEditable
    {
        get { return Definition.RdmType != RdmParameterType.ReadOnly; }
    }

    public bool CanEdit
    {
        get { return IsEditable && !IsBusy; }
    }

    // When set, the row's editors additionally require the sync mark.
    public bool RequiresSyncMark
    {
        get { return requiresSyncMark; }
        set
        {
            if (SetProperty(ref requiresSyncMark, value))
            {
                OnPropertyChanged(nameof(IsEditorEnabled));
            }
        }
    }

    // Row editability including the sync mark: the single gate for the
    // editor controls (combo box / checkbox / numeric field).
    public bool IsEditorEnabled
    {
        get { return CanEdit && (!RequiresSyncMark || IsMarkedForSync); }
    }

    // Field placeholder: the mixed text while mixed, the unknown text otherwise.
    public string PlaceholderText
    {
        get { return IsMixed ? MixedText : UnknownText; }
    }

    // The parameter's current-value display: the placeholder while unknown or
    // mixed, the option label or the number otherwise.
    public string DisplayText
    {
        get { return (!IsMixed && IsValueKnown) ? ValueLabel : PlaceholderText; }
    }

    // Typed facades for the editors; they resolve empty while mixed/unknown so
    // nothing bogus gets committed.
    public decimal? NumericValue
    {
        get { return (IsValueKnown && !IsMixed) ? Value : null; }
        // The decimal is truncated toward zero before clamping, e.g. 12.9 becomes 12.
        set { if (value is { } v) Value = (int)v; }
    }

    public bool? CheckedValue
    {
        get { return (IsValueKnown && !IsMixed) ? BoolValue : null; }
        set { if (value is { } v) BoolValue = v; }
    }

    // Device-read helper: sets the value WITHOUT firing ValueEdited, since
    // observing the device is not an edit.
    public void ApplyReadValue(int? readValue, bool mixed)
    {
        // Every path through Value below sees this flag, so none of the reads here raises
        // ValueEdited; the finally re-arms it even if a handler throws.
        suppressEdits = true;
        try
        {
            IsMixed = mixed;
            // A null read leaves the previous Value in place but hides it behind the placeholder.
            IsValueKnown = readValue.HasValue;
            if (readValue is { } v)
            {
                Value = v;
            }

            // Raised unconditionally because IsMixed or IsValueKnown may change while Value stays
            // the same, and the dependents read all three.
            NotifyValueDependents();
        }
        finally
        {
            suppressEdits = false;
        }
    }

    /// <summary>
    /// Any new property derived from Value, IsMixed or IsValueKnown must be added here, or the
    /// bound control will not refresh.
    /// </summary>
    private void NotifyValueDependents()
    {
        OnPropertyChanged(nameof(BoolValue));
        OnPropertyChanged(nameof(ValueLabel));
        OnPropertyChanged(nameof(SelectedOption));
        OnPropertyChanged(nameof(NumericValue));
        OnPropertyChanged(nameof(CheckedValue));
        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(PlaceholderText));
    }

    public bool BoolValue
    {
        get { return Value != 0; }
        // Writing true stores 1; any non-zero value reads as true.
        set { Value = value ? 1 : 0; }
    }

    public bool IsMarkedForSync
    {
        get { return isMarkedForSync; }
        set
        {
            if (SetProperty(ref isMarkedForSync, value))
            {
                OnPropertyChanged(nameof(IsEditorEnabled));
            }
        }
    }

    public string ValueLabel
    {
        get { return Definition.GetLabel(Value); }
    }

    public bool UsesOptionEditor
    {
        get { return IsEditable && Definition.HasOptions; }
    }

    public bool UsesBoolEditor
    {
        get { return IsEditable && !Definition.HasOptions && Definition.DataType == DeviceParameterDataType.Bool; }
    }

    public bool UsesNumericEditor
    {
        get { return IsEditable && !Definition.HasOptions && Definition.DataType != DeviceParameterDataType.Bool; }
    }

    public DeviceParameterOption? SelectedOption
    {
        // Returns null for a value with no matching option, so the combo box shows no selection
        // instead of a wrong one.
        get
        {
            if (!IsValueKnown || IsMixed)
            {
                return null;
            }

            foreach (var option in Definition.Options)
            {
                if (option.Value == Value)
                {
                    return option;
                }
            }

            return null;
        }
        set
        {
            // A null selection from the combo box (for example while it is cleared) is ignored
            // instead of being written as a value.
            if (value is not null)
            {
                Value = value.Value;
            }
        }
    }

    /// <summary>
    /// Bool parameters collapse to 0 or 1. Option lists and ranges where Maximum is not above
    /// Minimum (both default to 0) are passed through unclamped. Otherwise, with a range of 1..100,
    /// an input of 0 becomes 1 and 250 becomes 100.
    /// </summary>
    private int ClampToDefinition(int candidate)
    {
        if (Definition.DataType == DeviceParameterDataType.Bool)
        {
            return candidate != 0 ? 1 : 0;
        }

        if (Definition.HasOptions || Definition.Maximum <= Definition.Minimum)
        {
            return candidate;
        }

        if (candidate < Definition.Minimum)
        {
            return Definition.Minimum;
        }

        if (candidate > Definition.Maximum)
        {
            return Definition.Maximum;
        }

        return candidate;
    }
}
