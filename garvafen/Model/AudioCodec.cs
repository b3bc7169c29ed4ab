/*
 * Byte-sized audio codec. Zero means no audio; the codecs follow as 1 to 5.
 */
namespace garvafen.Model
{
    public enum AudioCodec : byte
    {
        eAudio_None = 0,
        eAudio_PCM,
        eAudio_WAV,
        eAudio_AAC,
        eAudio_AC3,
        eAudio_MP3
    }
}
