/*
 * Frames typed messages for the pipe between the dashboard and the overlays and reads them back.
 * Writing asks the subclass for its data bytes and puts an 8-byte header of type and data length
 * in front of them. Reading from a stream fills the header, grows the buffer to the stated length
 * and pins it. It then picks a subclass constructor by the type, and that constructor reads the
 * data from the pinned memory. The generic base holds the data: a string travels as UTF-8, any
 * other type as its marshalled struct layout.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VShared
{
    // On the wire a message is its type, the size of its data, then the data.
    public abstract class IPCMessage
    {
        /// <summary>
        /// These values are the type numbers on the wire, so reordering them changes what each side
        /// reads.
        /// </summary>
        public enum Type
        {
            String,
            KeyEvent,
            MouseEvent,
            BrowserEvent
        }

        // The named pipe over which the dashboard and the overlays send messages.
        public const string PipeName = "VDashboard";

        /// <summary>
        /// Two ints: the type at offset 0 and the data length at offset 4.
        /// </summary>
        protected const int HeaderSize = 8;

        public abstract Type type { get; }

        protected abstract byte[] DataToBytes();

        public byte[] ToBytes()
        {
            byte[] data = DataToBytes();
            byte[] bytes = new byte[HeaderSize + data.Length];
            // BitConverter and, on the reading side, Marshal.ReadInt32 both use the machine's byte
            // order. On a little-endian machine the string "hi" becomes 0,0,0,0, 2,0,0,0, then its
            // two bytes: 10 bytes in all.
            BitConverter.GetBytes((int)type).CopyTo(bytes, 0);
            BitConverter.GetBytes(data.Length).CopyTo(bytes, 4);
            data.CopyTo(bytes, HeaderSize);
            return bytes;
        }

        public void WriteTo(Stream stream)
        {
            byte[] bytes = ToBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        // Reads the message that starts totalBytes past intPtr, and advances totalBytes past it.
        public static IPCMessage Read(IntPtr intPtr, ref int totalBytes)
        {
            // The type is read at the current offset. The constructor reads the size and the data
            // from that same offset and moves totalBytes past them, so messages packed one after
            // another in a buffer can be read in turn.
            switch ((Type)Marshal.ReadInt32(intPtr, totalBytes))
            {
                case Type.String:
                    return new IPCMessageString(intPtr, ref totalBytes);
                case Type.KeyEvent:
                    return new IPCMessageKeyEvent(intPtr, ref totalBytes);
                case Type.MouseEvent:
                    return new IPCMessageMouseEvent(intPtr, ref totalBytes);
                case Type.BrowserEvent:
                    return new IPCMessageBrowserEvent(intPtr, ref totalBytes);
                default:
                    // A number outside the four types throws rather than skipping the message.
                    throw new InvalidOperationException("Unknown message type");
            }
        }

        // Reads the next message from a stream, or null at its end.
        public static IPCMessage Read(Stream stream)
        {
            byte[] bytes = new byte[HeaderSize];
            if (!ReadFully(stream, bytes, 0))
            {
                return null;
            }

            // E.g. a data length of 24 makes the buffer 32 bytes, and the data is then read after
            // the header. A length of 0 leaves 8 bytes, so the read below has nothing to fill and
            // succeeds.
            Array.Resize(ref bytes, HeaderSize + BitConverter.ToInt32(bytes, 4));
            if (!ReadFully(stream, bytes, HeaderSize))
            {
                // A stream that ends partway through the data gives null, as one that ends between
                // messages does.
                return null;
            }

            // Pinned so that the address stays valid while the constructor reads through it; Free
            // runs even if the read throws.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                int totalBytes = 0;
                return Read(handle.AddrOfPinnedObject(), ref totalBytes);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Loops because a pipe read can return fewer bytes than asked for. A read of 0 means the
        /// other end closed and gives false, even when part of the buffer was already filled.
        /// </summary>
        static bool ReadFully(Stream stream, byte[] bytes, int offset)
        {
            while (offset < bytes.Length)
            {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0)
                {
                    return false;
                }

                offset += read;
            }

            return true;
        }
    }

    public abstract class IPCMessage<T> : IPCMessage
    {
        public T data;

        protected IPCMessage()
        {
        }

        protected IPCMessage(IntPtr intPtr, ref int totalBytes)
        {
            // The size is the second int of this message's header, and the data starts right after
            // the header.
            int size = Marshal.ReadInt32(intPtr, totalBytes + 4);
            IntPtr dataPtr = IntPtr.Add(intPtr, totalBytes + HeaderSize);
            if (typeof(T) == typeof(string))
            {
                byte[] bytes = new byte[size];
                Marshal.Copy(dataPtr, bytes, 0, size);
                data = (T)(object)Encoding.UTF8.GetString(bytes);
            }
            else
            {
                // T's marshalled layout must match what the writer sent; totalBytes still advances
                // by the header's size, whatever the size of T.
                data = (T)Marshal.PtrToStructure(dataPtr, typeof(T));
            }

            totalBytes += HeaderSize + size;
        }

        protected override byte[] DataToBytes()
        {
            // Sent as UTF-8 with no terminator; the header holds the byte count, not the character
            // count.
            if (data is string text)
            {
                return Encoding.UTF8.GetBytes(text);
            }

            // Marshal.SizeOf gives the unmanaged size, which is the layout PtrToStructure reads on
            // the other side.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // false because the buffer is new, so there is no old structure in it to free.
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }

            return bytes;
        }
    }
}
