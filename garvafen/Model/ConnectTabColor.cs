/*
 * off is 0, so a default-initialized value means no tab; Tab1 to Tab4 are 1 to 4.
 */
namespace garvafen.Model
{
    public enum ConnectTabColor : int
    {
        /*  0 */        off,
        /*  1 */        Tab1,
        /*  2 */        Tab2,
        /*  3 */        Tab3,
        /*  4 */        Tab4,
    }
}
