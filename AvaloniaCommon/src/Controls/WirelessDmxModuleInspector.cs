/*
 * Builds the inspector panel for a wireless DMX module, whose rows for its properties show or hide
 * as other properties change. CreateControls stores the module taken from the property value and
 * wraps the panel built by CreateInspector. CreateInspector adds each row it finds and registers a
 * subscription factory for each visibility rule. The panel runs those factories when it is built
 * and again when it is reattached to the visual tree after a detach.
 */
using Core;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using ReactiveUI;

namespace AvaloniaCommon.Controls
{
    using WirelessDmxModule = RDM.DeviceMapper.WirelessDmxModule;
    using EWirelessOperationMode = RDM.PID.CompileTime.VelvoVan.EWirelessOperationMode;
    using EWirelessModuleType = RDM.PID.CompileTime.VelvoVan.EWirelessModuleType;
    using EWirelessLinkingKeyMode = RDM.PID.CompileTime.VelvoVan.EWirelessLinkingKeyMode;

    [Core.Misc.HandlesTypes(typeof(WirelessDmxModule))]
    public class WirelessDmxModuleInspector : PropertyInspector
    {
        /// <summary>
        /// Set by CreateControls and read by CreateInspector, so CreateInspector needs
        /// CreateControls to run first; it is null when the property value is not a
        /// WirelessDmxModule.
        /// </summary>
        protected WirelessDmxModule WDmxModule;

        public override IEnumerable<Control> CreateControls(IProperty p, bool forceReadOnly = false, bool compact = false, uint level = 0U, bool createCheckbox = false, ObjectInspector inspector = null)
        {
            WDmxModule = p.Value as WirelessDmxModule;

            var controls = new List<Control>();

            var propertyviews = CreateInspector(p);

            // The whole inspector is one control that spans both columns of the host grid.
            Grid.SetColumnSpan(propertyviews, 2);
            controls.Add(propertyviews);

            return controls;
        }

        /// <summary>
        /// Create returns several controls for one property row, so visibility is set on each of
        /// them together.
        /// </summary>
        protected void SetVisible(IEnumerable<Control> controls, bool visible)
        {
            foreach (var c in controls)
                c.IsVisible = visible;
        }

        /// <summary>
        /// Rows for optional properties are added only when GetProperty finds them. The module type
        /// row is always visible. The state row shows only for a non-zero module type. The
        /// parameter rows show only while the wireless state is true.
        /// </summary>
        public Control CreateInspector(IProperty p)
        {
            var master_panel = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Left };
            // Factories rather than live subscriptions, so every subscription can be made again
            // after the panel is detached and the earlier set disposed.
            var subscribers = new List<Func<IDisposable>>();

            // Wireless Module
            ManualPropertyGrid overall_mode_box = new();
            master_panel.Children.Add(overall_mode_box);
            var wirelessModule = WDmxModule.GetProperty("WirelessModule");
            overall_mode_box.AddProperty(wirelessModule);

            // Wireless Enabled state
            var wirelessStateBorder = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Avalonia.Thickness(0d)
            };
            master_panel.Children.Add(wirelessStateBorder);

