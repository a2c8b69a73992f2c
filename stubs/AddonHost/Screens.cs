// Stand-in for the add-on host's internals (namespace RE4Company): the case screen, the 3D case model,
// the first-person arms, the host plug-in's asset folder and the aim laser's muzzle lookup.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RE4Company
{
    public static class Plugin
    {
        // The host's asset folder (holds ui/shop_previews); set by the example and tests.
        public static string AssetPath;
    }

    public class OriginalUi
    {
        public RectTransform Root;
    }

    public class CaseModel
    {
        public int Drawn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Draw()
        {
            Drawn++;
        }
    }

    public class FirstPersonArms : MonoBehaviour
    {
        public GameObject Arms;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (Arms != null) Arms.SetActive(true);
        }
    }

    public static class AimLaser
    {
        // The muzzle's position in the gun's space, or zero when the gun has no muzzle.
        public static Vector3 MuzzleLocal(GameObject gun)
        {
            if (gun == null) return Vector3.zero;
            foreach (var t in gun.GetComponentsInChildren<Transform>(true))
                if (t != gun.transform && (t.name == "muzzle" || t.name == "Muzzle"))
                    return gun.transform.InverseTransformPoint(t.position);
            return Vector3.zero;
        }
    }

    // The case screen: the first open on a panel builds the background, heading and grid lines; every open
    // syncs one piece per card of the local player's case (kept across opens, removed with its card).
    public class NativeMenus
    {
        public List<(RectTransform, Image)> grid = new List<(RectTransform, Image)>();
        public List<(RectTransform, Image)> pieces = new List<(RectTransform, Image)>();
        public OriginalUi background, heading;
        private readonly List<CaseItem> cards = new List<CaseItem>();
        private Transform builtOn;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Case(Transform panel)
        {
            if (panel == null) return;
            if (builtOn != panel)
            {
                builtOn = panel;
                grid.Clear();
                pieces.Clear();
                cards.Clear();
                background = new OriginalUi { Root = Ui("case background", panel, Vector2.zero, Vector2.one, new Color(0.3f, 0.22f, 0.14f, 1f)).Item1 };
                background.Root.offsetMin = new Vector2(-20f, -20f);
                background.Root.offsetMax = new Vector2(20f, 60f);
                heading = new OriginalUi { Root = Ui("case heading", panel, new Vector2(0f, 1f), Vector2.one, new Color(0.9f, 0.8f, 0.5f, 1f)).Item1 };
                heading.Root.offsetMin = new Vector2(0f, 8f);
                heading.Root.offsetMax = new Vector2(0f, 48f);
                var lineColor = new Color(0f, 0f, 0f, 0.6f);
                for (int x = 0; x <= Loadout.Columns; x++)
                    grid.Add(Line(panel, new Vector2((float)x / Loadout.Columns, 0f), new Vector2((float)x / Loadout.Columns, 1f), lineColor));
                for (int y = 0; y <= Loadout.Rows; y++)
                    grid.Add(Line(panel, new Vector2(0f, (float)y / Loadout.Rows), new Vector2(1f, (float)y / Loadout.Rows), lineColor));
            }

            Loadout loadout = null;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && Session.Instance != null) Session.Instance.Players.TryGetValue(local.actualClientId, out loadout);
            for (int i = cards.Count - 1; i >= 0; i--)
                if (loadout == null || !loadout.Items.Contains(cards[i]))
                {
                    Object.Destroy(pieces[i].Item1.gameObject);
                    pieces.RemoveAt(i);
                    cards.RemoveAt(i);
                }
            if (loadout == null) return;
            foreach (var card in loadout.Items)
                if (card != null && !cards.Contains(card))
                {
                    cards.Add(card);
                    pieces.Add(Ui("piece " + card.Kind, panel, Vector2.zero, Vector2.zero, new Color(0.5f, 0.5f, 0.5f, 1f)));
                }
            for (int i = 0; i < cards.Count; i++)
            {
                var (w, h) = cards[i].Footprint(cards[i].Rotated);
                pieces[i].Item1.anchorMin = new Vector2((float)cards[i].X / Loadout.Columns, 1f - (float)(cards[i].Y + h) / Loadout.Rows);
                pieces[i].Item1.anchorMax = new Vector2((float)(cards[i].X + w) / Loadout.Columns, 1f - (float)cards[i].Y / Loadout.Rows);
            }
        }

        private static (RectTransform, Image) Line(Transform panel, Vector2 from, Vector2 to, Color color)
        {
            var line = Ui("grid line", panel, from, to, color);
            line.Item1.offsetMin = new Vector2(-1f, -1f);
            line.Item1.offsetMax = new Vector2(1f, 1f);
            return line;
        }

        // A UI element stretched between two anchors of the panel.
        private static (RectTransform, Image) Ui(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var image = go.GetComponent<Image>();
            image.color = color;
            return (rt, image);
        }
    }
}
