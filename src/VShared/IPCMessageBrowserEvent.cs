/*
 * Carries one of five browser commands (back, stop, pause, resume, forward) inside an IPC message
 * tagged BrowserEvent. The message is built either from a value or from a pointer and a running
 * byte count passed to the base class.
 */
using System;

namespace VShared
{
    public struct BrowserEvent
    {
        public enum Type
        {
            BACK,
            STOP,
            PAUSE,
            RESUME,
            FORWARD
        }

        public Type type;

        public override string ToString()
        {
            return "";
        }
    }

    public class IPCMessageBrowserEvent : IPCMessage<BrowserEvent>
    {
        public override Type type => Type.BrowserEvent;

        public IPCMessageBrowserEvent(BrowserEvent e)
        {
            data = e;
        }

        public IPCMessageBrowserEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes)
        {

        }
    }
}
