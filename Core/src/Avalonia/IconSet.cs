/*
 * Maps icon names to images, with case-sensitive keys.
 */
using Avalonia.Media;

namespace Core.Avalonia {
    public class IconSet : Dictionary<string, IImage> {
        public IconSet() : base() {
        }
    }
}
