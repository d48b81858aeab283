/*
 * Looks up an application resource by key for the current theme variant. A null or empty key
 * returns default, and a missing key or a value of another type throws.
 */
namespace Core.Avalonia {
    public static class AvaloniaResources {
        public static T Get<T>(string id) {
            if (string.IsNullOrEmpty(id)) return default(T);

            // Prefer current app theme; fall back to Default if unavailable yet.
            var theme = global::Avalonia.Application.Current?.ActualThemeVariant
                        ?? global::Avalonia.Styling.ThemeVariant.Default;

            if (global::Avalonia.Application.Current.Resources.TryGetResource(id, theme, out var value) && value is T t) {
                return t;
            }

            throw new Exception($"No resource of type {typeof(T)} with id  {id} found.");
        }
    }
}
