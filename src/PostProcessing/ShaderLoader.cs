/*
 * Loads the shaders and textures used by the visor post-processing effects from an asset bundle,
 * by fixed path, and keeps them in static fields. LoadAssets must run before the effects' Setup
 * methods build materials. A path not present in the bundle leaves that field null, and the Setup
 * methods check the shaders for this.
 */
using UnityEngine;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    public static class ShaderLoader
    {
        public static Shader DrawRaindropsShader;
        public static Shader GaussianBlurImageShader;
        public static Shader LevelImageShader;
        public static Shader DrawScreenShader;
        public static Shader DrawVisorCrackShader;
        public static Shader RimShader;
        public static Shader DrawBloodShader;
        public static Shader DrawBloodCanvasShader;

        public static Texture Level1Color;
        public static Texture Level2Color;
        public static Texture Level1Normal;
        public static Texture Level2Normal;
        
        public static Texture bloodRound0;
        public static Texture bloodRound1;
        public static Texture bloodRound2;
        public static Texture bloodRound3;

        /// <summary>
        /// Each call reloads and overwrites every field.
        /// </summary>
        public static void LoadAssets(AssetBundle assetBundle)
        {
            DrawRaindropsShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/Raindrop/Shaders/DrawRaindrops.shader");
            GaussianBlurImageShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/Raindrop/Shaders/GaussianBlurImage.shader");
            LevelImageShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/Raindrop/Shaders/LevelImage.shader");
            DrawScreenShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/Raindrop/Shaders/DrawScreen.shader");
            RimShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/VisorRim/Shaders/VisorRim.shader");
            DrawBloodShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/BloodSplatter/Shaders/DrawVisorBlood.shader");
            DrawBloodCanvasShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/BloodSplatter/Shaders/DrawBloodOnCanvas.shader");
            DrawVisorCrackShader = assetBundle.LoadAsset<Shader>("Assets/Scripts/PostProcessing/VisorCrack/Shaders/DrawVisorCrack.shader");
            
            // Crack textures: the Level1 fields come from the files named left and the Level2
            // fields from those named right. VisorCrack binds all four each frame and passes its
            // crack level alongside them.
            Level1Color = assetBundle.LoadAsset<Texture>("Assets/Textures/Cracks/cracks_left_color.png");
            Level2Color = assetBundle.LoadAsset<Texture>("Assets/Textures/Cracks/cracks_right_color.png");
            Level1Normal = assetBundle.LoadAsset<Texture>("Assets/Textures/Cracks/cracks_left_normal.png");
            Level2Normal = assetBundle.LoadAsset<Texture>("Assets/Textures/Cracks/cracks_right_normal.png");
            
            // The four round splatters form the pool from which VisorBloodSplatter picks one at
            // random each frame.
            bloodRound0 = assetBundle.LoadAsset<Texture>("Assets/Textures/BloodDecals/Splatter_round_0.png");
            bloodRound1 = assetBundle.LoadAsset<Texture>("Assets/Textures/BloodDecals/Splatter_round_1.png");
            bloodRound2 = assetBundle.LoadAsset<Texture>("Assets/Textures/BloodDecals/Splatter_round_2.png");
            bloodRound3 = assetBundle.LoadAsset<Texture>("Assets/Textures/BloodDecals/Splatter_round_3.png");
        }
    }
}
