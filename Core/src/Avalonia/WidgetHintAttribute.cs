/*
 * Attribute carrying a single WidgetHint value for the member it marks.
 */
namespace Core.Avalonia {
    public class WidgetHintAttribute : Attribute {
        public WidgetHint Hint;

        public WidgetHintAttribute(WidgetHint hint) {
            Hint = hint;
        }
    }
}
