/*
 * Carries one keyboard event's fields as a plain struct inside an IPC message tagged KeyEvent. The
 * message is built either from a value or from a pointer and a running byte count passed to the
 * base class.
 */
using System;

namespace VShared
{
    public struct IPCKeyEvent
    {
        public bool FocusOnEditableField;
        public bool IsSystemKey;
        public int Modifiers;
        public int NativeKeyCode;
        public int Type;
        public int WindowsKeyCode;

        /// <summary>
        /// Returns an empty string rather than describing the fields.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
    }

    public class IPCMessageKeyEvent : IPCMessage<IPCKeyEvent>
    {
        public override Type type => Type.KeyEvent;

        public IPCMessageKeyEvent(IPCKeyEvent e)
        {
            data = e;
        }

        public IPCMessageKeyEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes)
        {

        }
    }
}
