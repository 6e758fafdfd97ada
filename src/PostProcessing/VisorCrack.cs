/*
 * Overlays visor cracks as an HDRP custom post-process. It draws the source through crackMat with
 * two levels of color and normal textures from ShaderLoader, plus crack level, opacity,
 * distortion, pixel size and view mode. Cameras without a target texture, or other than the local
 * player's gameplay camera, get an unchanged copy. Setup must find both shaders, and a crack level
 * of 0 turns the effect off.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    [VolumeComponentMenu("Post-processing/Custom/VisorCrack")]
    [System.Serializable]
    public sealed class VisorCrack : CustomPostProcessVolumeComponent, IPostProcessComponent
    {
        [Tooltip("Controls the intensity of the effect.")]
        public BoolParameter enabled = new BoolParameter(false);
        /// <summary>
        /// Ranges from 0 to 2; 0 makes IsActive false.
        /// </summary>
        public ClampedIntParameter crackLevel = new ClampedIntParameter(0, 0, 2);
        public ClampedFloatParameter colorOpacity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter distortion = new ClampedFloatParameter(0.2f, 0f, 1f);
        public IntParameter pixelated = new IntParameter(0);
        public ViewModeParameter viewMode = new ViewModeParameter(ViewMode.Image);
        
        Material crackMat;
        Material drawScreenMat;
        
        bool allMatLoaded = false;
        
        /// <summary>
        /// Unlike the blood effect, this check does not look at Application.isPlaying.
        /// </summary>
        public bool IsActive() => allMatLoaded && enabled.value && crackLevel.value > 0 &&
                                  GameNetworkManager.Instance.localPlayerController != null;

        public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.BeforePostProcess;

        public override void Setup()
        {
            // A shader missing from the bundle leaves its field null; no material can be made from it.
            if (ShaderLoader.DrawVisorCrackShader == null || ShaderLoader.DrawScreenShader == null) return;
            crackMat = new Material(ShaderLoader.DrawVisorCrackShader);
            drawScreenMat = new Material(ShaderLoader.DrawScreenShader);
            
            allMatLoaded = crackMat != null &&  drawScreenMat != null;
        }

        public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
        {
            if (IsActive())
            {
                var isGameplayCamera = camera.camera == GameNetworkManager.Instance.localPlayerController.gameplayCamera;
                
                // Cameras that render straight to the screen, or are not the local gameplay
                // camera, get the source copied through unchanged.
                if (camera.camera.targetTexture == null || !isGameplayCamera)
                {
                    drawScreenMat.SetTexture(ShaderParams.MainTex, source);
                    HDUtils.DrawFullScreen(cmd, drawScreenMat, destination);
                    
                    return;
                }
                
                crackMat.SetTexture(ShaderParams.MainTex, source);
                crackMat.SetTexture(ShaderParams.Level1Color, ShaderLoader.Level1Color);
                crackMat.SetTexture(ShaderParams.Level2Color, ShaderLoader.Level2Color);
                crackMat.SetTexture(ShaderParams.Level1Normal, ShaderLoader.Level1Normal);
                crackMat.SetTexture(ShaderParams.Level2Normal, ShaderLoader.Level2Normal);
                
                // The integer pixelation setting is sent as a float.
                crackMat.SetFloat(ShaderParams.PixelSize, pixelated.value);
                crackMat.SetFloat(ShaderParams.Opacity, colorOpacity.value);
                crackMat.SetFloat(ShaderParams.Distortion, distortion.value);
                
                // The enum is passed as its integer value.
                crackMat.SetInt(ShaderParams.Mode, (int)viewMode.value);
                crackMat.SetInt(ShaderParams.CrackLevel, crackLevel.value);

                HDUtils.DrawFullScreen(cmd, crackMat, destination);
            }
        }

        public override void Cleanup()
        {
            // Destroys both materials made in Setup.
            CoreUtils.Destroy(crackMat);
            CoreUtils.Destroy(drawScreenMat);
        }
    }
}
