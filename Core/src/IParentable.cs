namespace Core
{
    public interface IParentable : IDisposable
    {
        [Internal]
        IParentable? Parent { get; set; }  // null if not owned by CObject
    }
}
