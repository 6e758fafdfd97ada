/*
 * Draws a visor rim overlay after HDRP post-processing, only on the local player's gameplay camera
 * when it renders into a target texture; every other camera gets a plain copy of the source. The
 * rim material receives the opacity, offset and configured stretch values. The pass renders only
 * when both materials were created and the rim is visible with an opacity above zero.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Pelriza.ImmersiveVisor.Config;
using HDRP = UnityEngine.Rendering.HighDefinition;

namespace Pelriza.ImmersiveVisor.PostProcessing;

[System.Serializable]
[VolumeComponentMenu("Post-processing/Custom/VisorRim")]
public sealed class VisorRim : CustomPostProcessVolumeComponent, IPostProcessComponent
{
	public BoolParameter visible = new BoolParameter(value: false);

	/// <summary>
	/// Clamped between -0.055 and 0, so the rim offset can only be zero or negative.
	/// </summary>
	public ClampedFloatParameter offset = new ClampedFloatParameter(0f, -0.055f, 0f);

	public ClampedFloatParameter opacity = new ClampedFloatParameter(0.8f, 0f, 1f);

	private Material rimMat;

	private Material drawScreenMat;

	private bool allMatLoaded;

	public bool IsActive()
	{
		if (allMatLoaded && visible.value && opacity.value > 0f)
		{
			return GameNetworkManager.Instance.localPlayerController != null;
		}
		return false;
	}

	public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

	public override void Setup()
	{
		// A shader missing from the bundle leaves its field null; no material can be made from it.
		if (ShaderLoader.RimShader == null || ShaderLoader.DrawScreenShader == null)
		{
			return;
		}
		rimMat = new Material(ShaderLoader.RimShader);
		drawScreenMat = new Material(ShaderLoader.DrawScreenShader);
		allMatLoaded = rimMat != null && drawScreenMat != null;
	}

	public override void Render(CommandBuffer cmd, HDRP.HDCamera camera, RTHandle source, RTHandle destination)
	{
		if (IsActive())
		{
			// Cameras without a target texture, and cameras other than the local gameplay camera,
			// get a plain copy.
			if (camera.camera.targetTexture == null || camera.camera != GameNetworkManager.Instance.localPlayerController.gameplayCamera)
			{
				drawScreenMat.SetTexture(ShaderParams.MainTex, source);
				HDUtils.DrawFullScreen(cmd, drawScreenMat, destination);
			}
			else
			{
				rimMat.SetTexture(ShaderParams.MainTex, source);
				rimMat.SetFloat(ShaderParams.Opacity, opacity.value);
				// The shader's aspect ratio input is filled from the RimStretch config value, not
				// from the camera.
				rimMat.SetFloat(ShaderParams.AspectRatio, VisorConfig.RimStretch);
				rimMat.SetFloat(ShaderParams.Offset, offset.value);
				HDUtils.DrawFullScreen(cmd, rimMat, destination);
			}
		}
	}

	public override void Cleanup()
	{
		CoreUtils.Destroy(rimMat);
		CoreUtils.Destroy(drawScreenMat);
	}
}
