/*
 * Three focus highlight colours, numbered 0 to 2 in declaration order.
 */
namespace garvafen.Model
{
    public enum FocusColor : int
    {
        /*  0 */        Focus_yellow,
        /*  1 */        Focus_green,
        /*  2 */        Focus_blue
    }
}
