/*
 * Restyles RE4Gameplay's case screen by patching two of its methods that are looked up by name.
 * While Active holds, the case model's own Draw is skipped. After every call to the menus' Case
 * method, CasePostfix sets RE4's background and heading, a backdrop behind the panel, the grid
 * line colours and one tile under each piece to match the current Active value. Active is read
 * again on each call, so a suit or config change takes effect the next time the case is built. The
 * lineColors dictionary carries each grid line's first-seen colour between these calls so it can
 * be restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using RE9Gameplay.Character;

namespace RE9Gameplay.Gameplay
{
    // RE4Gameplay's case screen gets a dark look while one of our suits is worn: RE4's own
    // background and heading are hidden, a backdrop goes behind the panel, the grid lines are
    // recoloured and each piece gets a tile. With any other suit the RE4 case is shown again.
    internal static class Re9CaseStyle
    {
        /// <summary>
        /// Each of these can stay null when RE4Gameplay lacks that member; every use checks for
        /// null, so a missing one only skips its own part of the look.
        /// </summary>
        private static FieldInfo gridField, piecesField, backgroundField, headingField;
        private static FieldInfo uiRoot;
        /// <summary>Each recoloured grid line's own colour, put back when RE4's case is shown again.</summary>
        private static readonly Dictionary<Graphic, Color> lineColors = new Dictionary<Graphic, Color>();

        /// <summary>
        /// RGBA values from 0 to 1; an alpha below 1 lets what lies behind show through, so the
        /// backdrop at 0.78 darkens the scene without fully hiding it.
        /// </summary>
        private static readonly Color Backdrop = new Color(0.020f, 0.020f, 0.025f, 0.78f);
        private static readonly Color GridLine = new Color(0.82f, 0.83f, 0.86f, 0.30f);
        private static readonly Color Tile     = new Color(0.16f, 0.16f, 0.17f, 0.85f);       // worn surface
        private static readonly Color TileEdge = new Color(0.85f, 0.85f, 0.88f, 0.45f);

        public static void Install(Harmony harmony)
        {
            Type menusType = AccessTools.TypeByName("RE4Company.NativeMenus");
            Type caseType = AccessTools.TypeByName("RE4Company.CaseModel");
            Type ui = AccessTools.TypeByName("RE4Company.OriginalUi");

            var caseMethod = menusType is null ? null : AccessTools.Method(menusType, "Case");
            var drawMethod = caseType is null ? null : AccessTools.Method(caseType, "Draw");

            gridField = menusType is null ? null : AccessTools.Field(menusType, "grid");
            piecesField = menusType is null ? null : AccessTools.Field(menusType, "pieces");
            backgroundField = menusType is null ? null : AccessTools.Field(menusType, "background");
            headingField = menusType is null ? null : AccessTools.Field(menusType, "heading");
            uiRoot = ui is null ? null : AccessTools.Field(ui, "Root");

            // Only the two methods are required here; the field lookups above may still be null
            // and are checked where they are read.
            if (caseMethod is null || drawMethod is null)
            {
                // Not a failure: the screen then shows RE4's own case.
                Plugin.Log.LogWarning("RE4Gameplay's case screen was not found; RE9 suits use the RE4 case look.");
                return;
            }

            // Returning false from a Harmony prefix skips the original method, so Draw runs only
            // while our look is off.
            harmony.Patch(drawMethod, prefix: new HarmonyMethod(typeof(Re9CaseStyle), nameof(DrawPrefix)));
            harmony.Patch(caseMethod, postfix: new HarmonyMethod(typeof(Re9CaseStyle), nameof(CasePostfix)));
        }

        /// <summary>
        /// Not cached, so toggling the config entry or changing suit applies on the very next Draw
        /// or Case call.
        /// </summary>
        private static bool Active => Plugin.Cfg.Re9CaseLook.Value && FirstPersonBody.WearingOurs();

        private static bool DrawPrefix() => !Active;

        private static void CasePostfix(object __instance, Transform panel)
        {
            try
            {
                // backdrop and heading follow the same decision as our own look
                bool active = Active;
                ShowOriginal(__instance, backgroundField, !active);
                ShowOriginal(__instance, headingField, !active);

                // The backdrop is found by name, so repeated Case calls keep a single backdrop per
                // panel.
                var existing = panel != null ? panel.Find("RE9 case backdrop") : null;
                if (!active)
                {
                    if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                    // the grid lines get their own colours back and the tiles go
                    if (gridField?.GetValue(__instance) is IList lines)
                        foreach (object cell in lines)
                            if (Item1(cell) is RectTransform line)
                                foreach (var g in line.GetComponents<Graphic>())
                                    if (lineColors.Remove(g, out Color own)) g.color = own;
                    // Tiles are found by name under each piece and destroyed; Unity's Destroy
                    // takes effect at the end of the frame, not immediately.
                    if (piecesField?.GetValue(__instance) is IList tiled)
                        foreach (object p in tiled)
                        {
                            var tile = Item1(p) is RectTransform rt ? rt.Find("RE9 tile") : null;
                            if (tile != null) UnityEngine.Object.Destroy(tile.gameObject);
                        }
                    return;
                }
                // With no panel there is nothing to parent the backdrop to, and the grid and tiles
                // are skipped too.
                if (panel == null) return;

                if (existing == null)
                {
                    var go = new GameObject("RE9 case backdrop", typeof(RectTransform), typeof(Image));
                    var rt = (RectTransform)go.transform;
                    rt.SetParent(panel, false);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    // Anchors stretch to the panel and these offsets push each edge 4000 units
                    // outward, so the backdrop covers the area well beyond the panel.
                    rt.offsetMin = new Vector2(-4000f, -4000f); rt.offsetMax = new Vector2(4000f, 4000f);
                    var img = go.GetComponent<Image>();
                    img.color = Backdrop;
                    img.raycastTarget = false;
                    // Making it the first child draws it before the panel's other children, so it
                    // sits behind them; raycastTarget off lets clicks pass through it.
                    rt.SetAsFirstSibling();
                }

                // every grid line is recoloured (its own colour kept) and each piece gets a tile under it
                var grid = gridField?.GetValue(__instance) as IList;
                if (grid != null)
                    foreach (object cell in grid)
                    {
                        // ValueTuple<RectTransform,Image> - Item1 is the line's RectTransform
                        var line = Item1(cell) as RectTransform;
                        if (line is not null)
                            foreach (var g in line.GetComponents<Graphic>())
                            {
                                // TryAdd keeps the first colour seen, so on a second active Case
                                // call the stored colour stays the original rather than becoming
                                // GridLine.
                                lineColors.TryAdd(g, g.color);
                                g.color = GridLine;
                            }
                    }
                var pieces = piecesField?.GetValue(__instance) as IList;
                if (pieces != null)
                    foreach (object p in pieces)
                    {
                        var rt = Item1(p) as RectTransform;
                        // Pieces that already have a tile are skipped, so repeated Case calls
                        // never stack tiles.
                        if (rt is null || rt.Find("RE9 tile") != null) continue;
                        var go = new GameObject("RE9 tile", typeof(RectTransform), typeof(Image), typeof(Outline));
                        var tr = (RectTransform)go.transform;
                        tr.SetParent(rt, false);
                        tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
                        // The tile is inset 1.5 units from each edge of the piece, and the outline
                        // offset of (1, -1) draws its edge to the right and below.
                        tr.offsetMin = new Vector2(1.5f, 1.5f); tr.offsetMax = new Vector2(-1.5f, -1.5f);
                        var img = go.GetComponent<Image>();
                        img.color = Tile;
                        img.raycastTarget = false;
                        var ol = go.GetComponent<Outline>();
                        ol.effectColor = TileEdge;
                        ol.effectDistance = new Vector2(1f, -1f);
                        tr.SetAsFirstSibling();
                    }
            }
            catch (Exception e)
            {
                // leaves RE4's own case on
                Plugin.Log.LogWarning($"RE9 case look not applied: {e.Message}");
            }
        }

        /// <summary>
        /// Works for any object with a public field named Item1, such as a ValueTuple, and returns
        /// null for null or for a type without that field.
        /// </summary>
        private static object Item1(object tuple) =>
            tuple?.GetType().GetField("Item1")?.GetValue(tuple);

        // Shows or hides one of RE4's own case elements through its root RectTransform.
        private static void ShowOriginal(object menus, FieldInfo field, bool show)
        {
            // Missing either lookup leaves the element as it is.
            if (field is null || uiRoot is null) return;
            var ui = field.GetValue(menus);
            if (ui is null) return;
            var rt = uiRoot.GetValue(ui) as RectTransform;
            // SetActive is only called when the state differs, so an element already in the wanted
            // state is left untouched.
            if (rt is not null && rt.gameObject.activeSelf != show) rt.gameObject.SetActive(show);
        }
    }
}
