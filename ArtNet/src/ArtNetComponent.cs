namespace ArtNet;

/// <summary>
/// Marks the components this assembly hangs on the device model tree (interface, controller,
/// universe and device line).
/// </summary>
public interface ArtNetComponent
{
}
