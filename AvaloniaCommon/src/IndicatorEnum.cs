/*
 * Defines a byte-sized indicator state: three colours plus NONE.
 */
namespace AvaloniaCommon;

public enum IndicatorEnum : byte {
    GREEN=0, YELLOW=1, RED=2, NONE=3
}
