/*
 * Stands in for the native side of the BeamOp library (its C++ gateway, callback sink and runtime helpers),
 * which cannot be had here: only the names that BeamOp refers to. The managed stand-in that answers
 * the app's calls is BeamOpClientWrapper.StandIn.cs.
 */
using System.Runtime.InteropServices;

namespace BOP
{
    /// <summary>
    /// The native callback sink; the wrapper only keeps a pointer to it.
    /// </summary>
    internal struct AG_Callback
    {
    }

    /// <summary>
    /// The native gateway to the receivers; the wrapper only keeps a pointer to it.
    /// </summary>
    internal struct Gateway
    {
    }
}

namespace BeamOpNetManaged
{
    /// <summary>
    /// Log levels by their BeamOp values (ManagedLoggerLevel).
    /// </summary>
    public enum BeamLogLevel
    {
        BeamError = (int)BeamOp.ManagedLoggerLevel.eLevelError
    }
}

/// <summary>
/// The C++ runtime helpers that the wrapper's marshalling types call.
/// </summary>
internal static unsafe class NativeModule
{
    public static void __ExceptionPtrCopy(std.exception_ptr* target, std.exception_ptr* source)
    {
        *target = *source;
    }

    public static void __ExceptionPtrDestroy(std.exception_ptr* target)
    {
        *target = default(std.exception_ptr);
    }

    /// <summary>
    /// Frees a string buffer; here such buffers come from Marshal.AllocHGlobal.
    /// </summary>
    public static void DeleteArray(sbyte* array)
    {
        Marshal.FreeHGlobal((System.IntPtr)array);
    }
}

/// <summary>
/// Format of the source engine's video, audio and channel layout; only their defaults are used.
/// </summary>
public enum _VideoFormat
{
    Unknown
}

public enum _AudioFormat
{
    Unknown
}

public enum _AudioChannels
{
    Unknown
}
