
/*
 * Declares a Settings subclass that only calls the base constructor with an empty string.
 */
namespace Core;

public class CoreSettings : Settings
{
    public CoreSettings()
        : base( "" )
    {
    }
}
