/*
 * Names the three settings tabs, numbered 0 to 2 in declaration order.
 */
namespace garvafen.Model
{
    public enum SettingTabColor : int
    {
        /*  0 */        Tab_General,
        /*  1 */        Tab_Favorite,
        /*  2 */        Tab_About
    }
}
