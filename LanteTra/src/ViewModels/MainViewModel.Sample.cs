/*
 * Holds display data for sample rows and font choices: an immutable row record and a font entry
 * whose nudge margin raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanteTra.ViewModels
{
    /// <summary>
    /// Being a record, two rows are equal when all six fields match.
    /// </summary>
    public sealed record SampleRowItem
    (
        string Name,
        string Address,
        int Value,
        double Progress,
        bool IsSelected,
        bool IsDisconnected
    )
    {
        /// <summary>A plain row: a name and an address text (none for null).</summary>
        public SampleRowItem(string name, string? address) : this(name, address ?? string.Empty, 0, 0, false, false) { }
    }
    public sealed partial class FontOption : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a notifying NudgeMargin property from this field, and the class
        /// must stay partial for that.
        /// </summary>
        [ObservableProperty]
        private Avalonia.Thickness nudgeMargin;
        public FontOption(string name, Avalonia.Media.FontFamily fontFamily, bool isBundled)
        {
            Name = name;
            FontFamily = fontFamily;
            IsBundled = isBundled;
        }

        public string Name { get; }
        public Avalonia.Media.FontFamily FontFamily { get; }
        public bool IsBundled { get; }

        public override string ToString() => Name;
    }
}
