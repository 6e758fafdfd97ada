// The example: loads the plug-in as the loader does, sets up the game stand-in around it, and
// reads commands from standard input, one a line (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Pelriza.ImmersiveVisor;
using Pelriza.ImmersiveVisor.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering;
using WeatherRegistry;

// --config DIR picks the config folder; without the flag, or with it as the last word,
// BepInEx/config under the current folder is used. It is set before LoadPlugins because the
// plug-in's base constructor opens its .cfg there.
int configAt = Array.IndexOf(args, "--config");
Paths.ConfigPath = configAt >= 0 && configAt + 1 < args.Length ? args[configAt + 1] : Path.Combine("BepInEx", "config");
// With --weatherregistry, the WeatherRegistry assembly is loaded beside the plug-in; without it,
// modded and effects only print a hint.
bool weatherRegistry = args.Contains("--weatherregistry");
var plugins = new List<string> { Path.Combine(AppContext.BaseDirectory, "ImmersiveVisor.dll") };
if (weatherRegistry) plugins.Add(Path.Combine(AppContext.BaseDirectory, "WeatherRegistry.dll"));
// Plug-ins must load before GameScene.Load, because the scene load destroys every root object not
// kept with DontDestroyOnLoad. Both the loader's manager and the plug-in's weather object are
// kept.
Chainloader.LoadPlugins(plugins.ToArray());
GameScene.Load();

var player = GameScene.LocalPlayer;
var eyes = player.gameplayCamera.transform;
GameObject effectObject = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines whose first word starts with # are skipped, so command scripts can
    // carry comments.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    try
    {
        if (!Run(w)) Console.WriteLine("unknown command: " + line);
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
    {
        // A missing word surfaces as IndexOutOfRangeException, a bad number as FormatException or
        // OverflowException, and a bad name as ArgumentException. Any other exception ends the
        // program.
        Console.WriteLine("bad arguments: " + line);
    }
}

