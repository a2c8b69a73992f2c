using System;
using UnityEngine;

namespace RE9Gameplay.Assets
{
    /// <summary>
    /// Materials for loaded models, on the game's lit shader (HDRP/Lit) and its property names,
    /// so code that reads _BaseColor (LeonRig.KeepRe4Hand) finds the colour.
    /// </summary>
    internal static class MaterialFactory
    {
        private const string LitShader = "HDRP/Lit";

        /// <summary>A white, untextured lit material.</summary>
        public static Material Plain(string name)
        {
            return Lit(name, Color.white, null, null, 1f, null, 0f, 0.5f, null, Color.black, false, 0.5f, false);
        }

        /// <param name="mask">HDRP mask map (R metallic, G occlusion, A smoothness); null uses the
        ///    metallic and smoothness values alone.</param>
        /// <param name="cutout">Alpha-tested at cutoff; otherwise opaque.</param>
        public static Material Lit(string name, Color color, Texture2D albedo, Texture2D bump, float bumpScale,
                                   Texture2D mask, float metallic, float smoothness, Texture2D emissionTex,
                                   Color emission, bool cutout, float cutoff, bool twoSided)
        {
            var shader = Shader.Find(LitShader);
            if (shader == null) throw new InvalidOperationException("the game's lit shader " + LitShader + " was not found");
            var m = new Material(shader);
            m.name = name;

            m.SetColor("_BaseColor", color);
            // Only maps that exist are set, so the shader's own defaults stay for the others.
            if (albedo != null) m.SetTexture("_BaseColorMap", albedo);
            if (bump != null)
            {
                m.SetTexture("_NormalMap", bump);
                m.SetFloat("_NormalScale", bumpScale);
                m.EnableKeyword("_NORMALMAP");
                m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            if (mask != null)
            {
                m.SetTexture("_MaskMap", mask);
                m.EnableKeyword("_MASKMAP");
            }
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);

            m.SetColor("_EmissiveColor", emission);
            if (emissionTex != null)
            {
                m.SetTexture("_EmissiveColorMap", emissionTex);
                m.EnableKeyword("_EMISSIVE_COLOR_MAP");
            }

            if (cutout)
            {
                m.SetFloat("_AlphaCutoffEnable", 1f);
                m.SetFloat("_AlphaCutoff", cutoff);
                m.EnableKeyword("_ALPHATEST_ON");
            }
            if (twoSided)
            {
                m.SetFloat("_DoubleSidedEnable", 1f);
                m.EnableKeyword("_DOUBLESIDED_ON");
                // The shader culls by _CullMode; 0 (off) draws the back faces too.
                m.SetFloat("_CullMode", 0f);
                m.SetFloat("_CullModeForward", 0f);
            }
            return m;
        }
    }
}
