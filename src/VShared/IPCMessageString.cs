/*
 * A message whose data is text: one constructor builds it for sending, and the other reads it from
 * a buffer through the base class.
 */
using System;

namespace VShared
{
    public class IPCMessageString : IPCMessage<string>
    {
        public override Type type => Type.String;

        public IPCMessageString(string message)
        {
            data = message;
        }

        public IPCMessageString(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes)
        {

        }
    }
}
