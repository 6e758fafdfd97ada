/*
 * Drives a fresh host through hits, deaths, day and quota changes, rain and roofs. It checks the
 * visor through the shader properties and draws that each effect leaves in the engine's frame log.
 * Host.Sent reads a property an effect sent, and null stands for none. Host.Frames steps the scene
 * so that state changes reach the effects.
 */
using System.Linq;
using Pelriza.ImmersiveVisor.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Pelriza.ImmersiveVisor.Tests;

public class VisorTests
{
    private static Vector3 Ahead(float metres) => Host.Main.transform.position + Host.Main.transform.forward * metres;

    /// <summary>
    /// A null result means the crack effect set no _CrackLevel, which these tests treat as an
    /// uncracked visor.
    /// </summary>
    private static object Crack() => Host.Sent("VisorCrack", "_CrackLevel");

    [Fact]
    public void TheLocalPlayersConnectionBuildsTheVisor()
    {
        Host.Fresh(join: false);
        // Another player's connection must not build the visor; only the local player's does.
        GameScene.OtherPlayer.ConnectClientToPlayerObject();
        Assert.False(Visor.Instance);

        var player = GameScene.LocalPlayer;
        player.ConnectClientToPlayerObject();
        var visor = GameObject.Find("Systems/Rendering/ImmersiveVisor");
        Assert.True(visor);
        var profile = visor.GetComponent<Volume>().sharedProfile;
        Assert.Equal(new[] { typeof(VisorRaindrop), typeof(VisorWeather), typeof(VisorBloodSplatter), typeof(VisorCrack), typeof(VisorRim) },
            profile.components.Select(c => c.GetType()));
        // Every component starts on: the rim through its visible flag, the others through their
        // public enabled field, which is read by reflection.
        Assert.True(profile.components.All(c => c is VisorRim rim ? rim.visible.value : ((BoolParameter)c.GetType().GetField("enabled").GetValue(c)).value));

        var glass = player.localVisor.GetChild(0);
        // The glass's own mesh and material, and the helmet plane's first material, are expected
        // to be cleared, and the post-processing helper tracks the main camera.
        Assert.Null(glass.GetComponent<MeshFilter>().mesh);
        Assert.Null(glass.GetComponent<MeshRenderer>().material);
        Assert.Null(player.localVisor.Find("ScavengerHelmet/Plane").GetComponent<MeshRenderer>().materials[0]);
        Assert.Same(Host.Main, VisorPostProcessingHelper.PlayerCamera);
    }

