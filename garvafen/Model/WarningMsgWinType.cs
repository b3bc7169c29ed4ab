/*
 * Selects the style of a message dialog: plain OK, warning, error, or warning with cancel.
 */
namespace garvafen.Model
{
    public enum WarningMsgWinType : int
    {
        /*  0 */        OK,
        /*  1 */        Warning,
        /*  2 */        Error,
        /*  3 */        Warning_W_Cancel
    }
}
