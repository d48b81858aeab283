using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using NamedBrushes = Avalonia.Media.Brushes;

namespace AvaloniaCommon.Controls
{
    public partial class TintToggle : UserControl
    {
        #region AvaloniaProperties

        /// <summary>Icon bitmap displayed inside the toggle.</summary>
        public static readonly StyledProperty<IImage?> IconProperty =
            AvaloniaProperty.Register<TintToggle, IImage?>(nameof(Icon));
        
        /// <summary>Width and height of the icon, in device-independent pixels.</summary>
        public static readonly StyledProperty<double> IconSizeProperty =
            AvaloniaProperty.Register<TintToggle, double>(nameof(IconSize), 25.0);

        /// <summary>Tint used when <c>IsChecked</c> is <c>false</c>.</summary>
        public static readonly StyledProperty<IBrush> OffTintProperty =
            AvaloniaProperty.Register<TintToggle, IBrush>(nameof(OffTint), defaultValue: NamedBrushes.White);

        /// <summary>Tint used when <c>IsChecked</c> is <c>true</c>.</summary>
        public static readonly StyledProperty<IBrush> OnTintProperty =
            AvaloniaProperty.Register<TintToggle, IBrush>(nameof(OnTint), defaultValue: NamedBrushes.DeepSkyBlue);

        /// <summary>Whether the toggle is currently on.</summary>
        public static readonly StyledProperty<bool> IsCheckedProperty =
            AvaloniaProperty.Register<TintToggle, bool>(nameof(IsChecked), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Command invoked after the toggle flips. Receives the new
        /// <see cref="IsChecked"/> value as its parameter.
        /// </summary>
        public static readonly StyledProperty<ICommand?> CommandProperty =
            AvaloniaProperty.Register<TintToggle, ICommand?>(nameof(Command));

        /// <summary>
        /// The tint the icon is currently rendered with: <see
        /// cref="OnTint"/> when checked, <see cref="OffTint"/> otherwise.
        /// Read-only; updated automatically.
        /// </summary>
        public static readonly StyledProperty<IBrush> CurrentTintProperty =
            AvaloniaProperty.Register<TintToggle, IBrush>(nameof(CurrentTint), defaultValue: NamedBrushes.White);

        /// <summary>
        /// Plain .NET accessor for <see cref="IconProperty"/>.
        /// </summary>

        public IImage? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// Plain .NET accessor for <see cref="IconSizeProperty"/>.
        /// </summary>
        public double IconSize
        {
            get => GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        /// <summary>The tint used when the toggle is off.</summary>
        public IBrush OffTint
        {
            get => GetValue(OffTintProperty);
            set => SetValue(OffTintProperty, value);
        }

        /// <summary>The tint used when the toggle is on.</summary>
        public IBrush OnTint
        {
            get => GetValue(OnTintProperty);
            set => SetValue(OnTintProperty, value);
        }

        /// <summary>Whether the toggle is on.</summary>
        public bool IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        /// <summary>Optional command invoked after each toggle.</summary>
        public ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>The tint currently being applied to the icon.</summary>
        public IBrush CurrentTint
        {
            get => GetValue(CurrentTintProperty);
            private set => SetValue(CurrentTintProperty, value);
        }

        #endregion

        /// <summary>
        /// Raised whenever the toggle flips through a user interaction.
        /// </summary>
        public event EventHandler<RoutedEventArgs>? Toggled;

        public TintToggle()
        {
            InitializeComponent();
            // Sets CurrentTint from the initial IsChecked, OnTint and OffTint, since
            // OnPropertyChanged only fires on later changes and the default tint would otherwise
            // stay white even with OnTint set.
            UpdateCurrentTint();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            
            // Any of the three inputs can change independently, so CurrentTint is recomputed
            // whenever one of them changes; a restyled tint applies at once without a toggle.
            if (change.Property == IsCheckedProperty ||
                change.Property == OnTintProperty ||
                change.Property == OffTintProperty)
            {
                UpdateCurrentTint();
            }
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            
            // Only the left button toggles; other buttons stay unhandled so they can still reach
            // parent handlers or context menus.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                Toggle();
                e.Handled = true;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Enter and Space toggle only while the control has keyboard focus, which the markup
            // enables with Focusable.
            if (e.Key is Key.Enter or Key.Space)
            {
                Toggle();
                e.Handled = true;
            }
        }
        
        private void Toggle()
        {
            // IsChecked flips before Toggled is raised and before the command runs, so handlers
            // and the command both see the new value.
            IsChecked = !IsChecked;
            Toggled?.Invoke(this, new RoutedEventArgs());
            
            // The command gets the new IsChecked value as its parameter; when CanExecute returns
            // false the flip still stands and only the command is skipped.
            if (Command is { } command && command.CanExecute(IsChecked))
            {
                command.Execute(IsChecked);
            }
        }
        
        /// <summary>
        /// Tint is picked from the current IsChecked; setting IsChecked from code or a binding goes
        /// through here as well but does not raise Toggled or run Command.
        /// </summary>
        private void UpdateCurrentTint()
        {
            CurrentTint = IsChecked ? OnTint : OffTint;
        }
    }
}
