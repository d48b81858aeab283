/*
 * Brackets background work: a begin call with a reason, then a matching end call.
 */
namespace LanteTra.Interfaces;

public interface IBackgroundTaskService
{
    void BeginBackgroundTask(string reason);
    void EndBackgroundTask();
}