bool Run(string[] w)
{
    switch (w[0])
    {
        case "join": player.ConnectClientToPlayerObject(); break;
        case "weather": TimeOfDay.Instance.currentLevelWeather = Parse<LevelWeatherType>(w[1]); break;
        case "snow": StartOfRound.Instance.currentLevel.levelIncludesSnowFootprints = OnOff(w[1]); break;
        case "at":
            // Places exclude each other because every flag is set from the same word: "at roof"
            // clears inside, ship and water, and "outside" clears all four.
            if (!new[] { "outside", "inside", "ship", "roof", "water" }.Contains(w[1])) throw new ArgumentException(w[1]);
            player.isInsideFactory = w[1] == "inside";
            player.isInHangarShipRoom = w[1] == "ship";
            player.isUnderwater = w[1] == "water";
            GameScene.Roof.SetActive(w[1] == "roof");
            break;
        case "look":
            // Forward is normalized on set; (0, 0.8, 0.6) already has length 1 and tilts about 53
            // degrees above level.
            eyes.forward = w[1] switch
            {
                "up" => new Vector3(0f, 0.8f, 0.6f),
                "down" => new Vector3(0f, -0.8f, 0.6f),
                "ahead" => new Vector3(0f, 0f, 1f),
                _ => throw new ArgumentException(w[1]),
            };
            break;
        case "sprint": player.isSprinting = OnOff(w[1]); break;
        case "valve":
            if (w[1] == "burst") GameScene.Valve.BurstValve();
            else if (w[1] == "fix") GameScene.Valve.FixValve();
            else throw new ArgumentException(w[1]);
            break;
        case "damage": player.DamagePlayer(int.Parse(w[1]), Parse<CauseOfDeath>(w[2])); break;
        case "hurt-other":
            var other = GameScene.OtherPlayer;
            // The other player's camera is first put w[3] metres along the local view; for
            // example, "hurt-other 30 Mauling 2" hurts it 2 m ahead.
            other.cameraContainerTransform.position = Ahead(float.Parse(w[3]));
            other.DamagePlayer(int.Parse(w[1]), Parse<CauseOfDeath>(w[2]));
            break;
        case "hit-enemy":
            GameScene.Enemy.eye.position = Ahead(float.Parse(w[1]));
            GameScene.Enemy.HitEnemy();
            break;
        case "revive": StartOfRound.Instance.ReviveDeadPlayers(); break;
        case "new-day": TimeOfDay.Instance.OnDayChanged(); break;
        case "new-quota": TimeOfDay.Instance.SyncNewProfitQuotaClientRpc(200); break;
        // Guarded cases are tried in order, so without --weatherregistry these labels catch modded
        // and effects before the cases below.
        case "modded" when !weatherRegistry:
        case "effects" when !weatherRegistry:
            Console.WriteLine(w[0] + ": start with --weatherregistry");
            break;
        case "modded":
            UnityEngine.Object.Destroy(effectObject);
            effectObject = null;
            // "none" clears the weather, and a weather given without a particle count gets no
            // effect object.
            var weather = w[1] == "none" ? null : new Weather(w[1]);
            if (weather != null && w.Length > 2)
            {
                // The weather's rain: one particle system holding that many particles.
                effectObject = new GameObject(w[1] + " effect");
                var rain = new GameObject("Rain", typeof(ParticleSystem));
                rain.transform.SetParent(effectObject.transform);
                rain.GetComponent<ParticleSystem>().particleCount = int.Parse(w[2]);
                weather.Effect = new ImprovedWeatherEffect { EffectObject = effectObject };
            }
            WeatherManager.CurrentWeather = weather;
            break;
        case "effects":
            // Takes names joined by commas with no spaces, such as Rainy,Foggy; any words after
            // w[1] are ignored.
            WeatherManager.CurrentEffectTypes = w[1] == "none" ? new() : w[1].Split(',').Select(Parse<LevelWeatherType>).ToList();
            break;
        case "frames":
            // Each frame steps 1/60 s, so "frames 60" is one second. The frame log is cleared
            // every frame, so show lists only the last frame's draws.
            int frames = int.Parse(w[1]);
            for (int i = 0; i < frames; i++) Engine.Frame(1f / 60f);
            break;
        case "show": Show(); break;
        default: return false;
    }
    return true;
}

void Show()
{
    Console.WriteLine($"player: health {player.health}{(player.isPlayerDead ? ", dead" : "")}");
    var visor = Visor.Instance;
    if (visor == null) Console.WriteLine("visor: none");
    else
    {
        Console.WriteLine($"visor: under {visor.transform.parent.name}, crack level {VolumeManager.instance.stack.GetComponent<VisorCrack>().crackLevel.value}");
        foreach (var pair in visor.VisorRainStates)
            Console.WriteLine($"  rain on {pair.Key.name}: intensity {pair.Value.Intensity}, forward {pair.Value.Forward}");
    }
    var glass = VisorWeatherState.Instance;
    Console.WriteLine($"glass: flakes {glass.GpuCount}, water {glass.HasWater}, frost {glass.Frost:0.###}, fog {glass.Fog:0.###}, breath {glass.Breath:0.###}");
    foreach (var group in Engine.FrameLog.GroupBy(d => d.Camera))
    {
        Console.WriteLine("draws on " + (group.Key ? group.Key.name : "no camera") + ":");
        foreach (var draw in group) Console.WriteLine("  " + draw);
    }
}

Vector3 Ahead(float metres) => eyes.position + eyes.forward * metres;

static bool OnOff(string s) => s == "on" || (s == "off" ? false : throw new ArgumentException(s));

// Names match case-insensitively, and IsDefined rejects numbers that have no member: "1" gives
// Rainy, but "9" fails.
static T Parse<T>(string s) where T : struct, Enum =>
    Enum.TryParse(s, true, out T value) && Enum.IsDefined(value) ? value : throw new ArgumentException(s);
