/*
 * Implements a numeric keypad dialog that builds a non-negative whole number as a digit string,
 * from its buttons or the keyboard, and closes with that value, or with null on cancel. The
 * `input` field is the only editable state: every digit, clear or backspace path changes it and
 * then calls UpdateDisplay, which shows the text and decides whether OK is enabled. AppendDigit
 * refuses digits that would exceed the maximum. OK stays disabled while the value is below the
 * minimum. The parameterized constructor sets the range, so the parameterless one leaves both
 * bounds at zero.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using AvaloniaDialogs.Views;
using Avalonia.Interactivity;

namespace LanteTra.Dialogs;

// ReSharper disable once InconsistentNaming
public partial class NumericInputDialog : BaseDialog<decimal?>
{
    private decimal minimum;
    private decimal maximum;
    private string input = string.Empty;

    public NumericInputDialog()
    {
        InitializeComponent();
    }

    public NumericInputDialog(decimal initialValue, decimal minimum, decimal maximum, string headerText = "Enter value")
        : this()
    {
        this.minimum = minimum;
        this.maximum = maximum;

        tbHeader.Text = headerText;
        tbRange.Text = Format(this.minimum) + " - " + Format(this.maximum);
        // The previous value is shown clamped into the range, so an out-of-range initial value
        // displays as the nearest bound.
        tbPrevious.Text = "Previous: " + Format(Clamp(initialValue));
        input = string.Empty;

        UpdateDisplay();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        Button[] digitButtons =
        {
            btn0, btn1, btn2, btn3, btn4,
            btn5, btn6, btn7, btn8, btn9
        };

        foreach (Button button in digitButtons)
        {
            button.Click += Digit_Click;
        }

        btnClear.Click += BtnClear_Click;
        btnBackspace.Click += BtnBackspace_Click;
        btnOk.Click += BtnOk_Click;
        btnCancel.Click += BtnCancel_Click;

        // Give the top-level focus so it receives key events regardless
        // of where they are clicked inside the dialog.
        Focusable = true;
        AttachedToVisualTree += (_, _) =>
        {
            // The focus request is posted at Input priority, so it runs after the attach event has
            // finished rather than inside it.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Focus(), Avalonia.Threading.DispatcherPriority.Input);
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter on an empty field cancels with null. Otherwise it closes only when OK is
                // enabled. The key is marked handled either way, so it never reaches the base
                // handler.
                if (input.Length == 0)
                {
                    Close(null);
                }
                else if (btnOk.IsEnabled)
                {
                    Close(CurrentValue);
                }
                e.Handled = true;
                break;

            case Key.Escape:
                Close(null);
                e.Handled = true;
                break;

            case Key.Back:
                if (input.Length > 0)
                {
                    input = input[..^1];
                }
                UpdateDisplay();
                e.Handled = true;
                break;

            case Key.Delete:
                input = string.Empty;
                UpdateDisplay();
                e.Handled = true;
                break;

            default:
                string? digit = TryGetDigit(e.Key);
                if (digit != null)
                {
                    AppendDigit(digit);
                    e.Handled = true;
                    break;
                }
                base.OnKeyDown(e);
                break;
        }
    }

    private static string? TryGetDigit(Key key)
    {
        return key switch
        {
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
            >= Key.NumPad0 and <= Key.NumPad9 => ((int)key - (int)Key.NumPad0).ToString(CultureInfo.InvariantCulture),
            _ => null
        };
    }

    private void Digit_Click(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string append anything. Clicks from other senders are
        // ignored.
        if (sender is Button btn && btn.Tag is string digit)
        {
            AppendDigit(digit);
        }
    }

    private void AppendDigit(string digit)
    {
        // A lone "0" is replaced instead of extended, so typing 0 then 5 gives "5", not "05".
        string candidate = (input == "0" ? string.Empty : input) + digit;

        // Prevent the user from typing a value above the maximum.
        if (decimal.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal value) &&
            value <= maximum)
        {
            input = candidate;
            UpdateDisplay();
        }
    }

    private void BtnClear_Click(object? sender, RoutedEventArgs e)
    {
        input = string.Empty;
        UpdateDisplay();
    }

    private void BtnBackspace_Click(object? sender, RoutedEventArgs e)
    {
        if (input.Length > 0)
        {
            input = input[..^1];
        }
        UpdateDisplay();
    }

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        Close(CurrentValue);
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private decimal CurrentValue
    {
        get
        {
            // Empty input fails to parse and falls back to the minimum.
            if (!decimal.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out decimal value))
            {
                return minimum;
            }
            return Clamp(value);
        }
    }

    private void UpdateDisplay()
    {
        tbValue.Text = input;
        // Clamping changes the value only when it is out of range. With minimum 10 and input "5",
        // CurrentValue is 10, which differs from 5, so OK is disabled.
        btnOk.IsEnabled = input.Length > 0 && CurrentValue == decimal.Parse(input, CultureInfo.InvariantCulture);
    }

    private decimal Clamp(decimal value)
    {
        // If the minimum exceeds the maximum, the maximum wins.
        return Math.Min(Math.Max(value, minimum), maximum);
    }

    private static string Format(decimal value)
    {
        // The "0" format shows a whole number and rounds away any fraction in the bounds.
        return value.ToString("0", CultureInfo.InvariantCulture);
    }
}
