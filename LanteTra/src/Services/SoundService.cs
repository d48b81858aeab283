using Avalonia.Platform;
using LanteTra.Interfaces;

namespace LanteTra.Services;

/// <summary>
/// Acoustic feedback from the WAV files in Assets/Sounds. The platform delivers the player through
/// <see cref="Register"/>; without one (the desktop) every call is a quiet no-op.
/// </summary>
public sealed class SoundService
{
    private readonly Dictionary<FeedbackSound, byte[]?> sounds = [];
    private ISoundService? platformService;

    public static SoundService Instance { get; } = new();

    private SoundService()
    {
    }

    public bool IsAvailable => platformService is not null;

    public void Register(ISoundService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        platformService = service;
        LogService.Instance.Info("Sound", $"Sound service registered: {service.GetType().Name}");
    }

    public void Play(FeedbackSound sound)
    {
        if (platformService is not { } service)
        {
            return;
        }

        try
        {
            if (!sounds.TryGetValue(sound, out var wav))
            {
                wav = sounds[sound] = Load(sound);
            }

            if (wav is not null)
            {
                service.PlayWav(wav);
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("Sound", $"Playing {sound} failed.", ex);
        }
    }

    /// <summary>A missing file is logged once and leaves that sound silent.</summary>
    private static byte[]? Load(FeedbackSound sound)
    {
        var uri = new Uri($"avares://LanteTra/Assets/Sounds/{sound}.wav");
        if (!AssetLoader.Exists(uri))
        {
            LogService.Instance.Warning("Sound", $"Sound file {uri} is missing.");
            return null;
        }

        using var stream = AssetLoader.Open(uri);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
