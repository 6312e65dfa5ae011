/*
 * Accepts overlay connections on a named pipe and gives each one of eight slots. It passes what
 * each overlay sends on to the browser and sends back what is queued for it. A background listener
 * thread blocks for each connection, stores a new Injectee in the shared injectees array, makes it
 * currentInjectee and starts a serving thread for it. That thread reads messages until the pipe
 * ends or breaks and passes each to Handle, while a pool task drains the injectee's queue onto the
 * same pipe. When the overlay leaves, its slot is cleared and currentInjectee moves to the first
 * injectee still in the array, or to null.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CefSharp;
using VShared;

namespace VDashboard
{
    // The dashboard's side of the link with the overlays injected into games.
    static class Injection
    {
        /// <summary>
        /// Per-connection state: messages queued here are written to this injectee's pipe by
        /// WriteMessages.
        /// </summary>
        public class Injectee
        {
            /// <summary>
            /// Only WriteMessages dequeues; a concurrent queue lets enqueues come from any thread
            /// meanwhile.
            /// </summary>
            public readonly ConcurrentQueue<IPCMessage> messages = new ConcurrentQueue<IPCMessage>();
        }

        /// <summary>
        /// A null entry is a free slot. The listener fills slots and Serve empties them, and a
        /// writer task runs only while its slot holds its own injectee.
        /// </summary>
        public static readonly Injectee[] injectees = new Injectee[8];
        /// <summary>
        /// Set to each newly connected injectee; when that one leaves, it passes to the
        /// lowest-numbered injectee left, or to null when none is left.
        /// </summary>
        public static Injectee currentInjectee;

        public static void Start()
        {
            // A background thread, so the endless listen loop does not keep the process alive.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        static void Listen()
        {
            while (true)
            {
                // Each server instance serves one client, so a new one is made per connection;
                // MaxAllowedServerInstances lets many stay open at once.
                var pipe = new NamedPipeServerStream(IPCMessage.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                // IndexOf with null finds the first free slot, or gives -1 when all eight are
                // taken.
                int slot = Array.IndexOf(injectees, null);
                if (slot < 0)
                {
                    VConsole.WriteLine("No free slot for an overlay");
                    pipe.Dispose();
                    continue;
                }

                var injectee = new Injectee();
                injectees[slot] = injectee;
                currentInjectee = injectee;
                VConsole.WriteLine("Overlay connected in slot " + slot);
                // The pipe, slot and injectee are declared inside the loop, so each serving thread
                // captures its own connection.
                new Thread(() => Serve(pipe, slot, injectee)) { IsBackground = true }.Start();
            }
        }

        static void Serve(PipeStream pipe, int slot, Injectee injectee)
        {
            // Writing runs on a separate task so that outgoing messages are not held up by the
            // blocking reads; both use the one InOut pipe.
            Task.Run(() => WriteMessages(pipe, slot, injectee));
            try
            {
                IPCMessage message;
                // A pipe closed by the overlay makes Read return null and a broken one throws
                // IOException; either ends the loop.
                while ((message = IPCMessage.Read(pipe)) != null)
                {
                    Handle(message);
                }
            }
            catch (IOException)
            {
            }

            // Clearing the slot frees it for the listener and ends the writer task, which checks
            // the slot on each pass.
            injectees[slot] = null;
            if (currentInjectee == injectee)
            {
                // E.g. with slots 0 and 2 filled and slot 2's overlay current, its leaving makes
                // slot 0's current.
                currentInjectee = Array.Find(injectees, other => other != null);
            }

            // Once the pipe is disposed, a write still running in the writer task throws, and its
            // catch ends it.
            pipe.Dispose();
            VConsole.WriteLine("Overlay left slot " + slot);
        }

        static void WriteMessages(PipeStream pipe, int slot, Injectee injectee)
        {
            try
            {
                // Ends once Serve clears the slot, or as soon as a newer injectee holds it.
                while (injectees[slot] == injectee)
                {
                    while (injectee.messages.TryDequeue(out IPCMessage message))
                    {
                        message.WriteTo(pipe);
                    }

                    // The queue has no blocking wait, so it is polled every 10 ms.
                    Thread.Sleep(10);
                }
            }
            catch (Exception)
            {
                // the overlay left
            }
        }

        /// <summary>
        /// Runs on each overlay's serving thread. Back and forward events are handled even when the
        /// host is null, but mouse and key events are dropped then.
        /// </summary>
        static void Handle(IPCMessage message)
        {
            // Read once, so the null checks and the calls below all use the same host.
            IBrowserHost host = Browser.browserHost;
            if (message is IPCMessageBrowserEvent browserEvent)
            {
                if (browserEvent.data.type == BrowserEvent.Type.BACK)
                {
                    Browser.Back();
                }
                else if (browserEvent.data.type == BrowserEvent.Type.FORWARD)
                {
                    Browser.Forward();
                }
            }
            else if (host != null && message is IPCMessageMouseEvent mouseEvent)
            {
                MouseEvent e = mouseEvent.data;
                if (e.type == MouseEvent.Type.Move)
                {
                    host.SendMouseMoveEvent(e.x, e.y, false, CefEventFlags.None);
                }
                else if (e.type == MouseEvent.Type.Wheel)
                {
                    host.SendMouseWheelEvent(e.x, e.y, e.wheelDeltaX, e.wheelDeltaY, CefEventFlags.None);
                }
                else
                {
                    // The offset from MouseEvent.Type.Left is cast to MouseButtonType, whose Left,
                    // Middle and Right are 0, 1 and 2, so Left itself gives MouseButtonType.Left.
                    // Each event is sent as a single click with no modifiers.
                    host.SendMouseClickEvent(e.x, e.y, (MouseButtonType)(e.type - MouseEvent.Type.Left), e.mouseUp, 1, CefEventFlags.None);
                }
            }
            else if (host != null && message is IPCMessageKeyEvent keyEvent)
            {
                IPCKeyEvent e = keyEvent.data;
                // Type and Modifiers arrive as numbers and are cast to CefSharp's enums; the other
                // fields are copied as they are.
                host.SendKeyEvent(new KeyEvent
                {
                    Type = (KeyEventType)e.Type,
                    Modifiers = (CefEventFlags)e.Modifiers,
                    WindowsKeyCode = e.WindowsKeyCode,
                    NativeKeyCode = e.NativeKeyCode,
                    IsSystemKey = e.IsSystemKey,
                    FocusOnEditableField = e.FocusOnEditableField
                });
            }
        }
    }
}
