/*
 * Defines the managed data shapes and plumbing for a client that handles video, audio and image
 * packets, together with audio, video, mouse and window-capture metadata. Each packet pairs a
 * header with a signed-byte payload. ManagedMediaPacketHandle boxes one packet with a content id
 * so the two travel as a single disposable object. BeamOpClientWrapper is an abstract client:
 * subclasses implement its event callbacks, and its internal call-through methods pass raw buffers
 * and status values into those callbacks. The interop handles own native string copies and free
 * them on disposal, ModuleUninitializer runs registered handlers at domain unload or process exit,
 * and the remaining structs only reserve exact native byte sizes without exposing any fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace BeamOp
{
    /// <summary>
    /// A default ManagedVideoPacket has a null payload, so only the sized constructor yields a
    /// usable buffer.
    /// </summary>
    public struct ManagedVideoPacket
    {
        public ManagedVideoHeader header;
        public SByte[] payload;
        /// <summary>
        /// Chaining to this() zero-initializes the header before the payload is allocated. n = 0
        /// gives an empty array, and a negative n makes the array allocation throw
        /// OverflowException.
        /// </summary>
        public ManagedVideoPacket(int n) : this()
        {
            payload = new SByte[n];
        }
    }
    /// <summary>
    /// Same shape as the video packet but with an audio header; payload stays null unless the sized
    /// constructor is used.
    /// </summary>
    public struct ManagedAudioPacket
    {
        public ManagedAudioHeader header;
        public SByte[] payload;
        public ManagedAudioPacket(int n) : this()
        {
            payload = new SByte[n];
        }
    }
    /// <summary>
    /// Same shape again for image data; new ManagedImagePacket(1024) gives a zeroed header and a
    /// 1024-element payload.
    /// </summary>
    public struct ManagedImagePacket
    {
        public ManagedImageHeader header;
        public SByte[] payload;
        public ManagedImagePacket(int n) : this()
        {
            payload = new SByte[n];
        }
    }

}

/// <summary>
/// Available starts false, so a freshly built instance reads as holding no audio metadata until
/// some code sets it.
/// </summary>
public class _AudioMeta
{
    public _AudioFormat Format;
    public _AudioChannels Channels;
    public uint SamplesPerSec;
    public uint BytesPerChunk;
    public uint BitsPerSample;
    public long Timestamp;
    public bool Available;

    /// <summary>
    /// Each field is set explicitly to the value the runtime would assign anyway, so Format and
    /// Channels hold their enum defaults and every count and the timestamp are zero.
    /// </summary>
    public _AudioMeta()
    {
        Format = default(_AudioFormat);
        Channels = default(_AudioChannels);
        SamplesPerSec = 0u;
        BytesPerChunk = 0u;
        BitsPerSample = 0u;
        Timestamp = 0L;
        Available = false;
    }
}

public class _MouseMeta
{
    public int Width;
    public int Height;
    public int Pitch;
    public int PositionX;
    public int PositionY;
    public int HotSpotX;
    public int HotSpotY;
    public long Timestamp;
    public bool Available;

    /// <summary>
    /// Only Available is set here; all the integer fields and Timestamp rely on the runtime's zero
    /// defaults.
    /// </summary>
    public _MouseMeta()
    {
        Available = false;
    }
}

/// <summary>
/// Groups a window handle with width, height and frame-rate numbers; the empty constructor leaves
/// hwnd at IntPtr.Zero and all three numbers at 0, so callers must fill them.
/// </summary>
public class WindowCaptureProperty
{
    public IntPtr hwnd;
    public int widthInPixels;
    public int heightInPixels;
    public int framePerSecond;

    public WindowCaptureProperty()
    {
    }
}

public class _VideoMeta
{
    public _VideoFormat Format;
    /// <summary>
    /// A raw untyped pointer the garbage collector does not track; the constructor leaves it null,
    /// and nothing in this class reads or frees it.
    /// </summary>
    public unsafe void* opaque;
    public int Width;
    public int Height;
    public int Fps;
    public long Timestamp;
    public bool Available;

    public _VideoMeta()
    {
        Format = default(_VideoFormat);
        Width = 0;
        Height = 0;
        // Fps is the only nonzero default, so a new instance reports 32 even though Width and
        // Height are still 0.
        Fps = 32;
        Timestamp = 0L;
        Available = false;
    }
}

namespace BeamOp
{
    /// <summary>
    /// Holds one packet of any of the struct types above together with the content id it belongs
    /// to.
    /// </summary>
    public class ManagedMediaPacketHandle : IDisposable
    {
        /// <summary>
        /// Typed as ValueType, so the packet struct is boxed and the handle keeps its own copy of
        /// the header. The payload array is still shared by reference: a write to payload[0]
        /// through the original struct is visible through this handle.
        /// </summary>
        public ValueType aPacket;
        public ManagedContentID contentId;
        private bool m_isDisposed = false;

        public ManagedMediaPacketHandle(ManagedContentID cid, ValueType pkt)
        {
            aPacket = pkt;
            contentId = cid;
            m_isDisposed = false;
        }

        /// <summary>
        /// The m_isDisposed flag makes this run at most once. The packet is disposed only if its
        /// boxed type implements IDisposable; the three packet structs above do not, so for them
        /// cleanup only sets the flag.
        /// </summary>
        private void m_CleanUp()
        {
            if (!m_isDisposed)
            {
                if (aPacket is IDisposable)
                    (aPacket as IDisposable).Dispose();

                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Only the disposing path cleans up; a call with false does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                this.m_CleanUp();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Tells the runtime not to finalize this object, since cleanup has already run.
            GC.SuppressFinalize(this);
        }
    }

}

namespace BeamOp
{
    public abstract partial class BeamOpClientWrapper : IDisposable
    {
        /// <summary>
        /// The two native pointers are unmanaged, so the garbage collector neither tracks nor frees
        /// what they point to.
        /// </summary>
        private IntPtr Hwnd;
        private int pc_mute;
        private unsafe BOP.AG_Callback* pCallback;
        private unsafe BOP.Gateway* pUnmanagedAG;
        /// <summary>
        /// Each concrete client must implement every one of these callbacks. Device events carry
        /// uid strings, while session and stream events carry numeric user-client and stream ids.
        /// </summary>
        protected abstract void OnUpdateDeviceList(
          string connectedListJsonString,
          string standbyListJsonString);
        protected abstract void OnSaveBookmarkList(
          string bookmarkedListJsonString);
        protected abstract void OnBookmark(string aUid);
        protected abstract void OnUnbookmark(string aUid);
        protected abstract void OnDeviceAdded(
          string ip,
          string mac,
          string uid,
          string name);
        protected abstract void OnDeviceRemoved(
          string ip,
          string mac,
          string uid,
          string name);
        protected abstract void OnDeviceUpdated(
          string ip,
          string mac,
          string uid,
          string name);
        /// <summary>
        /// A bool marked MarshalAs U1, here and in the other callbacks, crosses a native boundary
        /// as a single byte.
        /// </summary>
        protected abstract void OnDeviceBookmarkChanged(
          string uid,
          [MarshalAs(UnmanagedType.U1)] bool aBookmarked);
        protected abstract void OnDeviceMuted(
          string uid,
          uint aStreamId);
        protected abstract void OnDeviceUnmuted(
          string uid,
          uint aStreamId);
        protected abstract void OnDeviceLocked(string uid);
        protected abstract void OnDeviceUnlocked(string uid);
        protected abstract void OnDeviceRemoteViewChanged(
          string uid,
          [MarshalAs(UnmanagedType.U1)] bool aEnabled);
        protected abstract void OnDeviceStateChanged(
          string uid,
          ManagedDeviceState aOldState,
          ManagedDeviceState aNewState);
        protected abstract void OnRemoteViewEnabled(
          uint aUserClientId,
          [MarshalAs(UnmanagedType.U1)] bool bEnable);
        protected abstract void OnDeviceStreamLayoutChanged(
    string uid,
    uint streamId,
    ManagedStreamLayoutPosition aPosition,
    ManagedStreamLayoutRect aRect,
    int aNumOfProjectings);
        protected abstract void OnDeviceUIDChanged(
          string olduid,
          string newuid);
        protected abstract void OnDeviceNameChanged(
          string uid,
          string oldname,
          string newname);
        protected abstract void OnDeviceRepeated(
          string repeateduid,
          string devuid);
        protected abstract void OnLocked(uint aUserClientId);
        protected abstract void OnUnlocked(uint aUserClientId);
        protected abstract void OnKickOut(uint aUserClientId, int aReason);
        protected abstract void OnClientError(string uid, int aErrorCode);
        protected abstract void OnSourceError(uint aUserClientId, uint aStreamId, int aErrorCode);
        protected abstract void OnSourcePlayError(
          uint aUserClientId,
          uint aStreamId,
          int aErrorCode);
        protected abstract void OnSourceStopError(
          uint aUserClientId,
          uint aStreamId,
          int aErrorCode);
        protected abstract void OnWillConnectTo(
          uint cid,
          string host,
          ushort port);
        protected abstract void OnConnectionFailed(
          string uid,
          int aErrorCode);
        protected abstract void OnConnected(uint aUserClientId, string uid);
        protected abstract void OnWillDisconnect(
          uint aUserClientId,
          string uid);
        protected abstract void OnDisconnected(
          uint aUserClientId,
          string uid);
        protected abstract void OnSetCapabilities(
          string uid,
          ManagedServerCapabilities aServerCapabilities,
          string aServerCapabilitiesOpt);
        protected abstract void OnUpdateServerInformations(
          uint aUserClientId,
          string hostname,
          string mac,
          string model,
          string vendor);
        protected abstract void OnSetPinCodeConfig(
          uint aUserClientId,
          ManagedPinCodeConfig aPinCodeConfig,
          string uid,
          uint aTimeout);
        protected abstract void OnLoginFailed(uint aUserClientId, int aErrorCode);
        protected abstract void OnLoggedIn(uint aUserClientId);
        protected abstract void OnLoggedOut(uint aUserClientId);
        protected abstract void OnStreamOpened(
          uint aUserClientId,
          uint aStreamId,
          ManagedStreamDirection aDir);
        protected abstract void OnStreamStarted(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamStopped(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamPaused(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamResumed(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamMuted(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamUnmuted(uint aUserClientId, uint aStreamId);
        protected abstract void OnStreamLayoutChanged(
    uint aUserClientId,
    uint aStreamId,
    ManagedStreamLayoutPosition aPosition,
    ManagedStreamLayoutRect aRect,
    uint aNumOfProjectings);
        protected abstract void OnStreamClosed(uint aUserClientId, uint aStreamId);

        /// <summary>
        /// Remote view data has two delivery forms: a managed byte array, or a native pointer with
        /// a byte count. callonReceivedRemoteViewBuffer below uses the pointer form.
        /// </summary>
        protected abstract void OnReceivedRemoteViewBuffer(
          uint aUserClientId,
          uint aStreamId,
          byte[] pArray);

        protected abstract void OnReceivedRemoteViewBufferPtr(uint aUserClientId, uint aStreamId, IntPtr pDst, int aDataSize);

        protected abstract void OnStartStreamFailed(
  uint aUserClientId,
  uint aStreamId,
  int aErrorCode);

        protected abstract void onModeratorEnabled(
          uint aUserClientId,
          [MarshalAs(UnmanagedType.U1)] bool bEnable);

        protected abstract void onModeratorStrictEnabled(
          uint aUserClientId,
          [MarshalAs(UnmanagedType.U1)] bool bEnable);

        protected abstract void onVCStatusChange(
  uint aUserClientId,
  uint Status);

        /// <summary>
        /// Both status methods return true unconditionally, with no check behind them.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetSourceEngineStatus()
        {
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ManagedGetSourceEngineStatus()
        {
            return true;
        }

        /// <summary>
        /// The managed cleanup path ends in the same m_Finalize that the finalizing path calls.
        /// </summary>
        private void m_CleanUp()
        {
            this.m_Finalize();
        }

        public void waitLoginCode()
        {
        }

        /// <summary>
        /// Overwrites ver whatever it held. The literal ends in an explicit NUL character that
        /// counts in the string's Length, so a comparison against text without it fails unless the
        /// NUL is trimmed.
        /// </summary>
        public void ManagedGetProtocolVersion(ref string ver)
        {
            ver = "2.2.0.201\0";
        }

        public int ManagedConnect(
      string ip,
      ushort port,
      string hostname,
      string uid)
        {
            // Forwards to the five-argument ManagedConnect with bool.FalseString, the text
            // "False", as the last argument, and returns that call's result.
            return this.ManagedConnect(ip, port, hostname, uid, bool.FalseString);
        }

        internal unsafe void callonReceivedRemoteViewBuffer(
          uint aUserClientId,
          uint aStreamId,
          byte* aData,
          uint aDataSize)
        {
            // A null buffer is dropped silently, so the callback never sees IntPtr.Zero from this
            // path.
            if (aData == null)
                return;
            // The IntPtr wraps the same native memory without copying it. The uint size is cast in
            // an unchecked context, so a size of 3,000,000,000 would arrive as -1,294,967,296.
            this.OnReceivedRemoteViewBufferPtr(aUserClientId, aStreamId, new IntPtr(aData), (int)aDataSize);
        }

        internal void callonVCStatusChange(uint aUserClientId, uint Status)
        {
            // A pass-through that lets code elsewhere in this assembly raise the protected
            // onVCStatusChange.
            this.onVCStatusChange(aUserClientId, Status);
        }

        /// <summary>
        /// Disposing goes through m_CleanUp and the false path calls m_Finalize directly, so both
        /// routes end in the same release step.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                this.m_CleanUp();
            else
            {
                this.m_Finalize();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Tells the runtime not to finalize this object after explicit disposal.
            GC.SuppressFinalize(this);
        }
    }

}

namespace std
{
    /// <summary>
    /// Only the first 8 of the 16 bytes are declared; the rest is reserved by Size.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct exception_ptr
    {
        private long _data;

        [SpecialName]
        public static unsafe void CopyException(exception_ptr* target, exception_ptr* source)
        {
            // Both helpers pass raw pointers straight to NativeModule functions, so the caller
            // must supply valid storage for target and, when copying, for source.
            NativeModule.__ExceptionPtrCopy(target, source);
        }

        [SpecialName]
        public static unsafe void DestroyException(exception_ptr* target)
        {
            NativeModule.__ExceptionPtrDestroy(target);
        }
    }

}

namespace msclr.interop
{
    internal class context_node_base
    {
        /// <summary>
        /// A static flag initialized to true and shared through inheritance by both string handles
        /// below.
        /// </summary>
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Holds the objects this context must release; it is filled elsewhere in the assembly.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();
        
        private void m_CleanUp()
        {
            // Entries are disposed from first to last, and entries that are not IDisposable are
            // skipped. An exception from one entry's Dispose ends the loop, so later entries are
            // left undisposed.
            foreach (object obj in this._clean_up_list)
            {
                if (obj is IDisposable)
                    (obj as IDisposable).Dispose();
            }
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // A call with false does nothing, leaving the listed objects to their own
            // finalization.
            if (disposing)
                this.m_CleanUp();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class AnsiStringHandle : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;
       
        private unsafe void m_CleanUp()
        {
            // The disposing and finalizing paths both free the same buffer through
            // NativeModule.DeleteArray.
            NativeModule.DeleteArray(this._ptr);
        }

        private unsafe void m_Finalize()
        {
            NativeModule.DeleteArray(this._ptr);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                this.m_CleanUp();
            else
            {
                this.m_Finalize();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringHandle : context_node_base, IDisposable
    {
        private IntPtr _ip;

        public unsafe UnicodeStringHandle(char** _to_object, string _from_object)
        {
            // Marshal.StringToHGlobalUni makes a null-terminated UTF-16 copy, and its address is
            // handed back through _to_object. That pointer is valid only until this handle frees
            // the copy. A null string gives IntPtr.Zero, and so a null char pointer.
            this._ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)this._ip.ToPointer();
        }

        private void m_CleanUp()
        {
            this.free_resources();
        }

        private void free_resources()
        {
            // A zero handle, as from a null source string, means there is nothing to free.
            if (!(this._ip != IntPtr.Zero))
                return;
            Marshal.FreeHGlobal(this._ip);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The disposing and finalizing paths both end in free_resources, so the HGlobal block
            // is released either way.
            if (disposing)
                this.m_CleanUp();
            else
            {
                this.free_resources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}

namespace CrtImplementationDetails
{
    /// <summary>
    /// Handlers are kept on a Stack, so they run in reverse order of registration.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// One lock guards both registration and the shutdown run, so a handler cannot be added
        /// while the handlers are being invoked.
        /// </summary>
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // lockTaken lets the finally block release the monitor only if Enter actually acquired
            // it. PrepareDelegate prepares the handler in advance so it can run inside the
            // constrained region at shutdown.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(ModuleUninitializer.@lock);
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the singleton so AddHandler always finds it set once the
            // instance is reachable.
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // The same handler is attached to both DomainUnload and ProcessExit.
            EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // The Stack enumerator yields the most recently pushed item first: handlers added
                // as A, B, C run as C, B, A. A handler that throws stops the remaining ones, and
                // the outer finally still releases the lock.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                        ((EventHandler)enumerator.Current)(source, arguments);
                }
                finally
                {
                    // The enumerator is disposed only when its type implements IDisposable.
                    if (enumerator is IDisposable)
                        (enumerator as IDisposable)?.Dispose();
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(ModuleUninitializer.@lock);
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// The serialization constructor lets a [Serializable] exception be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}

/// <summary>
/// These opaque blocks fix a byte count through Size alone. Each has one private field covering
/// only its first bytes, so managed code can hold values of native size without seeing their
/// contents.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 35)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block35
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block36
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 37)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block37
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 38)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block38
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 39)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block39
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block40
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 41)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block41
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 42)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block42
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 43)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block43
{
    private long _data;
}

/// <summary>
/// Block44A, Block44B and Block44C are all 44 bytes but remain distinct types, differing in their
/// first field's type and in the UnsafeValueType marker.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 44)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block44A
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 47)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block47
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 49)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block49
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 50)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block50
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 51)]
[NativeCppClass]
[UnsafeValueType]
internal struct Block51
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 52)]
[UnsafeValueType]
[NativeCppClass]
internal struct Block52A
{
    private long _data;
}

/// <summary>
/// This int-backed group is declared without UnsafeValueType, unlike the long-backed blocks above.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct Block20A
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 44)]
[NativeCppClass]
internal struct Block44B
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct Block20B
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
internal struct Block28
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct Block36B
{
    private int _data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct Block44C
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 52)]
[NativeCppClass]
internal struct Block52B
{
    private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
internal struct Block12
{
    private int _data;
}

/// <summary>
/// A 64-byte opaque record; its nested EHParameters is a separate 32-byte opaque type, public and
/// marked not CLS-compliant.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct EHExceptionRecord
{
    private long _data;

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    [CLSCompliant(false)]
    public struct EHParameters
    {
        private long _data;
    }
}

/// <summary>
/// HDC__, HINSTANCE__ and HWND__ are each 4 bytes, holding a single private int named unused.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HDC__
{
    private int unused;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HINSTANCE__
{
    private int unused;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
    private int unused;
}

/// <summary>
/// ICLRRuntimeHost, ICorRuntimeHost and IUnknown are each 8 bytes, holding one private long named
/// gap.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICLRRuntimeHost
{
    private long gap;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct ICorRuntimeHost
{
    private long gap;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
    private long gap;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _CUSTOM_SYSTEM_EVENT_TRIGGER_CONFIG
{
    private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal struct _Collvec
{
    private long _data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct _Ctypevec
{
    private long _data;
}

/// <summary>
/// 44 bytes in all, though only a leading int is declared.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 44)]
[UnsafeValueType]
internal struct _Cvtvec
{
    private int codecvt;
}

/// <summary>
/// The three device data-set structs that follow are likewise fixed by Size, with only a leading
/// field declared.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
[UnsafeValueType]
internal struct _DEVICE_DATA_SET_RANGE
{
    private long startingOffset;
}

[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct _DEVICE_DSM_DEFINITION
{
    private int size;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 28)]
[UnsafeValueType]
internal struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES
{
    private int size;
}

[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES_OUTPUT
{
    private int size;
}

/// <summary>
/// A 16-byte opaque outer struct. Each nested union uses explicit layout, with one int at offset 0
/// filling all 4 bytes.
/// </summary>
[UnsafeValueType]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _EVENT_DATA_DESCRIPTOR
{
    private long _data;

    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass]
    internal struct PrimaryUnion
    {
        [FieldOffset(0)]
        private int _data;

        /// <summary>
        /// The pad struct declares a 2-byte short, but Size makes it occupy 4 bytes.
        /// </summary>
        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        internal struct PrimaryShortPad
        {
            private short gap;
        }
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    internal struct SecondaryUnion
    {
        [FieldOffset(0)]
        private int _data;

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass]
        internal struct SecondaryShortPad
        {
            private short gap;
        }
    }

    [NativeCppClass]
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    internal struct TertiaryUnion
    {
        [FieldOffset(0)]
        private int _data;

        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass]
        internal struct TertiaryShortPad
        {
            private short gap;
        }
    }

    /// <summary>
    /// The fourth union repeats the pattern: 4 bytes, an int at offset 0, and a 4-byte pad struct
    /// holding a short.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass]
    internal struct QuaternaryUnion
    {
        [FieldOffset(0)]
        private int _data;

        [NativeCppClass]
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        internal struct QuaternaryShortPad
        {
            private short gap;
        }
    }
}
