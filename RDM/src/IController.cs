using Core;

namespace RDM
{
    /// <summary>
    /// The controller a device hangs below (its universe's parent); a device task finds it through FindParent.
    /// </summary>
    public interface IController : IParentable
    {
    }
}
