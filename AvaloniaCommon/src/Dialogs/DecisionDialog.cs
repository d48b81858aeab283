/*
 * Shows a choice built from a list of DecisionButton entries and closes with the integer Result of
 * the entry the user picks. The constructors fill the styled properties and the button list. When
 * the control is initialized, the text blocks receive the property values and one button is
 * generated per entry, in list order. Clicking any button closes the dialog through the BaseDialog
 * Close call with that entry's Result. YesNo and OkCancel are presets that return 1 for the
 * affirmative choice and 0 for the other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaDialogs;
using AvaloniaDialogs.Views;
using System.Collections.Generic;

namespace AvaloniaCommon.Dialogs;

/// <summary>
/// Describes one generated button; Result is the value the dialog closes with when that button is
/// clicked.
/// </summary>
public class DecisionButton
{
    public string Label { get; set; } = string.Empty;
    public int Result { get; set; }
    public bool IsDefault { get; set; }
    public bool IsCancel { get; set; }
}

/// <summary>
/// Avalonia dialog that allows the user to choose between mutliple options/buttons.
/// </summary>
public partial class DecisionDialog : BaseDialog<int>
{
    /// <summary>
    /// CreateButtons reads this during initialization, so entries must already be here by then;
    /// list order is the on-screen order.
    /// </summary>
    private readonly List<DecisionButton> _buttons;

    public new static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<DecisionDialog, string>(nameof(Title), string.Empty);

    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<DecisionDialog, string>(nameof(Message), string.Empty);

    public static readonly StyledProperty<string> DetailsProperty =
        AvaloniaProperty.Register<DecisionDialog, string>(nameof(Details), string.Empty);

    public static readonly StyledProperty<bool> ShowTitleProperty =
        AvaloniaProperty.Register<DecisionDialog, bool>(nameof(ShowTitle), true);

    public static readonly StyledProperty<bool> HasDetailsProperty =
        AvaloniaProperty.Register<DecisionDialog, bool>(nameof(HasDetails), false);

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string Details
    {
        get => GetValue(DetailsProperty);
        set => SetValue(DetailsProperty, value);
    }

    public bool ShowTitle
    {
        get => GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public bool HasDetails
    {
        get => GetValue(HasDetailsProperty);
        set => SetValue(HasDetailsProperty, value);
    }

    public DecisionDialog()
    {
        _buttons = [];
        InitializeComponent();
    }

    public DecisionDialog(string message, IEnumerable<DecisionButton> buttons, string? title = null, string? details = null)
        : this()
    {
        Message = message;
        _buttons.AddRange(buttons);

        // A null or empty title hides the title area and leaves Title at its empty default;
        // details follow the same rule through HasDetails.
        if (!string.IsNullOrEmpty(title))
        {
            Title = title;
            ShowTitle = true;
        }
        else
        {
            ShowTitle = false;
        }

        if (!string.IsNullOrEmpty(details))
        {
            Details = details;
            HasDetails = true;
        }
        else
        {
            HasDetails = false;
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        tbTitle.Text = Title;
        tbMessage.Text = Message;
        tbDetails.Text = Details;

        CreateButtons();
    }

    private void CreateButtons()
    {
        // Clearing first means a repeated call rebuilds the panel rather than appending a second
        // set of buttons.
        buttonPanel.Children.Clear();

        foreach (var buttonInfo in _buttons)
        {
            var button = new Button
            {
                Content = buttonInfo.Label
            };

            if (buttonInfo.IsDefault)
            {
                // Here IsDefault only adds the accent style class; no key is wired to the button.
                button.Classes.Add("accent");
            }

            // Copied into a local so each click handler keeps the value seen when its button was
            // made, even if the DecisionButton object changes later.
            int result = buttonInfo.Result;

            button.Click += (_, _) =>
            {
                Close(result);
            };

            buttonPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Yes is highlighted and closes with 1, No closes with 0; YesNo("Delete?") shows neither a
    /// title nor a details area.
    /// </summary>
    public static DecisionDialog YesNo(string message, string? title = null, string? details = null) => new(
        message,
        [
            new DecisionButton { Label = "Yes", Result = 1, IsDefault = true },
            new DecisionButton { Label = "No", Result = 0, IsCancel = true }
        ],
        title,
        details);

    /// <summary>
    /// Same shape as YesNo: OK yields 1 and Cancel yields 0.
    /// </summary>
    public static DecisionDialog OkCancel(string message, string? title = null, string? details = null) => new(
        message,
        [
            new DecisionButton { Label = "OK", Result = 1, IsDefault = true },
            new DecisionButton { Label = "Cancel", Result = 0, IsCancel = true }
        ],
        title,
        details);
}
