using System;
using System.Reflection;
using HarmonyLib;
using ResidentEvil.API;

namespace RE9Gameplay.Gameplay
{
    // RE5Gameplay sends its own hello through the same session. When it is installed, our
    // manifest rides behind RE5Gameplay's hello text, separated by Sep, so one hello carries
    // both. The bridge's Hello sees only our part, and RE5Gameplay's Heard sees only its own.
    internal static class Re5Compat
    {
        const char Sep = '\u001F';   // separates RE5Gameplay's hello text from our manifest
        const string Re5Prefix = "re5gameplay ";

        private static MethodInfo manifestGetter;
        private static FieldInfo packetText, packetOp;

        public static void Install(Harmony harmony)
        {
            var session = AccessTools.TypeByName("RE4Company.Session");
            var bridge = AccessTools.TypeByName("RE4Company.AddonBridge");
            var re5 = AccessTools.TypeByName("RE5Arsenal.Plugin");
            if (re5 is null) return;   // not installed - nothing to share

            var request = session is null ? null : AccessTools.Method(session, "Request");
            var hello = bridge is null ? null : AccessTools.Method(bridge, "Hello");
            var heard = AccessTools.Method(re5, "Heard");
            packetText = AccessTools.Field(AccessTools.TypeByName("RE4Company.Packet"), "Text");
            packetOp = AccessTools.Field(AccessTools.TypeByName("RE4Company.Packet"), "Op");
            manifestGetter = AccessTools.PropertyGetter(typeof(GameApi), nameof(GameApi.Manifest));

            if (request is null || hello is null || heard is null || packetText is null || packetOp is null || manifestGetter is null)
            {
                Plugin.Log.LogWarning("RE5Gameplay is installed but its hello hook could not be matched; if RE9 guns and RE5 guns stop working together, report this log.");
                return;
            }

            // Priority.Last runs this prefix after any other prefix on Request, so it sees the
            // text as those left it.
            var lastPrefix = new HarmonyMethod(typeof(Re5Compat), nameof(RequestPrefix)) { priority = Priority.Last };
            harmony.Patch(request, prefix: lastPrefix);
            harmony.Patch(hello, prefix: new HarmonyMethod(typeof(Re5Compat), nameof(HelloPrefix)));
            harmony.Patch(heard, prefix: new HarmonyMethod(typeof(Re5Compat), nameof(HeardPrefix)),
                                 postfix: new HarmonyMethod(typeof(Re5Compat), nameof(HeardPostfix)));
            Plugin.Log.LogInfo("RE5Gameplay found: sharing RE4Gameplay's hello so RE5 guns and add-on guns both work.");
        }

        // RE5Gameplay's hello gets our manifest appended after Sep, unless it already has one.
        private static void RequestPrefix(string op, ref string text)
        {
            if (op != "hello" || text is null) return;
            // Only RE5Gameplay's hello is touched, and one that already holds Sep is left alone,
            // so the manifest is never appended twice.
            if (!text.StartsWith(Re5Prefix, StringComparison.Ordinal) || text.IndexOf(Sep) >= 0) return;
            string manifest;
            // A throwing getter leaves the hello unchanged.
            try { manifest = manifestGetter.Invoke(null, null) as string; }
            catch (Exception) { return; }
            // An empty manifest adds nothing, so no lone Sep is sent.
            if (string.IsNullOrEmpty(manifest)) return;
            text = text + Sep + manifest;
        }

        // The bridge gets only what follows Sep.
        private static void HelloPrefix(ref string manifest)
        {
            if (manifest is null) return;
            int split = manifest.IndexOf(Sep);
            // For "re5gameplay a" + Sep + "m" the bridge gets "m"; text without Sep passes
            // unchanged.
            if (split >= 0) manifest = manifest.Substring(split + 1);
        }

        // RE5Gameplay's Heard gets only what precedes Sep; the full text is put back afterwards.
        private static void HeardPrefix(object request, out string __state)
        {
            // A null state tells the postfix there is nothing to put back.
            __state = null;
            if (request is null || packetOp.GetValue(request) as string != "hello") return;
            string text = packetText.GetValue(request) as string;
            int split = text is null ? -1 : text.IndexOf(Sep);
            if (split < 0) return;
            // The full text is kept here so the postfix can restore it after Heard, for later
            // readers of the packet.
            __state = text;
            packetText.SetValue(request, text.Substring(0, split));
        }

        private static void HeardPostfix(object request, string __state)
        {
            if (__state is not null && request is not null)
                packetText.SetValue(request, __state);
        }
    }
}
