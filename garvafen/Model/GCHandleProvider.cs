/*
 * Pins an object behind a GCHandle for as long as the provider lives, so a message can carry it as
 * an IntPtr; Dispose frees the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace garvafen.Model
{
    public class GCHandleProvider : IDisposable
    {
        private GCHandle _handle;

        public GCHandleProvider(object target)
        {
            _handle = GCHandle.Alloc(target);
        }

        public IntPtr Pointer => GCHandle.ToIntPtr(_handle);

        public void Dispose()
        {
            if (_handle.IsAllocated)
                _handle.Free();
        }
    }
}
