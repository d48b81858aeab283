/*
 * Builds two pieces of a device table view in code and returns them as plain objects. Build_4
 * makes a single text block bound to a property of its data context. Build_5 makes a scrollable
 * table with a fixed header row above an item list. It hands row construction to Build_6 through a
 * template, so rows are built only when the template is applied. Both factories use the passed-in
 * provider so that resource lookups and compiled bindings resolve in the surrounding markup
 * context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace LanteTra.Views
{
    public partial class DevicesView : ViewBase<LanteTra.ViewModels.DevicesViewModel>
    {
        private partial class XamlClosure_15
        {
            /// <summary>
            /// Produces one 20-point, light-weight text block whose Text tracks a property of
            /// whatever data context the block ends up in.
            /// </summary>
            public static object Build_4(IServiceProvider provider)
            {
                var column = new TextBlock();
                // The font is looked up by resource key through the provider at build time, so
                // that key must be reachable from the resources in scope when this factory runs.
                var fontFamily = new StaticResourceExtension("Helvetica47LightCondensed").ProvideValue(provider);
                column.SetValue(TextBlock.FontFamilyProperty, fontFamily);
                column.FontWeight = FontWeight.Light;
                column.FontSize = 20;
                // The INPC accessor makes the text refresh whenever the source object raises
                // PropertyChanged for the bound property.
                var textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.evx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                column.Bind(TextBlock.TextProperty, textBinding.ProvideValue(provider));
                return column;
            }

            /// <summary>
            /// Marked unsafe only because it takes the address of Build_6 as a function pointer
            /// when setting up the item template.
            /// </summary>
            public static unsafe object Build_5(IServiceProvider provider)
            {
                var rootScroll = new ScrollViewer();
                rootScroll.Margin = new Thickness(0, 0, 0, 0);
                rootScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                rootScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

                // These styles are attached to the scroll viewer, so they reach every descendant
                // text block with the matching class, including those inside item rows:
                // table-header gets 13, table-cell gets 15 and text-node-name gets 16.
                rootScroll.Styles.Add(new Style(s => s.OfType<TextBlock>().Class("table-header"))
                {
                    Setters = { new Setter(TextBlock.FontSizeProperty, 13d) }
                });
                rootScroll.Styles.Add(new Style(s => s.OfType<TextBlock>().Class("table-cell"))
                {
                    Setters = { new Setter(TextBlock.FontSizeProperty, 15d) }
                });
                rootScroll.Styles.Add(new Style(s => s.OfType<TextBlock>().Class("text-node-name"))
                {
                    Setters = { new Setter(TextBlock.FontSizeProperty, 16d) }
                });

                var mainGrid = new Grid();
                rootScroll.Content = mainGrid;
                // Row 0 sizes to the header, and row 1 takes the remaining height for the item
                // list.
                mainGrid.RowDefinitions = new RowDefinitions("Auto, *");

                var headerBorder = new Border();
                mainGrid.Children.Add(headerBorder);
                Grid.SetRow(headerBorder, 0);
                headerBorder.Background = new ImmutableSolidColorBrush(0xFF2A2A2A);
                headerBorder.Padding = new Thickness(8, 10, 0, 10);
                headerBorder.Margin = new Thickness(0, 0, 0, 0);

                var headerGrid = new Grid();
                headerBorder.Child = headerGrid;
                // The six columns hold index, name, a blank column, address, version and identify,
                // and only the name column stretches. The other widths come only from the header's
                // own content and the MinWidth values set below.
                headerGrid.ColumnDefinitions = new ColumnDefinitions("Auto, *, Auto, Auto, Auto, Auto");

                // This header has no class, so it keeps the default font size. It only reserves 44
                // units for the index column.
                var indexHeader = new TextBlock();
                headerGrid.Children.Add(indexHeader);
                Grid.SetColumn(indexHeader, 0);
                indexHeader.Text = "";
                indexHeader.MinWidth = 44;

                var nameHeader = new TextBlock();
                headerGrid.Children.Add(nameHeader);
                Grid.SetColumn(nameHeader, 1);
                nameHeader.Text = "NAME";
                nameHeader.Classes.Add("table-header");
                nameHeader.Classes.Add("table-header-first");
                nameHeader.HorizontalAlignment = HorizontalAlignment.Left;

                // This header is blank but styled, and it holds column 2 open at a minimum of 44
                // units.
                var emptyHeader = new TextBlock();
                headerGrid.Children.Add(emptyHeader);
                Grid.SetColumn(emptyHeader, 2);
                emptyHeader.Text = "";
                emptyHeader.Classes.Add("table-header");
                emptyHeader.MinWidth = 44;
                emptyHeader.HorizontalAlignment = HorizontalAlignment.Center;

                var addressHeader = new TextBlock();
                headerGrid.Children.Add(addressHeader);
                Grid.SetColumn(addressHeader, 3);
                addressHeader.Text = "ADDRESS";
                addressHeader.Classes.Add("table-header");
                addressHeader.MinWidth = 60;
                addressHeader.HorizontalAlignment = HorizontalAlignment.Center;

                var versionHeader = new TextBlock();
                headerGrid.Children.Add(versionHeader);
                Grid.SetColumn(versionHeader, 4);
                versionHeader.Text = "VERSION";
                versionHeader.Classes.Add("table-header");
                versionHeader.MinWidth = 60;
                versionHeader.HorizontalAlignment = HorizontalAlignment.Center;

                var identifyHeader = new TextBlock();
                headerGrid.Children.Add(identifyHeader);
                Grid.SetColumn(identifyHeader, 5);
                identifyHeader.Text = "IDENTIFY";
                identifyHeader.Classes.Add("table-header");
                identifyHeader.MinWidth = 56;
                identifyHeader.HorizontalAlignment = HorizontalAlignment.Center;

                var itemsControl = new ItemsControl();
                mainGrid.Children.Add(itemsControl);
                Grid.SetRow(itemsControl, 1);
                // ItemsSource is bound through an INPC accessor, so assigning a new collection to
                // the source property replaces the list shown.
                var itemsBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.exg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                itemsControl.Bind(ItemsControl.ItemsSourceProperty, itemsBinding.ProvideValue(provider));

                var itemTemplate = new DataTemplate();
                // Only items of this view-model type match the template.
                itemTemplate.DataType = typeof(LanteTra.ViewModels.RdmNodeItemViewModel);
                // The address of Build_6 is cast to nint and wrapped with the provider, so each
                // item that gets the template has its own controls built by Build_6.
                itemTemplate.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                    (nint)(delegate*<IServiceProvider, object>)&Build_6, provider);
                itemsControl.ItemTemplate = itemTemplate;

                // The caller receives the scroll viewer, which holds the whole table, rather than
                // the inner grid.
                return rootScroll;
            }
        }
    }
}
