/*
 * Keeps a read-only HasContent flag in step with whatever object is assigned as the panel's
 * content pane, alongside the header, expansion, icon brush and Intendation properties. When
 * ContentPane changes, OnPropertyChanged moves a single collection-change subscription from the
 * old pane's child collection to the new one. UpdateHasContent then recomputes the flag, and each
 * later add or remove in the observed collection recomputes it again. IsExpanded starts out true.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace AvaloniaCommon.Controls
{
    public partial class CollapsiblePanel : UserControl
    {
        public static readonly StyledProperty<object?> HeaderContentProperty =
            AvaloniaProperty.Register<CollapsiblePanel, object?>(nameof(HeaderContent));

        public static readonly StyledProperty<bool> IsExpandedProperty =
            AvaloniaProperty.Register<CollapsiblePanel, bool>(nameof(IsExpanded), true);

        public static readonly StyledProperty<object?> ContentPaneProperty =
            AvaloniaProperty.Register<CollapsiblePanel, object?>(nameof(ContentPane));

        public static readonly StyledProperty<uint> IntendationProperty =
            AvaloniaProperty.Register<CollapsiblePanel, uint>(nameof(Intendation));

        public static readonly StyledProperty<IBrush?> IconColorProperty =
            AvaloniaProperty.Register<CollapsiblePanel, IBrush?>(nameof(IconColor));

        /// <summary>
        /// Registered with only a getter, so outside code can read and bind HasContent but cannot
        /// set it.
        /// </summary>
        public static readonly DirectProperty<CollapsiblePanel, bool> HasContentProperty =
            AvaloniaProperty.RegisterDirect<CollapsiblePanel, bool>(
                nameof(HasContent),
                o => o.HasContent);

        private bool _hasContent;
        /// <summary>
        /// Holds the collection currently subscribed to, so the handler can be detached later;
        /// without it, old content would keep recomputing HasContent and would keep a reference to
        /// this panel.
        /// </summary>
        private INotifyCollectionChanged? _observedCollection;

        public object? ContentPane
        {
            get => GetValue(ContentPaneProperty);
            set => SetValue(ContentPaneProperty, value);
        }

        public object? HeaderContent
        {
            get => GetValue(HeaderContentProperty);
            set => SetValue(HeaderContentProperty, value);
        }

        public bool IsExpanded
        {
            get => GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        public uint Intendation
        {
            get => GetValue(IntendationProperty);
            set => SetValue(IntendationProperty, value);
        }

        public IBrush? IconColor
        {
            get => GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        public bool HasContent
        {
            get => _hasContent;
            // SetAndRaise raises a change notification only when the new value differs from the
            // stored one.
            private set => SetAndRaise(HasContentProperty, ref _hasContent, value);
        }

        public CollapsiblePanel()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ContentPaneProperty)
            {
                // Detach before replacing, so at most one collection feeds OnChildrenChanged at a
                // time.
                if (_observedCollection != null)
                {
                    _observedCollection.CollectionChanged -= OnChildrenChanged;
                }

                // A Panel is tested first, so its Children are observed rather than its logical
                // children. Any other ILogical falls back to its logical children. Objects that
                // are neither, such as a string, leave this null and nothing is subscribed.
                _observedCollection =
                    (ContentPane as Panel)?.Children ??
                    (ContentPane as ILogical)?.LogicalChildren;

                if (_observedCollection != null)
                {
                    _observedCollection.CollectionChanged += OnChildrenChanged;
                }

                // Recomputed right away, because the new pane may already contain children when it
                // is assigned.
                UpdateHasContent();
            }
        }

        private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateHasContent();
        }

        private void UpdateHasContent()
        {
            // For example, a Panel with zero children gives false, a plain string gives true, and
            // null gives false.
            HasContent = ContentPane switch
            {
                Panel panel => panel.Children.Count > 0,
                ILogical logical => logical.LogicalChildren.Count > 0,
                not null => true,
                _ => false,
            };
        }
    }
}
