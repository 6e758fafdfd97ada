/*
 * Caches integer IDs for the material property names shared by the visor shaders, so per-frame
 * SetTexture, SetFloat and SetInt calls skip string lookups. Shader.PropertyToID returns the same
 * ID for the same name throughout a run, so each ID is computed once when the type loads.
 */
using UnityEngine;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    public static class ShaderParams
    {
        public static readonly int MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int CullMask = Shader.PropertyToID("_CullMask");
        public static readonly int PixelSize = Shader.PropertyToID("_PixelSize");
        public static readonly int Opacity = Shader.PropertyToID("_Opacity");
        public static readonly int Offset = Shader.PropertyToID("_Offset");
        public static readonly int AspectRatio = Shader.PropertyToID("_AspectRatio");
        /// <summary>
        /// The field name and the property name differ: Mode sets _ViewMode, which VisorCrack fills
        /// from its view mode parameter.
        /// </summary>
        public static readonly int Mode = Shader.PropertyToID("_ViewMode");
        public static readonly int LifeTime = Shader.PropertyToID("_LifeTime");
        public static readonly int Distortion = Shader.PropertyToID("_Distortion");
        public static readonly int OutBlack = Shader.PropertyToID("_OutBlack");
        public static readonly int OutWhite = Shader.PropertyToID("_OutWhite");
        public static readonly int InWhite = Shader.PropertyToID("_InWhite");
        public static readonly int InBlack = Shader.PropertyToID("_InBlack");
        public static readonly int Level1Color = Shader.PropertyToID("_Level1Color");
        public static readonly int Level2Color = Shader.PropertyToID("_Level2Color");
        public static readonly int Level1Normal = Shader.PropertyToID("_Level1Normal");
        public static readonly int Level2Normal = Shader.PropertyToID("_Level2Normal");
        public static readonly int CrackLevel = Shader.PropertyToID("_CrackLevel");
        public static readonly int RainTex = Shader.PropertyToID("_RainTex");
        /// <summary>
        /// Follows Unity's _TexelSize naming for the _RainTex texture.
        /// </summary>
        public static readonly int RainTexTexelSize = Shader.PropertyToID("_RainTex_TexelSize");
        public static readonly int Specular = Shader.PropertyToID("_Specular");
        public static readonly int Shadow = Shader.PropertyToID("_Shadow");
        /// <summary>
        /// BloodDecal and BloodEraser map to _Decal and _Eraser, which VisorBloodSplatter fills
        /// with a splatter texture and the raindrop mask.
        /// </summary>
        public static readonly int BloodDecal = Shader.PropertyToID("_Decal");
        public static readonly int BloodEraser = Shader.PropertyToID("_Eraser");
        public static readonly int PositionX = Shader.PropertyToID("_PositionX");
        public static readonly int PositionY = Shader.PropertyToID("_PositionY");
        /// <summary>
        /// Rotation is sent in degrees, from 0 to 360.
        /// </summary>
        public static readonly int Rotation = Shader.PropertyToID("_Rotation");
        public static readonly int DecalSize = Shader.PropertyToID("_DecalSize");
        public static readonly int FadeOut = Shader.PropertyToID("_FadeOut");
        public static readonly int DecalCanvas = Shader.PropertyToID("_DecalCanvas");
        public static readonly int DecalColor = Shader.PropertyToID("_DecalColor");
        public static readonly int DrawNew = Shader.PropertyToID("_DrawNew");
    }
}
