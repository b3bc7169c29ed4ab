/*
 * Byte-sized module kind. Zero is eModuleUnknown, so default values read as unknown.
 */
namespace garvafen.Model
{
    /// <summary>
    /// 모듈의 종류 정의
    /// </summary>
    public enum ModuleType : byte
    {
        eModuleUnknown = 0,
        eModuleServer,
        eModuleClient,
        eModuleStream
    }
}
