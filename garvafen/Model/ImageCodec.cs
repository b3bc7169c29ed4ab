/*
 * Byte-sized image format. Zero means none; the four-channel orders, encoded formats and
 * single-channel mono follow as 1 to 6.
 */
namespace garvafen.Model
{
    public enum ImageCodec : byte
    {
        eImage_None = 0,
        eImage_RGBA,
        eImage_BGRA,
        eImage_BMP,
        eImage_JPEG,
        eImage_PNG,
        eImage_MONO,    // single channel grayscale
    }
}
