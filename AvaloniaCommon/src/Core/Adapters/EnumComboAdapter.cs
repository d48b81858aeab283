/*
 * Shows a writable enum-typed property as a combo box of its member names, and mirrors changes
 * between the property and the model's selected index in both directions. Get returns the model
 * built in the constructor, and Set ignores its input.
 */
using AvaloniaCommon.Controls;
using System;

namespace Core.Adapters
{
    public class EnumComboAdapter : PropertyAdapter
    {
        protected string[] EnumNames;
        protected ComboModel ComboModel;

        public override Predicate<IProperty> AppliesTo => p => !p.IsReadOnly
            && p.ValueType.IsEnum;

        public override Type TargetType => typeof(ComboModel);

        public EnumComboAdapter() : base() { }

        public EnumComboAdapter(IProperty sourceProperty) : base(sourceProperty)
        {
            ComboModel cm = new ComboModel();
            EnumNames = Enum.GetNames(sourceProperty.ValueType);
            cm.Options = EnumNames;

            // The enum's integer value is used directly as the position in the names array. For
            // example, value 2 selects the third name, which matches the member when values run 0,
            // 1, 2 in order.
            cm.SelectedIndex = sourceProperty.As<int>();

            ComboModel = cm;

            // Keep model index property and source property in sync.

            // Changes in source property -> Model view
            SourceProperty.Changed.Subscribe(p =>
            {
                ComboModel.SelectedIndex = p.As<int>();
            });

            // Changes in model view -> Source property
            ComboModel.GetProperty(nameof(ComboModel.SelectedIndex))
                .Changed.Subscribe(p =>
                {
                    SourceProperty.Value = p.Value;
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
    }   
}
