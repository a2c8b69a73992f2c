// Stand-in for a second add-on (namespace RE5Arsenal) that listens to the session's packets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RE4Company;

namespace RE5Arsenal
{
    public class Plugin
    {
        // The add-on is installed, so its instance exists; the session delivers to it.
        public static Plugin Instance = new Plugin();
        // Each packet's text as it was during the call.
        public readonly List<string> HeardTexts = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Heard(Packet request)
        {
            HeardTexts.Add(request?.Text);
        }
    }
}
