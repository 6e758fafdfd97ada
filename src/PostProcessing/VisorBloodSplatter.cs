/*
 * Draws blood on the visor as an HDRP custom post-process. A persistent decal canvas is redrawn
 * each frame through canvasMat, which receives a random splatter, a position and a new-splat flag
 * from the helper, plus the raindrop mask as an eraser. bloodMat then composites the canvas over
 * the camera image in the chosen color. Cameras without a target texture, or other than the local
 * player's gameplay camera, get an unchanged copy of the source. Setup must find all three shaders
 * before anything renders.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using ColorParameter = UnityEngine.Rendering.ColorParameter;
using FloatParameter = UnityEngine.Rendering.FloatParameter;
using IntParameter = UnityEngine.Rendering.IntParameter;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    [VolumeComponentMenu("Post-processing/Custom/VisorBloodSplatter")]
    [System.Serializable]
    public sealed class VisorBloodSplatter : CustomPostProcessVolumeComponent, IPostProcessComponent
    {
        [Tooltip("Controls the intensity of the effect.")]
        public BoolParameter enabled = new BoolParameter(false);
        /// <summary>
        /// The default color is a dark red; maxOpacity is kept within 0 to 1.
        /// </summary>
        public ColorParameter color = new ColorParameter(new Color(0.3679245f, 0.00f, 0.00f));
        public ClampedFloatParameter maxOpacity = new ClampedFloatParameter(0.8f, 0f, 1f);
        public FloatParameter fadeOut = new FloatParameter(3f);
        public FloatParameter lifeTime = new FloatParameter(5f);
        public FloatParameter size = new FloatParameter(1.4f);
        
        /// <summary>
        /// Sent as the blood shader's pixel size; the default is 0.
        /// </summary>
        public IntParameter pixelated = new IntParameter(0);
        
        private Material bloodMat;
        private Material canvasMat;
        private Material drawScreenMat;
        
        private bool allMatLoaded = false;
        
        /// <summary>
        /// Filled on the first full render from ShaderLoader's four splatter textures.
        /// </summary>
        private Texture[] splatters;
        
        private RenderTexture decalCanvas;
        
        /// <summary>
        /// Stays false until Setup has built every material, and also outside play mode or without
        /// a local player; in those cases Render does nothing.
        /// </summary>
        public bool IsActive() => allMatLoaded && enabled.value && Application.isPlaying && GameNetworkManager.Instance.localPlayerController != null;
        
        public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.BeforePostProcess;
        
        public override void Setup()
        {
            // A shader missing from the bundle leaves its field null; no material can be made from it.
            if (ShaderLoader.DrawBloodShader == null || ShaderLoader.DrawBloodCanvasShader == null || ShaderLoader.DrawScreenShader == null) return;
            bloodMat = new Material(ShaderLoader.DrawBloodShader);
            canvasMat = new Material(ShaderLoader.DrawBloodCanvasShader);
            drawScreenMat = new Material(ShaderLoader.DrawScreenShader);
            
            // Set last, so a Setup that returned early leaves the effect inactive.
            allMatLoaded = bloodMat != null && canvasMat != null && drawScreenMat != null;
        }

        public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
        {
            if (IsActive())
            {
                var isGameplayCamera = camera.camera == GameNetworkManager.Instance.localPlayerController.gameplayCamera;
                
                // Cameras that render straight to the screen, or are not the local gameplay
                // camera, just get the source copied through.
                if (camera.camera.targetTexture == null || !isGameplayCamera)
                {
                    drawScreenMat.SetTexture(ShaderParams.MainTex, source);
                    HDUtils.DrawFullScreen(cmd, drawScreenMat, destination);

                    return;
                }
                
                if (splatters == null)
                {
                    splatters = new Texture[]
                    {
                        ShaderLoader.bloodRound0,
                        ShaderLoader.bloodRound1,
                        ShaderLoader.bloodRound2,
                        ShaderLoader.bloodRound3
                    };
                }
                
                if (decalCanvas == null)
                {
                    // Created once, at the screen size current on first use, and kept across
                    // frames so drawn blood carries over from frame to frame.
                    decalCanvas = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.RG32, RenderTextureReadWrite.Linear);
                }
                
                // The canvas is drawn into a temporary of the same format and copied back, because
                // a blit cannot use one texture as both source and target.
                var tempDecal = RenderTexture.GetTemporary(decalCanvas.width, decalCanvas.height, 0, RenderTextureFormat.RG32, RenderTextureReadWrite.Linear);
                
                // CheckSplat supplies whether a new splatter is due and where it goes;
                // CheckBloodWipe is given the canvas itself.
                var (newSplat, pos) = VisorPostProcessingHelper.CheckSplat();
                VisorPostProcessingHelper.CheckBloodWipe(decalCanvas);
                
                // A splatter is chosen at random every frame; DrawNew below marks whether this
                // frame adds one.
                canvasMat.SetTexture(ShaderParams.BloodDecal, splatters[Random.Range(0, splatters.Length)]);
                canvasMat.SetTexture(ShaderParams.BloodEraser, VisorPostProcessingHelper.GetRaindropMask());
                canvasMat.SetFloat(ShaderParams.PositionX, pos.x);
                canvasMat.SetFloat(ShaderParams.PositionY, pos.y);
                canvasMat.SetFloat(ShaderParams.Rotation, Random.value * 360f);
                canvasMat.SetFloat(ShaderParams.Opacity, maxOpacity.value);
                // Reciprocal of size: the default of 1.4 sends about 0.714.
                canvasMat.SetFloat(ShaderParams.DecalSize, 1f / size.value);
                canvasMat.SetFloat(ShaderParams.FadeOut, fadeOut.value);
                canvasMat.SetFloat(ShaderParams.LifeTime, lifeTime.value);
                canvasMat.SetInt(ShaderParams.DrawNew, newSplat ? 1 : 0);
                
                // The canvas is updated first, so the composite below reads the updated canvas.
                cmd.Blit(decalCanvas, tempDecal, canvasMat);
                cmd.Blit(tempDecal, decalCanvas);

                bloodMat.SetTexture(ShaderParams.MainTex, source);
                bloodMat.SetTexture(ShaderParams.DecalCanvas, decalCanvas);
                bloodMat.SetColor(ShaderParams.DecalColor, color.value);
                bloodMat.SetInt(ShaderParams.PixelSize, pixelated.value);
                
                HDUtils.DrawFullScreen(cmd, bloodMat, destination);
                
                RenderTexture.ReleaseTemporary(tempDecal);
            }
        }
        
        public override void Cleanup()
        {
            // Destroys the materials and the canvas created above.
            CoreUtils.Destroy(bloodMat);
            CoreUtils.Destroy(canvasMat);
            CoreUtils.Destroy(drawScreenMat);
            CoreUtils.Destroy(decalCanvas);
        }
    }
}
