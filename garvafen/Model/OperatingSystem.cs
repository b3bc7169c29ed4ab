/*
 * Explicit byte values 0 to 6. Inside this namespace the name hides System.OperatingSystem.
 */
namespace garvafen.Model
{
    public enum OperatingSystem : byte
    {
        eOS_UNKNOWN = 0,
        eOS_WINDOWS = 1,
        eOS_MACOS = 2,
        eOS_ANDROID = 3,
        eOS_IOS = 4,
        eOS_LINUX = 5,
        eOS_CHROMEOS = 6
    }
}