    [Fact]
    public void HurtsCrackTheVisorAndTheSettingsRepairIt()
    {
        Host.Fresh();
        var player = GameScene.LocalPlayer;
        // Drowning does not crack the glass, while each mauling hit adds a level. The trace runs
        // null, then 2 after two hits, and still 2 after a third.
        player.DamagePlayer(5, CauseOfDeath.Drowning);
        Host.Frames(1);
        Assert.Null(Crack());
        player.DamagePlayer(5, CauseOfDeath.Mauling);
        player.DamagePlayer(5, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Equal(2, Crack());
        player.DamagePlayer(5, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Equal(2, Crack());

        // New day: off by default.
        TimeOfDay.Instance.OnDayChanged();
        Host.Frames(1);
        Assert.Equal(2, Crack());
        Host.Set("Cracks", "CrackRepairNewDay", true);
        TimeOfDay.Instance.OnDayChanged();
        Host.Frames(1);
        Assert.Null(Crack());

        // One fresh hit gives level 1. It survives a quota change while CrackRepairNewQuota is off
        // and is cleared once the setting is on.
        player.DamagePlayer(5, CauseOfDeath.Mauling);
        Host.Set("Cracks", "CrackRepairNewQuota", false);
        TimeOfDay.Instance.SyncNewProfitQuotaClientRpc(200);
        Host.Frames(1);
        Assert.Equal(1, Crack());
        Host.Set("Cracks", "CrackRepairNewQuota", true);
        TimeOfDay.Instance.SyncNewProfitQuotaClientRpc(200);
        Host.Frames(1);
        Assert.Null(Crack());

        // A dead player's view shows none; the revive brings them back unless repaired.
        player.DamagePlayer(5, CauseOfDeath.Mauling);
        Host.Set("Cracks", "CrackRepairDeath", false);
        // Worked trace: one hit gives 1 and the killing hit makes it 2. The dead view sends none,
        // and with CrackRepairDeath off the revive shows 2 again.
        player.DamagePlayer(100, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Null(Crack());
        StartOfRound.Instance.ReviveDeadPlayers();
        Host.Frames(1);
        Assert.Equal(2, Crack());
        Host.Set("Cracks", "CrackRepairDeath", true);
        player.DamagePlayer(100, CauseOfDeath.Mauling);
        StartOfRound.Instance.ReviveDeadPlayers();
        Host.Frames(1);
        Assert.Null(Crack());
    }

    [Fact]
    public void RainFallsOnTheVisorInTheOpen()
    {
        Host.Fresh();
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Rainy;
        Host.Frames(30);
        var states = Visor.Instance.VisorRainStates;
        // After 30 frames of rain in the open, the main camera's rain state reaches intensity 1
        // and its last raindrop draw uses DrawRaindrops.
        Assert.Equal(1f, states[Host.Main].Intensity);
        Assert.True((float)Host.Sent("VisorRaindrop", "staticTime") > 0f);
        Assert.Equal("DrawRaindrops", Host.Draws("VisorRaindrop", Host.Main).Last().Shader);
        // The second camera has its own, cheaper solver.
        Assert.Equal(new[] { 84f, 84f }, Host.Sent("VisorRaindrop", "bounds", GameScene.SecondCamera));

        // Being inside the factory zeroes only the main camera's rain, while the second camera
        // keeps 1. A roof overhead also zeroes it, and removing the roof brings it back.
        GameScene.LocalPlayer.isInsideFactory = true;
        Host.Frames(1);
        Assert.Equal(0f, states[Host.Main].Intensity);
        Assert.Equal(1f, states[GameScene.SecondCamera].Intensity);
        GameScene.LocalPlayer.isInsideFactory = false;
        GameScene.Roof.SetActive(true);
        Host.Frames(1);
        Assert.Equal(0f, states[Host.Main].Intensity);
        GameScene.Roof.SetActive(false);
        Host.Frames(1);
        Assert.Equal(1f, states[Host.Main].Intensity);

        Host.Set("Raindrops", "RaindropOnlyMainCam", true);
        Host.Frames(1);
        // With RaindropOnlyMainCam set, the second camera gets only the plain screen draw.
        Assert.Equal(new[] { "DrawScreen" }, Host.Draws("VisorRaindrop", GameScene.SecondCamera).Select(d => d.Shader));

        // Death wipes the player's own drops once.
        GameScene.LocalPlayer.DamagePlayer(100, CauseOfDeath.Mauling);
        Host.Frames(1);
        // The killing hit logs three clears with no camera in that frame and none in the next, so
        // the wipe happens once.
        Assert.Equal(3, Engine.FrameLog.Count(d => d.Command == "GL.Clear" && d.Camera == null));
        Host.Frames(1);
        Assert.DoesNotContain(Engine.FrameLog, d => d.Command == "GL.Clear" && d.Camera == null);
    }

    [Fact]
    public void BloodStampsTheCanvasFromHitsCloseInFront()
    {
        Host.Fresh();
        GameScene.Enemy.eye.position = Ahead(1.5f);
        GameScene.Enemy.HitEnemy();
        Host.Frames(1);
        // A hit 1.5 m straight ahead stamps once near screen centre. _DrawNew is back to 0 in the
        // next frame, so each stamp is a one-frame flag.
        Assert.Equal(1, Host.Sent("VisorBloodSplatter", "_DrawNew"));
        Assert.InRange((float)Host.Sent("VisorBloodSplatter", "_PositionX"), 0.4f, 0.6f);
        Assert.InRange((float)Host.Sent("VisorBloodSplatter", "_PositionY"), 0.4f, 0.6f);
        Host.Frames(1);
        Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));

        // Hits 5 m ahead or 1.5 m behind are out of range and stamp nothing.
        foreach (var metres in new[] { 5f, -1.5f })
        {
            GameScene.Enemy.eye.position = Ahead(metres);
            GameScene.Enemy.HitEnemy();
            Host.Frames(1);
            Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));
        }

        Host.Set("Blood", "BloodEnemies", false);
        GameScene.Enemy.eye.position = Ahead(1.5f);
        GameScene.Enemy.HitEnemy();
        Host.Frames(1);
        Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));

        var other = GameScene.OtherPlayer;
        other.cameraContainerTransform.position = Ahead(2f);
        // Another player's drowning damage stamps nothing, while mauling damage 2 m ahead does.
        other.DamagePlayer(10, CauseOfDeath.Drowning);
        Host.Frames(1);
        Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));
        other.DamagePlayer(10, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Equal(1, Host.Sent("VisorBloodSplatter", "_DrawNew"));

        GameScene.LocalPlayer.DamagePlayer(10, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Equal(1, Host.Sent("VisorBloodSplatter", "_DrawNew"));
        Host.Set("Blood", "BloodSelf", false);
        GameScene.LocalPlayer.DamagePlayer(10, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));

        // The killing hit wipes the canvas.
        var canvas = Host.Sent("VisorBloodSplatter", "_DecalCanvas");
        Assert.DoesNotContain(Engine.FrameLog, d => d.Command == "GL.Clear" && d.Target == canvas);
        GameScene.LocalPlayer.DamagePlayer(100, CauseOfDeath.Mauling);
        Host.Frames(1);
        Assert.Contains(Engine.FrameLog, d => d.Command == "GL.Clear" && d.Target == canvas);
    }

    [Fact]
    public void TheRimIsDrawnLastWithRimStretchAsItsAspect()
    {
        Host.Fresh();
        Host.Set("Rim", "RimStretch", 1.25f);
        Host.Frames(1);
        // The rim is the main camera's last draw and receives RimStretch, 1.25, as _AspectRatio;
        // the second camera gets only the plain screen draw.
        var last = Engine.FrameLog.Last(d => d.Camera == Host.Main);
        Assert.Equal(("VisorRim", "VisorRim"), (last.Effect, last.Shader));
        Assert.Equal(1.25f, last.Props["_AspectRatio"]);
        Assert.Equal("DrawScreen", Host.Draws("VisorRim", GameScene.SecondCamera).Single().Shader);
    }
}
