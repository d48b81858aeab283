/*
 * Turns a property whose Semantic attribute maps numeric keys to named entries into a combo box
 * model, and keeps the model's selected index and the property value in step in both directions.
 * The constructor builds the options from the entry names in key order, then subscribes to changes
 * on each side to update the other. Get returns that one model.
 */
using AvaloniaCommon.Controls;
using Core.Misc;
using DynamicData;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Core.Adapters
{
    public class DynamicEnumComboAdapter : PropertyAdapter
    {
        protected ComboModel ComboModel;

        /// <summary>
        /// Matches writable properties carrying a Semantic attribute, which the constructor then
        /// requires.
        /// </summary>
        public override Predicate<IProperty> AppliesTo => p => !p.IsReadOnly
            && p.Attributes.Get<Semantic>() is not null;

        public override Type TargetType => typeof(ComboModel);

        public DynamicEnumComboAdapter() : base() { }

        public DynamicEnumComboAdapter(IProperty sourceProperty) : base(sourceProperty)
        {
            ComboModel cm = new ComboModel();

            Semantic? dyn_enum = SourceProperty.Attributes.Get<Semantic>();
            if (dyn_enum == null)
            {
                throw new InvalidOperationException(
                    "DynamicEnumComboAdapter requires a Semantic attribute on the source property.");
            }

            // Option positions follow key order: entries {2:"B", 1:"A"} give options A, B.
            cm.Options = dyn_enum.Entries
                    .OrderBy(entry => entry.Key)
                    .Select(e => e.Value.Name);

            ComboModel = cm;

            SourceProperty.Changed.Subscribe(p =>
            {
                // The value is read as int and cast to uint to match the entry keys. A value with
                // no entry leaves the selection unchanged and sends no notification.
                if (dyn_enum.Entries.TryGetValue((uint)p.As<int>(), out SemanticDescription? value))
                {
                    var index = cm.Options.IndexOf(value.Name);
                    ComboModel.SelectedIndex = index;
                    NotifyChanged();
                }
            });

            cm.SelectedIndexProperty.Changed.Subscribe(p =>
            {
                try
                {
                    var selectedString = cm.Options.ElementAt(p.As<int>());
                    // The selected name is mapped back to its key. If two entries share a name,
                    // the first match in enumeration order wins.
                    var semanticKey = dyn_enum.Entries.FirstOrDefault(e => e.Value.Name == selectedString).Key;
                    this.SourceProperty.Value = semanticKey;
                }
                catch (Exception e)
                {
                    // An index outside the options, such as -1, makes ElementAt throw. The error
                    // is logged and the property is set to 1.
                    Log.Exception(new Exception("Could not update source index from model index.", e));
                    this.SourceProperty.Value = 1;
                }

            });
        }

        public override object? Get()
        {
            return ComboModel;
        }

        public override void Set(object? value, ChangedSource changedSource = ChangedSource.UNSPECIFIED, bool silent = false) 
        {
            // Impossible to set anything...
        }

        public override string ToString()
        {
            return SourceProperty.ToString();
        }
    }   
}
