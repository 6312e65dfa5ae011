/*
 * Defines the mouse event payload, holding position, kind (move, button or wheel), wheel deltas
 * and an up flag. It also defines the IPC message tagged MouseEvent that carries it, built either
 * from values or from a pointer and a running byte count passed to the base class.
 */
using System;


namespace VShared
{
    public struct MouseEvent
    {
        public enum Type
        {
            Move,
            Left,
            Middle,
            Right,
            Wheel
        }

        public int x;
        public int y;
        public Type type;
        public int wheelDeltaX;
        public int wheelDeltaY;
        public bool mouseUp;
    }

    public class IPCMessageMouseEvent : IPCMessage<MouseEvent>
    {
        public override Type type => Type.MouseEvent;

        /// <summary>
        /// The defaults describe a plain move: type Move, zero wheel deltas and mouseUp false.
        /// </summary>
        public IPCMessageMouseEvent(int x, int y, MouseEvent.Type type = MouseEvent.Type.Move, int wheelDeltaX = 0, int wheelDeltaY = 0, bool mouseUp = false)
        {
            data.x = x;
            data.y = y;
            data.type = type;
            data.wheelDeltaX = wheelDeltaX;
            data.wheelDeltaY = wheelDeltaY;
            data.mouseUp = mouseUp;
        }

        public IPCMessageMouseEvent(IntPtr intPtr, ref int totalBytes) : base(intPtr, ref totalBytes)
        {

        }
    }
}
