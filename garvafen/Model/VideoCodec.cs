/*
 * Byte-sized video codec. Zero means none; eVideo_IMAGE is 5.
 */
namespace garvafen.Model
{
    public enum VideoCodec : byte
    {
        eVideo_None = 0,
        eVideo_H264,
        eVideo_VP8,
        eVideo_VP9,
        eVideo_MJPEG,
        eVideo_IMAGE
    }
}
