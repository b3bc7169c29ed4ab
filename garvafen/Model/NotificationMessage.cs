/*
 * A named message for the messenger. MsgContent is a GCHandle, turned into an IntPtr, of the
 * object that the message carries; MsgType says what kind of object that is.
 */
using System;

namespace garvafen.Model
{
    public class NotificationMessage
    {
        public enum eMsgType
        {
            eObject,
            eString,
            eBoolean,
            eInt,
            eInt64,
            eTuple
        }

        public string MsgName { get; set; }

        public eMsgType MsgType { get; set; }

        public IntPtr MsgContent { get; set; }
    }
}
