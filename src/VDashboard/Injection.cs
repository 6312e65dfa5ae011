using System.Collections.Concurrent;
using VShared;

namespace VDashboard
{
    static class Injection
    {
        public class Injectee
        {
            public readonly ConcurrentQueue<IPCMessage> messages = new ConcurrentQueue<IPCMessage>();
        }

        public static readonly Injectee[] injectees = new Injectee[8];
        public static Injectee currentInjectee;
    }
}
