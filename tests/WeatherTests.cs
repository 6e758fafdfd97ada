/*
 * Steps the weather that a fresh host feeds the visor: snow, frost and breath, fog and valve
 * steam, and weathers named by WeatherRegistry or by the RainWeatherNames setting. A count of 60 *
 * n frames stands for n seconds, so the frame totals below double as timings. Glass reads the
 * shared weather state, and SentFloat reads a float the weather effect sent.
 */
using System.Linq;
using UnityEngine;
using WeatherRegistry;
using Xunit;

namespace Pelriza.ImmersiveVisor.Tests;

public class WeatherTests
{
    private static VisorWeatherState Glass => VisorWeatherState.Instance;

    private static float SentFloat(string property) => (float)Host.Sent("VisorWeather", property);

    [Fact]
    public void SnowStaysMeltsAndFrostsOnTheGlass()
    {
        Host.Fresh();
        StartOfRound.Instance.currentLevel.levelIncludesSnowFootprints = true;
        Host.Frames(600);
        // After 600 frames of snow, the weather shader is told that flakes are present.
        Assert.Equal(1f, SentFloat("_HasFlakes"));
        // The flake pass clears and writes both maps that the weather pass reads.
        var flakes = Host.Draws("VisorWeather", Host.Main).Single(d => d.Command.StartsWith("DrawProcedural"));
        // Both fork maps are 860x520, and the same procedural draw writes both of them.
        Assert.Equal("ImmersiveVisorFork_Map0 860x520 + ImmersiveVisorFork_Map1 860x520", flakes.Target);
        Assert.Equal(0f, SentFloat("_Frost"));
        // Breath mists the glass once in each 3.2 s cycle.
        Assert.True(Enumerable.Range(0, 200).Max(_ => { Host.Frames(1); return SentFloat("_Breath"); }) > 0f);

        // Melting flakes put water into the rain pass.
        Assert.True(Glass.HasWater);
        var water = Host.Draws("VisorRaindrop", Host.Main).Single(d => d.Command.StartsWith("DrawProcedural"));
        // The melt water is drawn by pass 2 of the fork flakes shader, inside the raindrop effect.
        Assert.Equal(("VisorForkFlakes", 2), (water.Shader, water.Pass));

        // Frost builds once the exposure nears SnowHeavyTime.
        Host.Frames(60 * 60);
        // Sixty seconds match the default SnowHeavyTime of 60.
        Assert.True(SentFloat("_Frost") > 0.1f);

        // Rain stops new flakes, and the old ones run off.
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Rainy;
        Host.Frames(60 * 4);
        // Four seconds of rain leave no flakes on the GPU.
        Assert.Equal(0, Glass.GpuCount);

        // Breath needs the cold and the outside.
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.None;
        GameScene.LocalPlayer.isInsideFactory = true;
        Host.Frames(120);
        Assert.Equal(0f, Glass.Breath);
    }

    [Fact]
    public void FogAndSteamMistTheGlass()
    {
        Host.Fresh();
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Foggy;
        Host.Frames(60 * 5);
        // Five seconds of fog bring the glass to 0.6.
        Assert.Equal(0.6f, Glass.Fog, 3);
        Assert.True(SentFloat("_Fog") > 0f);

        // Clearing takes FogOutTime, three times faster in the ship.
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.None;
        Host.Frames(60);
        // Worked trace: in the open, the fog falls from 0.6 to 0.5 in one second. In the ship it
        // falls 0.3 in the next second, to 0.2, and two more seconds take it to zero, where it
        // stays.
        Assert.Equal(0.5f, Glass.Fog, 2);
        GameScene.LocalPlayer.isInHangarShipRoom = true;
        Host.Frames(60);
        Assert.Equal(0.2f, Glass.Fog, 2);
        Host.Frames(60 * 2);
        Assert.Equal(0f, Glass.Fog);

        GameScene.LocalPlayer.isInHangarShipRoom = false;
        GameScene.LocalPlayer.isInsideFactory = true;
        GameScene.Valve.BurstValve();
        Host.Frames(60 * 5);
        // Steam from a burst valve inside the factory holds the fog at 0.64, which is 0.8 times
        // 0.8, and ten seconds after the repair it is gone.
        Assert.Equal(0.8f * 0.8f, Glass.Fog, 3);
        GameScene.Valve.FixValve();
        Host.Frames(60 * 10);
        Assert.Equal(0f, Glass.Fog);
    }

    [Fact]
    public void ModdedWeathersTurnTheVisorsWeatherOn()
    {
        Host.Fresh();
        WeatherManager.CurrentWeather = new Weather("Drizzle");
        Host.Frames(31);
        // Drizzle is one of the default RainWeatherNames, so a weather with that name rains
        // without any effect object.
        Assert.True(ModdedWeather.Rain);
        Assert.Equal(1f, Visor.Instance.VisorRainStates[Host.Main].Intensity);

        // An effect object with no particles falling is no rain.
        var effect = new GameObject("Drizzle effect");
        var rain = new GameObject("Rain", typeof(ParticleSystem));
        rain.transform.SetParent(effect.transform);
        WeatherManager.CurrentWeather = new Weather("Drizzle") { Effect = new ImprovedWeatherEffect { EffectObject = effect } };
        Host.Frames(31);
        // Once the weather has an effect object, its particle systems decide: no particles means
        // no rain, and 40 particles means rain.
        Assert.False(ModdedWeather.Rain);
        rain.GetComponent<ParticleSystem>().particleCount = 40;
        Host.Frames(31);
        Assert.True(ModdedWeather.Rain);

        // The padded lower-case name still counts as snow but not heavy snow. Blizzard gives both,
        // and Smog gives fog without snow.
        WeatherManager.CurrentWeather = new Weather(" snowfall ");
        Host.Frames(31);
        Assert.Equal((false, true, false, false), (ModdedWeather.Rain, ModdedWeather.Snow, ModdedWeather.HeavySnow, ModdedWeather.Fog));
        WeatherManager.CurrentWeather = new Weather("Blizzard");
        Host.Frames(31);
        Assert.Equal((true, true), (ModdedWeather.Snow, ModdedWeather.HeavySnow));
        WeatherManager.CurrentWeather = new Weather("Smog");
        Host.Frames(31);
        Assert.Equal((false, true), (ModdedWeather.Snow, ModdedWeather.Fog));

        WeatherManager.CurrentWeather = new Weather("Acid rain");
        // Effect types reported by WeatherRegistry turn rain and fog on, even for a name that is
        // in none of the lists.
        WeatherManager.CurrentEffectTypes = new() { LevelWeatherType.Rainy, LevelWeatherType.Foggy };
        Host.Frames(31);
        Assert.Equal((true, true), (ModdedWeather.Rain, ModdedWeather.Fog));

        // A name added to the settings rains from the next update on.
        WeatherManager.CurrentEffectTypes = new();
        Host.Frames(31);
        Assert.False(ModdedWeather.Rain);
        // Adding the name to RainWeatherNames makes it rain from the next update on.
        Host.Set("Modded weather", "RainWeatherNames", "Rain, Acid rain");
        Host.Frames(31);
        Assert.True(ModdedWeather.Rain);
    }
}
