/*
 * Tags where a value change came from: unspecified, network, model or UI.
 */
namespace Core {
    public enum ChangedSource { UNSPECIFIED, NETWORK, MODEL, UI };
}
