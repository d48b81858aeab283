/*
 * Plays a sound passed in as the complete bytes of a WAV file.
 */
namespace LanteTra.Interfaces;

public interface ISoundService
{
    void PlayWav(byte[] wav);
}
