// Replacement for the SharedMemory library, with only the members VDashboard calls. Mono's named
// memory maps are not shared between processes, so a buffer maps a file named after it in the
// temp folder, where the overlay reads it.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace SharedMemory
{
    public static class FastStructure<T> where T : struct
    {
        public static readonly int Size = Marshal.SizeOf(typeof(T));
    }

    public class BufferReadWrite : IDisposable
    {
        readonly MemoryMappedFile file;
        readonly MemoryMappedViewAccessor view;
        readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        public BufferReadWrite(string name, int bufferSize)
        {
            file = MemoryMappedFile.CreateFromFile(Path.Combine(Path.GetTempPath(), name), FileMode.OpenOrCreate, null, bufferSize);
            view = file.CreateViewAccessor();
        }

        public bool AcquireWriteLock(int timeout)
        {
            return writeLock.Wait(timeout);
        }

        public void ReleaseWriteLock()
        {
            writeLock.Release();
        }

        public void Write<T>(ref T data, long bufferPosition = 0) where T : struct
        {
            view.Write(bufferPosition, ref data);
        }

        public void Write(IntPtr ptr, int length, long bufferPosition = 0)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            view.WriteArray(bufferPosition, bytes, 0, length);
        }

        public void Close()
        {
            view.Dispose();
            file.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
