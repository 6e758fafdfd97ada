/*
 * Holds static state shared between gameplay code and the visor post-process passes, plus a
 * reusable blur. Splat and wipe requests are only recorded as flags, and the rendering side
 * consumes each one once through CheckSplat or CheckBloodWipe. The raindrop and rim masks are
 * created on first use and kept afterwards, so other passes can read them. PlayerCamera must be
 * assigned before RequestSplat is called.
 */
using UnityEngine;
using UnityEngine.Rendering;
using HDRP = UnityEngine.Rendering.HighDefinition;

namespace Pelriza.ImmersiveVisor.PostProcessing;

public static class VisorPostProcessingHelper
{
	/// <summary>
	/// RequestSplat reads this camera's transform and projection, so it must be set first.
	/// </summary>
	public static Camera PlayerCamera;

	private static RenderTexture visorRimMask;

	/// <summary>
	/// Sized from the first texture passed to BlitRaindropMask and never resized afterwards.
	/// </summary>
	private static RenderTexture raindropMask;

	/// <summary>
	/// Viewport coordinates plus random jitter, so the value can fall slightly outside the 0–1
	/// range.
	/// </summary>
	private static Vector2 lastSplatPosition;

	private static bool splatQueued;

	private static bool wipeQueued;

	/// <summary>
	/// Measured in world units from the camera position.
	/// </summary>
	private const float MaxSplatDistance = 3f;

	private const float Randomness = 0.1f;

	/// <summary>
	/// Three-pass ping-pong blur that writes its result back into target. blurMat needs passes 0, 1
	/// and 2. After each swap, source holds the newest output, so that is the one copied back.
	/// </summary>
	public static void Blur(CommandBuffer cmd, RenderTexture target, Material blurMat)
	{
		RenderTexture source = RenderTexture.GetTemporary(target.width, target.height, target.depth, target.format);
		RenderTexture destination = RenderTexture.GetTemporary(target.width, target.height, target.depth, target.format);
		cmd.Blit(target, source);
		for (int i = 0; i < 3; i++)
		{
			// Tells Unity the old contents are not needed, because the blit overwrites the whole
			// target.
			destination.DiscardContents();
			source.filterMode = FilterMode.Bilinear;
			cmd.Blit(source, destination, blurMat, i);
			(source, destination) = (destination, source);
		}
		cmd.Blit(source, target);
		RenderTexture.ReleaseTemporary(source);
		RenderTexture.ReleaseTemporary(destination);
	}

	public static void RequestSplat(Vector3 bloodSource, float forcedRandomness = Randomness)
	{
		float distance = Vector3.Distance(PlayerCamera.transform.position, bloodSource);
		float dot = Vector3.Dot(PlayerCamera.transform.forward, (bloodSource - PlayerCamera.transform.position).normalized);
		// A dot of at least -0.2 accepts sources ahead and to the sides; a source directly to the
		// side gives 0 and is accepted, while one directly behind gives -1 and is rejected.
		bool inReach = distance <= MaxSplatDistance && dot >= -0.2f;
		Plugin.Log.LogInfo($"Blood splat requested - {inReach} - Source : {bloodSource} - Distance : {distance} - Dot : {dot}");
		if (inReach)
		{
			splatQueued = true;
			lastSplatPosition = PlayerCamera.WorldToViewportPoint(bloodSource);
			// Each axis moves by a uniform amount in [-r, r]; with the default 0.1, the splat
			// lands up to a tenth of the screen away from the projected point.
			lastSplatPosition += new Vector2((Random.value * 2f - 1f) * forcedRandomness, (Random.value * 2f - 1f) * forcedRandomness);
		}
	}

	public static (bool isQueued, Vector2 lastPosition) CheckSplat()
	{
		// The request is consumed once: the flag and position are reset, so a second call returns
		// false and zero. Several requests made before one check keep only the last position.
		var result = (isQueued: splatQueued, lastPosition: lastSplatPosition);
		if (result.isQueued)
		{
			Plugin.Log.LogInfo($"Blood splat checked true: {lastSplatPosition}");
		}
		splatQueued = false;
		lastSplatPosition = Vector2.zero;
		return result;
	}

	public static void RequestWipe()
	{
		wipeQueued = true;
	}

	public static void CheckBloodWipe(RenderTexture decalCanvas)
	{
		if (wipeQueued)
		{
			ClearOutRenderTexture(decalCanvas);
			wipeQueued = false;
		}
	}

	public static void ClearOutRenderTexture(RenderTexture renderTexture)
	{
		// The previous active target is restored, so later immediate-mode drawing is not sent to
		// this texture.
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = renderTexture;
		GL.Clear(clearDepth: true, clearColor: true, Color.clear);
		RenderTexture.active = active;
	}

	public static void BlitRaindropMask(CommandBuffer cmd, RenderTexture texture)
	{
		if (raindropMask == null)
		{
			raindropMask = new RenderTexture(texture.width, texture.height, 0, RenderTextureFormat.R16);
		}
		cmd.Blit(texture, raindropMask);
	}

	public static RenderTexture GetRaindropMask()
	{
		// Returns null until BlitRaindropMask has run at least once.
		return raindropMask;
	}

	public static RenderTexture GetVisorRimMask()
	{
		if (visorRimMask == null)
		{
			// The mask is half the screen size at the time of the first call and is not recreated
			// if the screen changes.
			visorRimMask = new RenderTexture(Screen.width / 2, Screen.height / 2, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, UnityEngine.Experimental.Rendering.GraphicsFormat.None);
		}
		return visorRimMask;
	}
}
