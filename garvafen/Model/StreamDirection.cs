/*
 * Byte-sized stream direction. Zero means unknown; In and Out are 1 and 2.
 */
namespace garvafen.Model
{
    public enum StreamDirection : byte
    {
        eDirection_Unknown = 0,
        eDirection_In,
        eDirection_Out
    }
}
