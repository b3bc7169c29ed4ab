namespace garvafen.Model
{
    /// <summary>
    /// protocol 호환성 값
    /// </summary>
    public enum ProtoVerCompare : int
    {
        /* -1 */        INFO_MISSED = -1,
        /*  0 */        OK,
        /*  1 */        UPDATE_APP,
        /*  2 */        UPDATE_WPS
    }
}
