/*
 * Displays the properties of a property bag as a live grid of editors, either flat or split into
 * collapsible groups. Setting ViewModel or CategoryFilter, or passing a list to the second
 * constructor, replaces the Border's child. Each property list is observed on the UI thread, and
 * every list change is mirrored into grid rows by inserting, removing and renumbering rows, so row
 * numbers stay equal to list positions. Each property becomes one row of controls from
 * PropertyInspector.Create, which receives this inspector, its read-only and compact flags, and a
 * nesting level one deeper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Joins;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using Core;
using Core.Ext;
using DynamicData;
using ReactiveUI;

namespace AvaloniaCommon.Controls
{
    public class ObjectInspector : UserControl
    {
        #region CELL_MARGIN
        public static Avalonia.Thickness CELL_MARGIN = new Avalonia.Thickness(5, 5, 5, 5);
        #endregion

        #region ViewModel
        public static readonly StyledProperty<IPropertyBag?> ViewModelProperty =
            AvaloniaProperty.Register<ObjectInspector, IPropertyBag?>(nameof(ViewModel));
        /// <summary>
        /// Defines the <see cref="ViewModel"/> property.
        /// </summary>
        public IPropertyBag? ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        #endregion

        #region CategoryFilter
        public static readonly StyledProperty<string?> CategoryFilterProperty =
            AvaloniaProperty.Register<ObjectInspector, string?>(nameof(CategoryFilter));
        /// <summary>
        /// Defines the <see cref="CategoryFilter"/> property.
        /// </summary>
        public string? CategoryFilter
        {
            get => GetValue(CategoryFilterProperty);
            set => SetValue(CategoryFilterProperty, value);
        }
        #endregion
        /// <summary>
        /// Nesting depth; child editors are created with Level + 1.
        /// </summary>
        public uint Level;
        /// <summary>
        /// A property is shown only if it carries every category in this set; an empty set lets
        /// every property through, because All over an empty set is true.
        /// </summary>
        public HashSet<string> CategoryFilters;
        
        #region UseCheckbox
        public static readonly StyledProperty<bool> UseCheckBoxProperty =
            AvaloniaProperty.Register<ObjectInspector, bool>(nameof(UseCheckbox), false);
        /// <summary>
        /// Defines the <see cref="UseCheckbox"/> property.
        /// </summary>
        public bool UseCheckbox
        {
            get => GetValue(UseCheckBoxProperty);
            set => SetValue(UseCheckBoxProperty, value);
        }
        #endregion

        #region CheckboxProperty
        public static readonly StyledProperty<string> CheckBoxPropertyProperty =
            AvaloniaProperty.Register<ObjectInspector, string>(nameof(CheckboxProperty), "MarkedForSync");
        /// <summary>
        /// Defines the <see cref="CheckboxProperty"/> property.
        /// </summary>
        public string CheckboxProperty
        {
            get => GetValue(CheckBoxPropertyProperty);
            set => SetValue(CheckBoxPropertyProperty, value);
        }
        #endregion

        #region ShowGrouped
        public static readonly StyledProperty<bool> ShowGroupedProperty =
            AvaloniaProperty.Register<ObjectInspector, bool>(nameof(ShowGrouped), true);
        /// <summary>
        /// Defines the <see cref="ShowGrouped"/> property.
        /// </summary>
        public bool ShowGrouped
        {
            get => GetValue(ShowGroupedProperty);
            set => SetValue(ShowGroupedProperty, value);
        }
        #endregion
        /// <summary>
        /// ForceReadOnly and Compact are read when each row is created, so changing them later
        /// affects only rows added afterwards.
        /// </summary>
        public bool ForceReadOnly;
        public bool Compact;
        /// <summary>
        /// Holds the current inspector content; every rebuild replaces its Child.
        /// </summary>
        protected Border Border;

        /// <summary>
        /// Shows grouped properties at level 0.
        /// </summary>
        public ObjectInspector()
            : this(true)
        { }
        
        public ObjectInspector(bool showGrouped, uint level = 0)
        {
            this.CategoryFilters = new HashSet<string>();
            this.Border = new Border()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(0),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Colors.Red),
                Margin = new Thickness(5, 20, 5, 5)
            };
            this.ShowGrouped = showGrouped;
            this.Level = level;
            this.Content = this.Border;
            // GetObservable emits the current value on subscription, so both handlers run once
            // here and return early while CategoryFilter and ViewModel are still null.
            this.GetObservable(CategoryFilterProperty).Subscribe(_ => this.OnCategoryFilterChanged());
            this.GetObservable(ViewModelProperty).Subscribe(_ => this.OnViewModelChanged());
        }
        
        /// <summary>
        /// Shows a fixed list instead of a ViewModel. ViewModel changes are not observed here, and
        /// a CategoryFilter change rebuilds only if a ViewModel is also set.
        /// </summary>
        public ObjectInspector(IObservableList<IProperty> properties, bool showGrouped = false, uint level = 0)
        {
            this.CategoryFilters = new HashSet<string>();
            this.Border = new Border()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(0),
                BorderBrush = new SolidColorBrush(Avalonia.Media.Colors.Red),
                Margin = new Thickness(5, 20, 5, 5)
            };
            this.ShowGrouped = showGrouped;
            this.Level = level;
            this.Content = this.Border;
            this.GetObservable(CategoryFilterProperty).Subscribe(_ => this.OnCategoryFilterChanged());
            this.ShowProperties(properties);
        }

        protected void OnCategoryFilterChanged()
        {
            // A null filter returns without clearing, so the previous filter set stays in force.
            if(this.CategoryFilter is null)
                return;
            
            this.CategoryFilters.Clear();
            // For example, " Audio, ,Video" yields Audio and Video: entries are trimmed, blanks
            // are dropped, and a property then needs both categories.
            this.CategoryFilters.AddRange(this.CategoryFilter.Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // The filters are applied as items enter the pipeline, so the whole inspector is
            // rebuilt to apply the new set.
            this.OnViewModelChanged();
        }
        
        protected void OnViewModelChanged()
        {
            if(this.ViewModel is null)
                return;
            
            if (this.ShowGrouped is true)
            {
                this.Border.Child = CreateGroupedInspector(this.ViewModel.GroupedProperties);
                return;
            }

            // RemoveKey turns the keyed Properties collection into a plain list, so list positions
            // can serve as row numbers. This path uses the default useCheckbox of false, so no
            // third column is added.
            this.Border.Child = CreatePropertiesInspector(ViewModel.Properties.Connect()
                .RemoveKey()
                .Filter(p => this.CategoryFilters.All(c => p.Categories.Contains(c)))
                .Filter(p => p.IsVisible)
                .AsObservableList());
        }

        public void ShowProperties(IObservableList<IProperty> properties)
        {
            this.Border.Child = CreatePropertiesInspector(properties);
        }
        
        protected Control CreateGroupedInspector(IObservableList<PropertyGroup> groupedProperties)
        {
            var groupGrid = new StackPanel()
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            // Each added group's panel is appended to the end of the stack on the UI thread.
            groupedProperties.Connect().ObserveOn(RxApp.MainThreadScheduler).OnItemAddedWithIndex((g, index) =>
            {
                // Group has no properties that can be displayed
                var properties = g.Properties.Connect().Filter(p => CategoryFilters.All(c => p.Categories.Contains(c))).Filter(p => p.IsVisible).AsObservableList();
                // The count is taken once, when the group arrives, so a group whose properties all
                // fail the category or visibility filters at that moment gets no panel.
                if (properties.Count == 0)
                    return;
                
                var collapsiblePanel = new CollapsiblePanel
                {
                    HeaderContent = new TextBlock(){Classes = {"headline"}, Text = g.Name.ToUpper()},
                    Classes = { "white_icon" },
                    IsExpanded = true,
                    Margin = new Thickness(0,5,0,0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };

                // Grouped rows pass UseCheckbox, which adds the Auto-sized third column.
                collapsiblePanel.ContentPane = this.CreatePropertiesInspector(properties, this.UseCheckbox);

                groupGrid.Children.Add(collapsiblePanel);
            }).Subscribe();
            
            return groupGrid;
        }
        
        protected Control CreatePropertiesInspector(IObservableList<IProperty> properties, bool useCheckbox = false)
        {
            #region Grid Setup - Column definitions
            var propertyGrid = new Grid()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Two equal star columns share the width; with useCheckbox an Auto-sized third column
            // follows.
            propertyGrid.ColumnDefinitions.Add(new ColumnDefinition( 1.0, GridUnitType.Star));
            propertyGrid.ColumnDefinitions.Add(new ColumnDefinition( 1.0, GridUnitType.Star));
            if (useCheckbox)
            {
                propertyGrid.ColumnDefinitions.Add(new ColumnDefinition( 1.0, GridUnitType.Auto));
            }

            #endregion
            // Each property becomes an IEnumerable<Control> placed in one row; DisposeMany
            // disposes any disposable result when its item is removed or replaced.
            properties
                .Connect()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Transform(p => PropertyInspector.Create(p, this.ForceReadOnly, this.Compact, this.Level + 1, useCheckbox, this))
                .DisposeMany()
                .Subscribe(changes =>
            {
                foreach (var change in changes)
                {
                    switch (change.Reason)
                    {
                        case ListChangeReason.Add: // Handles insert and append
                            // Use change.Item.CurrentIndex for reliability
                            AddRow(propertyGrid, change.Item.Current, change.Item.CurrentIndex);
                            break;

                        case ListChangeReason.AddRange:
                            foreach (IEnumerable<Control> controls in change.Range)
                            {
                                // Range items occupy consecutive positions from Range.Index: a
                                // range at index 3 with two items fills rows 3 and 4, and each
                                // insert shifts later rows down.
                                AddRow(propertyGrid, controls, change.Range.Index + change.Range.IndexOf(controls));
                            }
                            break;

                        case ListChangeReason.Remove:
                            RemoveRow(propertyGrid, change.Item.CurrentIndex);
                            break;
                        
                        case ListChangeReason.RemoveRange:
                            // Removes at the same index Count times because each removal moves the
                            // following rows up. Removing two items at index 1 deletes row 1,
                            // renumbers old row 2 to 1, then deletes that one.
                            for (int i = 0; i < change.Range.Count; ++i)
                            {
                                RemoveRow(propertyGrid, change.Range.Index);
                            }
                            break;
                        case ListChangeReason.Replace:
                            // Replace is a removal followed by an insert at the same index, which
                            // leaves every other row's number unchanged.
                            RemoveRow(propertyGrid, change.Item.CurrentIndex);
                            AddRow(propertyGrid, change.Item.Current, change.Item.CurrentIndex);
                            break;
                        case ListChangeReason.Clear:
                            // Clears both children and row definitions, so the next Add starts
                            // again at row 0.
                            propertyGrid.Children.Clear();
                            propertyGrid.RowDefinitions.Clear();
                            break;
                    }
                }
            });
            return propertyGrid;
        }
        
        /// <summary>
        /// Shifts existing rows first, so the new controls added afterwards are not moved
        /// themselves. Inserting at 1 into rows 0–2 moves old rows 1 and 2 to 2 and 3 and places
        /// the new controls at row 1, in an Auto-height row.
        /// </summary>
        private void AddRow(Grid propertyGrid, IEnumerable<Control> controls, int index)
        {
            ShiftRows(propertyGrid, index, 1);
            propertyGrid.RowDefinitions.Insert(index, new RowDefinition { Height = GridLength.Auto });
            
            foreach (var control in controls)
            {
                Grid.SetRow(control, index);
                propertyGrid.Children.Add(control);
            }
        }

        private void RemoveRow(Grid propertyGrid, int index)
        {
            // Collected into a list before removal, so Children is not modified while being
            // enumerated.
            var oldItems = propertyGrid.Children.Cast<Control>().Where(c => Grid.GetRow(c) == index).ToList();
            foreach (var item in oldItems) propertyGrid.Children.Remove(item);
            
            // Guarded, so a row index with no row definition does not throw.
            if (propertyGrid.RowDefinitions.Count > index) 
                propertyGrid.RowDefinitions.RemoveAt(index);

            // Only children that were below the removed row are still at or past index, so they
            // move up by one: removing row 1 from rows 0–3 renumbers rows 2 and 3 to 1 and 2.
            ShiftRows(propertyGrid, index, -1);
        }

        /// <summary>
        /// Moves every child whose row is at or beyond thresholdIndex by offset and leaves children
        /// above it alone; a child with no row set counts as row 0.
        /// </summary>
        private void ShiftRows(Grid propertyGrid, int thresholdIndex, int offset)
        {
            foreach (var child in propertyGrid.Children)
            {
                int currentRow = Grid.GetRow(child);
                if (currentRow >= thresholdIndex)
                {
                    Grid.SetRow(child, currentRow + offset);
                }
            }
        }
    }
}
