namespace Core.Serializer;

/// <summary>
/// Marks the JSON text serializer; TextSerializer.Get&lt;IJson&gt;() finds its implementation.
/// </summary>
public interface IJson : ITextSerializer
{
}
