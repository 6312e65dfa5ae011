// Stand-in for the overlay injected into a game: connects to the dashboard's pipe, prints the
// messages it gets and each new frame's header from VImage-0, saves the latest frame as PNG, and
// sends the mouse, key and browser events typed on its input.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using VShared;

namespace Overlay
{
    static class Program
    {
        static readonly string imagePath = Path.Combine(Path.GetTempPath(), "VImage-0");

        static void Main()
        {
            var pipe = new NamedPipeClientStream(".", IPCMessage.PipeName, PipeDirection.InOut);
            pipe.Connect(10000);
            Console.WriteLine("Connected; commands: move X Y, click X Y, wheel DX DY, key CODE, back, forward, save FILE");
            new Thread(() =>
            {
                IPCMessage message;
                while ((message = IPCMessage.Read(pipe)) != null)
                {
                    Console.WriteLine("message: " + ((message as IPCMessageString)?.data ?? message.type.ToString()));
                }

                Console.WriteLine("Dashboard closed the link");
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            new Thread(WatchFrames) { IsBackground = true }.Start();

            int x = 0, y = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int[] numbers = Array.ConvertAll(words, word => int.TryParse(word, out int number) ? number : 0);
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "move":
                        (x, y) = (numbers[1], numbers[2]);
                        new IPCMessageMouseEvent(x, y).WriteTo(pipe);
                        break;
                    case "click":
                        (x, y) = (numbers[1], numbers[2]);
                        new IPCMessageMouseEvent(x, y, MouseEvent.Type.Left).WriteTo(pipe);
                        new IPCMessageMouseEvent(x, y, MouseEvent.Type.Left, mouseUp: true).WriteTo(pipe);
                        break;
                    case "wheel":
                        new IPCMessageMouseEvent(x, y, MouseEvent.Type.Wheel, numbers[1], numbers[2]).WriteTo(pipe);
                        break;
                    case "key":
                        new IPCMessageKeyEvent(new IPCKeyEvent { Type = 1, WindowsKeyCode = numbers[1] }).WriteTo(pipe);
                        break;
                    case "back":
                        new IPCMessageBrowserEvent(new BrowserEvent { type = BrowserEvent.Type.BACK }).WriteTo(pipe);
                        break;
                    case "forward":
                        new IPCMessageBrowserEvent(new BrowserEvent { type = BrowserEvent.Type.FORWARD }).WriteTo(pipe);
                        break;
                    case "save":
                        Save(words[1]);
                        break;
                    default:
                        Console.WriteLine("Unknown command");
                        break;
                }
            }
        }

        // The frame's header: Id, Height, Stride, Width.
        static int[] ReadHeader(BinaryReader reader)
        {
            return new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() };
        }

        static FileStream OpenImage()
        {
            return new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        static void WatchFrames()
        {
            int lastId = 0;
            while (true)
            {
                if (File.Exists(imagePath))
                {
                    using (var reader = new BinaryReader(OpenImage()))
                    {
                        int[] header = ReadHeader(reader);
                        if (header[0] != lastId)
                        {
                            lastId = header[0];
                            Console.WriteLine($"frame {header[0]}: {header[3]}x{header[1]}, stride {header[2]}");
                        }
                    }
                }

                Thread.Sleep(100);
            }
        }

        static void Save(string file)
        {
            if (!File.Exists(imagePath))
            {
                Console.WriteLine("No frame yet");
                return;
            }

            using (var reader = new BinaryReader(OpenImage()))
            {
                int[] header = ReadHeader(reader);
                byte[] pixels = reader.ReadBytes(header[1] * header[2]);
                GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                using (var bitmap = new Bitmap(header[3], header[1], header[2], PixelFormat.Format32bppArgb, handle.AddrOfPinnedObject()))
                {
                    bitmap.Save(file, ImageFormat.Png);
                }

                handle.Free();
                Console.WriteLine("saved frame " + header[0] + " to " + file);
            }
        }
    }
}
