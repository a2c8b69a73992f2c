// Stand-in for the add-on host's internals (namespace RE4Company): the network session, its packets
// and the bridge that maps add-on items to case cards. Replies and sent packets are recorded for the example and tests.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ResidentEvil.API;

namespace RE4Company
{
    public class Packet
    {
        public string Op;
        public string Text;
    }

    public class Session
    {
        public static Session Instance;
        public Dictionary<ulong, Loadout> Players = new Dictionary<ulong, Loadout>();
        public readonly List<Packet> Sent = new List<Packet>();
        public readonly List<(ulong ClientId, string Text, int Code, float Value)> Replies = new List<(ulong, string, int, float)>();

        // The controlled (or dead) player with this client id; unused lobby slots also carry id 0.
        public static PlayerControllerB FindPlayer(ulong clientId)
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all != null)
                foreach (var p in all)
                    if (p != null && p.actualClientId == clientId && (p.isPlayerControlled || p.isPlayerDead)) return p;
            return null;
        }

        public void Reply(ulong clientId, string text, int code, float value)
        {
            Replies.Add((clientId, text, code, value));
        }

        // Sends a packet; the stand-in loops it back to the receiving side at once: a hello reaches the
        // bridge, and every packet reaches the second add-on when it is present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Request(string op, string text)
        {
            var packet = new Packet { Op = op, Text = text };
            Sent.Add(packet);
            if (op == "hello") AddonBridge.Hello(text);
            RE5Arsenal.Plugin.Instance?.Heard(packet);
        }
    }

    public static class AddonBridge
    {
        private const string Prefix = "addon:";
        public static string LastManifest;

        // A built-in (re4:) item's card kind is its name; an add-on item's is "addon:" + its id; unknown items have none.
        public static string Kind(string itemId)
        {
            var item = string.IsNullOrEmpty(itemId) ? null : GameApi.FindItem(itemId);
            if (item == null) return null;
            return itemId.StartsWith("re4:") ? item.Name : Prefix + itemId;
        }

        // The way back: the item id of a card kind, or null.
        public static string ItemOf(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return null;
            if (kind.StartsWith(Prefix)) return kind.Substring(Prefix.Length);
            foreach (var item in GameApi.Items)
                if (item.Id.StartsWith("re4:") && item.Name == kind) return item.Id;
            return null;
        }

        // A peer's manifest arriving with its hello.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hello(string manifest)
        {
            LastManifest = manifest;
        }
    }
}
