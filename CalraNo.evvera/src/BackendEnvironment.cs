/*
 * Selects the backend to target; Production is the zero default.
 */
namespace CalraNo.evvera
{
    public enum BackendEnvironment
    {
        Production,
        Stage
    }
}
