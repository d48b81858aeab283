using System.Runtime.CompilerServices;

namespace Core.Avalonia {
  /// <summary>
  /// Hint for widget selection.
  /// </summary>
  public enum WidgetHint {
    /// <summary>
    /// None is the default value, so an unset hint means no specific widget is requested.
    /// </summary>
    None,
    Switch,
    ToggleButton,
    IconTintToggle,
    Checkbox
  }
}
