/*
 * Lets shared code ask the platform-specific host to exit the app.
 */
namespace LanteTra.Interfaces;

public interface IAppControlService
{
    void Exit();
}
