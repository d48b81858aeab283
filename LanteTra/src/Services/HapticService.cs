using LanteTra.Interfaces;

namespace LanteTra.Services;

/// <summary>
/// Vibration feedback. The platform delivers its implementation through <see cref="Register"/>;
/// without one (the desktop) every call is a quiet no-op.
/// </summary>
public sealed class HapticService
{
    private IHapticService? platformService;

    public static HapticService Instance { get; } = new();

    private HapticService()
    {
    }

    public bool IsAvailable => platformService is not null;

    public void Register(IHapticService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        platformService = service;
        LogService.Instance.Info("Haptic", $"Haptic service registered: {service.GetType().Name}");
    }

    public void Tick() => Run(service => service.Tick());

    public void Success() => Run(service => service.Success());

    public void Error() => Run(service => service.Error());

    /// <summary>A failing platform call is logged, feedback never breaks the caller.</summary>
    private void Run(Action<IHapticService> action)
    {
        if (platformService is not { } service)
        {
            return;
        }

        try
        {
            action(service);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("Haptic", "Haptic feedback failed.", ex);
        }
    }
}
