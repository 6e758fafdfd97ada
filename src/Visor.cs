using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Pelriza.ImmersiveVisor.PostProcessing;

namespace Pelriza.ImmersiveVisor;

/// <summary>
/// How much rain falls on one camera's visor, and where that camera looks.
/// </summary>
public class VisorRainState
{
    public float Intensity;
    public Vector3 Forward;
}

/// <summary>
/// The local player's visor: a global volume with the five effects, the crack level, and the
/// rain state of every camera that draws drops.
/// </summary>
public class Visor : MonoBehaviour
{
    private const int MaxCrackLevel = 2;

    public static Visor Instance;

    public Dictionary<Camera, VisorRainState> VisorRainStates = new();

    private VisorCrack crack;
    private int crackLevel;
    private bool dropsCleared;

    private void Awake()
    {
        Instance = this;
        var camera = GameNetworkManager.Instance.localPlayerController.gameplayCamera;
        VisorPostProcessingHelper.PlayerCamera = camera;

        // Every parameter overrides, so the volume's values are the ones rendered.
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.Add<VisorRaindrop>(true).enabled.value = true;
        profile.Add<VisorWeather>(true).enabled.value = true;
        profile.Add<VisorBloodSplatter>(true).enabled.value = true;
        crack = profile.Add<VisorCrack>(true);
        crack.enabled.value = true;
        profile.Add<VisorRim>(true).visible.value = true;

        var volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.sharedProfile = profile;

        AddCamera(camera);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void AddCamera(Camera camera)
    {
        if (!VisorRainStates.ContainsKey(camera))
            VisorRainStates.Add(camera, new VisorRainState { Forward = camera.transform.forward });
    }

    public void Damage(CauseOfDeath cause)
    {
        crackLevel = Mathf.Min(crackLevel + 1, MaxCrackLevel);
        UpdateGameCracks(GameNetworkManager.Instance.localPlayerController);
    }

    public void Repair()
    {
        crackLevel = 0;
        UpdateGameCracks(GameNetworkManager.Instance.localPlayerController);
    }

    /// <summary>
    /// A dead player's view shows no cracks; the level comes back with the player.
    /// </summary>
    public static void UpdateGameCracks(PlayerControllerB player)
    {
        if (player == null || Instance == null) return;
        Instance.crack.crackLevel.value = player.isPlayerDead ? 0 : Instance.crackLevel;
    }

    private void Update()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null) return;

        var weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        bool raining = weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Stormy || weather == LevelWeatherType.Flooded || ModdedWeather.Rain;
        bool playerOutside = !player.isInsideFactory && !player.isInHangarShipRoom && !player.isUnderwater
                             && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
        foreach (var pair in VisorRainStates)
        {
            var view = pair.Key.transform;
            pair.Value.Forward = view.forward;
            // The same roof check as VisorWeatherState: layer 8 only, 100 m up.
            bool open = (pair.Key != player.gameplayCamera || playerOutside)
                        && !Physics.Linecast(view.position, view.position + Vector3.up * 100f, 1 << 8, QueryTriggerInteraction.Ignore);
            pair.Value.Intensity = raining && open ? 1f : 0f;
        }

        // The drops on the player's own camera are wiped once when the player dies.
        if (player.isPlayerDead && !dropsCleared)
            VolumeManager.instance.stack.GetComponent<VisorRaindrop>().Clear(player.gameplayCamera);
        dropsCleared = player.isPlayerDead;
    }
}
