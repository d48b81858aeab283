/*
 * Three kinds of haptic feedback: a light tick, success and error.
 */
namespace LanteTra.Interfaces;

public interface IHapticService
{
    void Tick();
    void Success();
    void Error();
}
