/*
 * A single switch that turns keeping the screen on on or off.
 */
namespace LanteTra.Interfaces;

public interface IKeepAwakeService
{
    void SetKeepScreenOn(bool keepScreenOn);
}