            var wirelessStateInspector = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Left };
            wirelessStateBorder.Child = wirelessStateInspector;

            ManualPropertyGrid wirelessPropGrid = new();
            var wirelessState = WDmxModule.GetProperty("WirelessState");
            var wirelessStatePropSel = Create(wirelessState);
            wirelessPropGrid.AddRow(wirelessStatePropSel);
            wirelessStateInspector.Children.Add(wirelessPropGrid);

            // Wireless parameters view
            ManualPropertyGrid wireless_inspector = new();
            wirelessStateInspector.Children.Add(wireless_inspector);

            var wirelessOperationMode = WDmxModule.GetProperty("WirelessOperationMode");
            var wirelessOperationModeSel = Create(wirelessOperationMode);
            // Relies on the second control from Create being the editor ComboBox; the direct cast
            // throws if it is not.
            var combo = (ComboBox)wirelessOperationModeSel.ElementAt(1);
            // The full item list is kept so it can be restored when the module type leaves S_Link.
            var full_model = combo.ItemsSource;
            var restricted_model = new List<string> { EWirelessOperationMode.SingleRoom.ToString() };
            wireless_inspector.AddRow(wirelessOperationModeSel);
            subscribers.Add(() => wirelessModule.Changed.Subscribe(a =>
            {
                // Any module type whose value is 1 or more shows the state block; a value of 0
                // hides it.
                wirelessStateBorder.IsVisible = (byte)a.Value >= 1;
                // An S_Link module offers only SingleRoom, and index 0 selects it.
                if ((EWirelessModuleType)a.Value == EWirelessModuleType.S_Link)
                {
                    combo.ItemsSource = restricted_model;
                    combo.SelectedIndex = 0;
                }
                else
                    combo.ItemsSource = full_model;
            }));
            subscribers.Add(() => wirelessState.Changed.Subscribe((cs) =>
            {
                wireless_inspector.IsVisible = (bool)cs.Value;
            }));

            var wirelessReceiveReset = WDmxModule.GetProperty("WirelessReceiveReset");
            if (wirelessReceiveReset != null)
            {
                var wireless_rec_reset_view = Create(wirelessReceiveReset);
                wireless_inspector.AddRow(wireless_rec_reset_view);
                subscribers.Add(() => wirelessOperationMode.Changed.Subscribe(mode => { SetVisible(wireless_rec_reset_view, (EWirelessOperationMode)mode.Value == EWirelessOperationMode.SingleRoom); }));
            }

            var wireless_link_p = WDmxModule.GetProperty("WirelessLink");
            if (wireless_link_p != null)
            {
                var wireless_link_p_view = Create(wireless_link_p);
                wireless_inspector.AddRow(wireless_link_p_view);
                // Link and unlink rows show for every operation mode except the one with value 0.
                subscribers.Add(() => wirelessOperationMode.Changed.Subscribe(mode => { SetVisible(wireless_link_p_view, (uint)(EWirelessOperationMode)mode.Value != 0); }));
            }
                
            var wireless_unlink_p = WDmxModule.GetProperty("WirelessUnlink");
            if (wireless_unlink_p != null)
            {
                var wireless_unlink_p_view = Create(wireless_unlink_p);
                wireless_inspector.AddRow(wireless_unlink_p_view);
                subscribers.Add(() => wirelessOperationMode.Changed.Subscribe(mode => { SetVisible(wireless_unlink_p_view, (uint)(EWirelessOperationMode)mode.Value != 0); }));
            }

            var wireless_linking_key_p = WDmxModule.GetProperty("WirelessLinkingKey");
            if (wireless_linking_key_p != null)
            {
                var wireless_linking_key_p_view = Create(wireless_linking_key_p);
                wireless_inspector.AddRow(wireless_linking_key_p_view);
                // CombineLatest emits only once both sources have emitted, and then on each change
                // of either. Until then this row keeps its default visibility.
                var combined_state = wirelessOperationMode.Changed.CombineLatest(wirelessModule.Changed);
                subscribers.Add(() => combined_state.Subscribe((change) =>
                {
                    var a_mode = (EWirelessOperationMode)change.Item1.Value;
                    var m_type = (EWirelessModuleType)change.Item2.Value;
                    // For example, SingleRoom shows the key for any module type, but B_Universal
                    // shows it only with Wireless_V1_Embedded.
                    var on = (a_mode == EWirelessOperationMode.SingleRoom || (a_mode == EWirelessOperationMode.B_Universal && m_type == EWirelessModuleType.Wireless_V1_Embedded));
                    SetVisible(wireless_linking_key_p_view, on);
                }));
            }

            var wireless_linking_key_mode_p = WDmxModule.GetProperty("WirelessLinkingKeyMode");
            if (wireless_linking_key_mode_p != null)
            {
                var wireless_linking_key_mode_p_view = Create(wireless_linking_key_mode_p);
                wireless_inspector.AddRow(wireless_linking_key_mode_p_view);
                subscribers.Add(() => wirelessOperationMode.Changed.Subscribe(mode => { SetVisible(wireless_linking_key_mode_p_view, (EWirelessOperationMode)mode.Value == EWirelessOperationMode.SingleRoom); }));
            }

            var uni_crmx_p = WDmxModule.GetProperty("UniversumCRMX");
            if (uni_crmx_p != null)
            {
                var uni_crmx_p_view = Create(uni_crmx_p);
                wireless_inspector.AddRow(uni_crmx_p_view);
                // Pairs the mode with the linking key mode, so this row shows only in SingleRoom
                // with AutomaticKey.
                var combined_state = wirelessOperationMode.Changed.CombineLatest(wireless_linking_key_mode_p.Changed);
                subscribers.Add(() => combined_state.Subscribe((change) =>
                {
                    var a_mode = (EWirelessOperationMode)change.Item1.Value;
                    var a_key_mode = (EWirelessLinkingKeyMode)change.Item2.Value;
                    var on = a_mode == EWirelessOperationMode.SingleRoom && a_key_mode == EWirelessLinkingKeyMode.AutomaticKey;
                    SetVisible(uni_crmx_p_view, on);
                }));
            }

            var uni_crmx_p_2 = WDmxModule.GetProperty("UniversumCRMX2");
            if (uni_crmx_p_2 != null)
            {
                var uni_crmx2_p_view = Create(uni_crmx_p_2);
                wireless_inspector.AddRow(uni_crmx2_p_view);
                // Same pairing as the UniversumCRMX row, but this row needs UniversumCRMX_Key
                // instead, so the two rows never show at once.
                var combined_state = wirelessOperationMode.Changed.CombineLatest(wireless_linking_key_mode_p.Changed);
                subscribers.Add(() => combined_state.Subscribe((change) =>
                {
                    var a_mode = (EWirelessOperationMode)change.Item1.Value;
                    var a_key_mode = (EWirelessLinkingKeyMode)change.Item2.Value;
                    var on = a_mode == EWirelessOperationMode.SingleRoom && a_key_mode == EWirelessLinkingKeyMode.UniversumCRMX_Key;
                    SetVisible(uni_crmx2_p_view, on); 
                }));
            }

            CompositeDisposable subscriptions = null;
            // Each call runs every factory and bundles the resulting subscriptions, so one Dispose
            // ends them all.
            void SubscribeAll() => subscriptions = new CompositeDisposable(subscribers.Select(s => s()));
            SubscribeAll();
            // The null check stops a second set of subscriptions when the first attach follows the
            // subscriptions made at construction.
            master_panel.AttachedToVisualTree += (s, e) => { if (subscriptions == null) SubscribeAll(); };
            // Setting the field to null after Dispose lets the next attach subscribe afresh.
            master_panel.DetachedFromVisualTree += (s, e) => { subscriptions?.Dispose(); subscriptions = null; };

            return master_panel;
        }
    }
}
