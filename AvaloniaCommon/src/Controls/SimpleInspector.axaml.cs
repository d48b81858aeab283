/*
 * A user control that shows an object through its own bindable InspectedObject property, with
 * Core.CObject as the view model type.
 */
using Avalonia;
using ReactiveUI.Avalonia;

namespace AvaloniaCommon.Controls
{
    public partial class SimpleInspector : ReactiveUserControl<Core.CObject>
    {
        /// <summary>
        /// Styled property, so the inspected object can be set by binding or style.
        /// </summary>
        public static readonly StyledProperty<object> InspectedObjectProperty =
            AvaloniaProperty.Register<SimpleInspector, object>(nameof(InspectedObject));

        public object InspectedObject
        {
            get => GetValue(InspectedObjectProperty);
            set => SetValue(InspectedObjectProperty, value);
        }

        public SimpleInspector()
        {
            InitializeComponent();
        }
    }
}
