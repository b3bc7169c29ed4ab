namespace garvafen.Model
{
    /// <summary>
    /// VC 상태값
    /// </summary>
    public enum VCStatus : ushort
    {
        /*  0 */        Unavailable,
        /*  1 */        Available,
        /*  2 */        UnSupportVC,
        /*  3 */        StreamStarted,
        /*  4 */        StreamStopped,
        /*  5 */        Expired,         //트라얼 기간 종료
        /*  6 */        Locked           //Admin Lock, Locked by Administrator.
    }
}
