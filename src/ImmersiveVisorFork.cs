/*
 * Simulates snow, frost, mist and breath on the local player's visor each frame and hands the
 * flake data to a shader. VisorWeatherState.Update drives everything: it first polls
 * ModdedWeather, then works out whether the camera is outside, under cover, in rain or in snow. It
 * spawns and ages flakes, packs them into the shared Gpu array with GpuCount, and eases Frost, Fog
 * and Breath toward targets. ForkWater.DrawHeights later uploads that array and draws one quad per
 * flake with a shader that ForkAssets.Load must have loaded. ForkNoise supplies tiling noise
 * textures built on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace Pelriza.ImmersiveVisor
{
    /// <summary>
    /// Static holder for the three shaders, read by other classes once Load has run.
    /// </summary>
    public static class ForkAssets
    {
        public static Shader BlurShader;
        public static Shader FlakesShader;
        public static Shader WeatherShader;

        /// <summary>
        /// True only when all three loads succeeded; a partial bundle can leave some shaders set
        /// while this stays false.
        /// </summary>
        public static bool Loaded => BlurShader != null && FlakesShader != null && WeatherShader != null;

        public static void Load(string bundlePath)
        {
            // On a missing file or failed load the fields keep their previous values, which are
            // null if Load never succeeded.
            if (!File.Exists(bundlePath))
            {
                Plugin.Log.LogWarning("ImmersiveVisorFork bundle not found: " + bundlePath);
                return;
            }

            var bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Plugin.Log.LogError("Could not load ImmersiveVisorFork bundle: " + bundlePath);
                return;
            }

            // LoadAsset returns null for a path not in the bundle, which State then reports as
            // MISSING in the log line below.
            BlurShader = bundle.LoadAsset<Shader>("Assets/ImmersiveVisorFork/Shaders/VisorForkBlur.shader");
            FlakesShader = bundle.LoadAsset<Shader>("Assets/ImmersiveVisorFork/Shaders/VisorForkFlakes.shader");
            WeatherShader = bundle.LoadAsset<Shader>("Assets/ImmersiveVisorFork/Shaders/VisorForkWeather.shader");
            Plugin.Log.LogInfo($"ImmersiveVisorFork bundle loaded. Blur: {State(BlurShader)}, Flakes: {State(FlakesShader)}, Weather: {State(WeatherShader)}");
        }

        /// <summary>
        /// Log label only: null gives MISSING, a shader this GPU can't run gives NOT SUPPORTED.
        /// </summary>
        static string State(Shader s) => s == null ? "MISSING" : (s.isSupported ? "OK" : "NOT SUPPORTED");
    }

    /// Small tiling noise textures the game doesn't have, made in code at three scales.
    public static class ForkNoise
    {
        static Texture2D hi;
        static Texture2D mid;
        static Texture2D lo;
        /// <summary>
        /// Built lazily on first access and cached; Unity's bool test on a destroyed texture is
        /// false, so it would be rebuilt. A fixed seed gives the same pattern each time on a given
        /// runtime.
        /// </summary>
        public static Texture2D Hi => hi ? hi : (hi = Make(11, 256, 1.2f));
        public static Texture2D Mid => mid ? mid : (mid = Make(23, 128, 2f));
        public static Texture2D Lo => lo ? lo : (lo = Make(37, 128, 4.5f));

        /// <summary>
        /// Fills white noise, blurs it with a separable Gaussian that wraps at the edges, stretches
        /// the result to 0..255, and stores it as a linear, repeating, single-channel texture.
        /// </summary>
        static Texture2D Make(int seed, int size, float sigma)
        {
            var rng = new System.Random(seed);
            float[] v = new float[size * size];
            for (int i = 0; i < v.Length; i++) v[i] = (float)rng.NextDouble();

            // blur it, so it wraps and barely repeats
            int radius = Mathf.CeilToInt(sigma * 3f);
            float[] kernel = new float[radius * 2 + 1];
            float sum = 0f;
            for (int i = -radius; i <= radius; i++)
            {
                kernel[i + radius] = Mathf.Exp(-(i * i) / (2f * sigma * sigma));
                sum += kernel[i + radius];
            }
            // Normalising makes the weights sum to 1, so the blur keeps the noise's mean.
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;

            // Horizontal pass into tmp, then a vertical pass writes back into v while tracking the
            // min and max for the stretch.
            float[] tmp = new float[v.Length];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The double modulo wraps negative offsets: x=0, i=-4, size=256 gives (-4 %
                    // 256 + 256) % 256 = 252, so the left edge blends with the right and the tile
                    // has no seam.
                    float acc = 0f;
                    for (int i = -radius; i <= radius; i++)
                        acc += v[y * size + (((x + i) % size + size) % size)] * kernel[i + radius];
                    tmp[y * size + x] = acc;
                }
            float mn = float.MaxValue, mx = float.MinValue;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float acc = 0f;
                    for (int i = -radius; i <= radius; i++)
                        acc += tmp[(((y + i) % size + size) % size) * size + x] * kernel[i + radius];
                    v[y * size + x] = acc;
                    if (acc < mn) mn = acc;
                    if (acc > mx) mx = acc;
                }

            var tex = new Texture2D(size, size, TextureFormat.R8, false, linear: true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "ImmersiveVisorForkNoise" + seed,
            };
            var data = new byte[v.Length];
            // Rescales so the darkest texel becomes 0 and the brightest 255; the clamp keeps
            // rounding inside the byte range.
            for (int i = 0; i < v.Length; i++)
                data[i] = (byte)Mathf.Clamp(Mathf.RoundToInt((v[i] - mn) / (mx - mn) * 255f), 0, 255);
            // R8 is one byte per texel, so size*size bytes fill the single mip level exactly.
            tex.LoadRawTextureData(data);
            // Uploads to the GPU and drops the CPU-side copy, so the texture can't be read back
            // afterwards.
            tex.Apply(false, true);
            // Survives scene loads so the cached fields above stay valid.
            Object.DontDestroyOnLoad(tex);
            return tex;
        }
    }

    /// <summary>
    /// Draws each flake's water layer into a caller-supplied render target through a
    /// caller-supplied command buffer.
    /// </summary>
    public static class ForkWater
    {
        public const float FlipY = 1f;
        public const float HeightGain = 1.6f;

        static Material mat;
        static ComputeBuffer buffer;
        static MaterialPropertyBlock block;

        /// <summary>
        /// Needs a live VisorWeatherState that found water this frame and a loaded flakes shader.
        /// </summary>
        public static bool HasWater =>
            VisorWeatherState.Instance != null && VisorWeatherState.Instance.HasWater && ForkAssets.FlakesShader != null;

        public static void DrawHeights(CommandBuffer cmd, RenderTexture target)
        {
            if (!HasWater) return;
            var state = VisorWeatherState.Instance;
            // Material, buffer and property block are created once and reused. The buffer holds
            // MaxFlakes entries with a stride of FlakeGpu's marshalled size: 16 floats, so 64
            // bytes.
            if (mat == null) mat = new Material(ForkAssets.FlakesShader);
            if (buffer == null) buffer = new ComputeBuffer(VisorWeatherState.MaxFlakes, System.Runtime.InteropServices.Marshal.SizeOf<VisorWeatherState.FlakeGpu>(), ComputeBufferType.Structured);
            if (block == null) block = new MaterialPropertyBlock();

            int count = state.GpuCount;
            // Nothing is drawn when no flakes are packed.
            if (count <= 0) return;
            // Uploads only the entries filled this frame; later slots of Gpu may hold stale data.
            buffer.SetData(state.Gpu, 0, 0, count);

            // The block is reused across calls, so it is cleared before the properties are set
            // again.
            block.Clear();
            block.SetBuffer("_Flakes", buffer);
            block.SetVector("_ScreenPx", new Vector4(target.width, target.height, 0f, 0f));
            block.SetFloat("_Lens", 0.55f);
            block.SetFloat("_SnowSoft", 0.25f);
            block.SetFloat("_FlipY", FlipY);
            block.SetFloat("_OwnWater", 0f);
            block.SetFloat("_HeightGain", HeightGain);
            block.SetTexture("_NoiseHi", ForkNoise.Hi);

            cmd.SetRenderTarget(target);
            // Uses shader pass 2 with six vertices per instance, two triangles, and one instance
            // per flake, reading flake data from _Flakes.
            cmd.DrawProcedural(Matrix4x4.identity, mat, 2, MeshTopology.Triangles, 6, count, block);
        }
    }

    /// WeatherRegistry compat: twice a second, ask it what's going on.
    public static class ModdedWeather
    {
        /// <summary>
        /// searched makes the reflection lookup run once. broken is set by any exception in Update
        /// and turns the compat off for the rest of the session.
        /// </summary>
        static bool searched, broken;
        static System.Reflection.MethodInfo getCurrentWeather;  // WeatherManager.GetCurrentLevelWeather()
        static System.Reflection.PropertyInfo currentEffectTypes; // WeatherManager.CurrentEffectTypes (vanilla ids)
        static System.Reflection.PropertyInfo weatherName;      // object.Name
        static System.Reflection.FieldInfo weatherEffect;       // object.Effect
        static System.Reflection.FieldInfo effectObject;        // object.EffectObject
        static System.Reflection.FieldInfo worldObject;         // object.WorldObject

        static float timer;
        /// <summary>
        /// The rain effect's particle systems, cached when the weather changes and rechecked at
        /// most every 3 s.
        /// </summary>
        static ParticleSystem[] rainParts = System.Array.Empty<ParticleSystem>();
        static object lastWeather;
        static GameObject rainObject;
        static float lookTimer;
        /// <summary>
        /// Lower-cased, trimmed weather names from the config lists.
        /// </summary>
        static HashSet<string> namesRain = new HashSet<string>(), namesSnow = new HashSet<string>(), namesHeavy = new HashSet<string>(), namesFog = new HashSet<string>();
        /// <summary>
        /// Raw config strings last parsed, compared so the sets are rebuilt only when the text
        /// changes.
        /// </summary>
        static string listRain, listSnow, listHeavy, listFog;
        public static bool Rain { get; private set; }
        public static bool Snow { get; private set; }
        public static bool HeavySnow { get; private set; }
        public static bool Fog { get; private set; }

        /// <summary>
        /// Runs at most every half second. All four flags are cleared first on each poll and then
        /// rebuilt, so they stay false whenever WeatherRegistry is absent or broken.
        /// </summary>
        public static void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // The timer is reset to 0.5 rather than topped up, so one long frame still gives only
            // one poll.
            timer = 0.5f;

            Rain = Snow = HeavySnow = Fog = false;
            if (broken || !Find()) return;

            try
            {
                ParseLists();
                object cur = getCurrentWeather.Invoke(null, null);
                string name = cur != null ? weatherName.GetValue(cur, null) as string : null;
                if (!string.IsNullOrEmpty(name))
                {
                    // Normalised the same way as the config names, so " Blizzard " matches an
                    // entry written as "blizzard".
                    string key = name.Trim().ToLowerInvariant();
                    if (namesRain.Contains(key))
                    {
                        // Less often for a weather we already have: it won't change until the weather does.
                        lookTimer -= 0.5f;
                        // The effect object is re-resolved when the weather object changes by
                        // reference, or when the cached object is gone or out of a valid scene and
                        // 3 s of rain polls, six of them, have passed.
                        if (cur != lastWeather || (lookTimer <= 0f && (rainObject == null || !rainObject.scene.IsValid())))
                        {
                            lastWeather = cur;
                            lookTimer = 3f;
                            rainObject = OwnRainObject(cur);
                            rainParts = rainObject != null ? rainObject.GetComponentsInChildren<ParticleSystem>(true) : System.Array.Empty<ParticleSystem>();
                        }
                        // Rain is on only while that weather's effect shows falling particles; see
                        // RainFalling.
                        Rain = RainFalling();
                    }
                    // A heavy-snow name also counts as snow.
                    HeavySnow = namesHeavy.Contains(key);
                    Snow = HeavySnow || namesSnow.Contains(key);
                    Fog = namesFog.Contains(key);
                }

                // normal weather builds its effects out of the vanilla rain/fog parts
                if (currentEffectTypes != null && currentEffectTypes.GetValue(null, null) is System.Collections.IEnumerable types)
                    foreach (LevelWeatherType t in types)
                    {
                        // Each item is cast to LevelWeatherType. Rainy, Stormy and Flooded all
                        // count as rain here, as they do in VisorWeatherState.
                        if (t == LevelWeatherType.Rainy || t == LevelWeatherType.Stormy || t == LevelWeatherType.Flooded) Rain = true;
                        else if (t == LevelWeatherType.Foggy) Fog = true;
                    }
            }
            catch (Exception e)
            {
                // From here on Find is never called again and every poll leaves the flags false.
                broken = true;
                Rain = Snow = HeavySnow = Fog = false;
                Plugin.Log.LogWarning("[WeatherRegistry compat] turned off: " + e);
            }
        }

        /// <summary>
        /// Finds the WeatherRegistry assembly among the loaded BepInEx plugins and resolves its
        /// members. Only the current-weather method and the Name property are required; the effect
        /// fields may stay null.
        /// </summary>
        static bool Find()
        {
            if (searched) return getCurrentWeather != null;
            searched = true;
            try
            {
                System.Reflection.Assembly asm = null;
                foreach (var p in Chainloader.PluginInfos.Values)
                    if (p.Instance != null && p.Instance.GetType().Assembly.GetName().Name == "WeatherRegistry") { asm = p.Instance.GetType().Assembly; break; }
                if (asm == null) return false;

                var manager = asm.GetType("WeatherRegistry.WeatherManager");
                var weather = asm.GetType("WeatherRegistry.Weather");
                var improved = asm.GetType("WeatherRegistry.ImprovedWeatherEffect");
                const System.Reflection.BindingFlags pub = System.Reflection.BindingFlags.Public;
                if (manager != null)
                    getCurrentWeather = manager.GetMethod("GetCurrentLevelWeather",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null);
                if (manager != null)
                    currentEffectTypes = manager.GetProperty("CurrentEffectTypes", pub | System.Reflection.BindingFlags.Static);
                if (weather != null)
                    weatherName = weather.GetProperty("Name", pub | System.Reflection.BindingFlags.Instance);
                if (weather != null)
                    weatherEffect = weather.GetField("Effect", pub | System.Reflection.BindingFlags.Instance);
                if (improved != null)
                    effectObject = improved.GetField("EffectObject", pub | System.Reflection.BindingFlags.Instance);
                if (improved != null)
                    worldObject = improved.GetField("WorldObject", pub | System.Reflection.BindingFlags.Instance);

                // Clearing getCurrentWeather makes every later Find call return false without
                // searching again.
                if (getCurrentWeather == null || weatherName == null)
                {
                    getCurrentWeather = null;
                    Plugin.Log.LogWarning("[WeatherRegistry compat] WeatherRegistry found, but its weather lookup is missing. Modded weathers won't show on the visor.");
                    return false;
                }

                Plugin.Log.LogInfo("[WeatherRegistry compat] modded weathers can show on the visor.");
                return true;
            }
            catch (Exception e)
            {
                getCurrentWeather = null;
                Plugin.Log.LogWarning("[WeatherRegistry compat] could not hook up: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// String != compares contents, so a list is re-parsed only when its config text changes.
        /// </summary>
        static void ParseLists()
        {
            if (listRain != Config.VisorConfig.RainWeatherNames) { listRain = Config.VisorConfig.RainWeatherNames; namesRain = Names(listRain); }
            if (listSnow != Config.VisorConfig.SnowWeatherNames) { listSnow = Config.VisorConfig.SnowWeatherNames; namesSnow = Names(listSnow); }
            if (listHeavy != Config.VisorConfig.HeavySnowWeatherNames) { listHeavy = Config.VisorConfig.HeavySnowWeatherNames; namesHeavy = Names(listHeavy); }
            if (listFog != Config.VisorConfig.FogWeatherNames) { listFog = Config.VisorConfig.FogWeatherNames; namesFog = Names(listFog); }
        }

        /// <summary>
        /// Splits on commas and drops blanks: "Rainy, Blizzard,,  " becomes {"rainy", "blizzard"};
        /// a null or empty list gives an empty set.
        /// </summary>
        static HashSet<string> Names(string list)
        {
            var set = new HashSet<string>();
            if (string.IsNullOrEmpty(list)) return set;
            foreach (string part in list.Split(','))
            {
                string t = part.Trim().ToLowerInvariant();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// Checks EffectObject first, then WorldObject, and returns the first one that has at least
        /// one particle system, inactive ones included.
        /// </summary>
        static GameObject OwnRainObject(object weather)
        {
            object effect = weather != null && weatherEffect != null ? weatherEffect.GetValue(weather) : null;
            if (effect == null) return null;
            foreach (var f in new[] { effectObject, worldObject })
            {
                var go = f != null ? f.GetValue(effect) as GameObject : null;
                if (go != null && go.GetComponentsInChildren<ParticleSystem>(true).Length > 0) return go;
            }
            return null;
        }

        /// <summary>
        /// With no effect object to check, rain is assumed to be falling. An inactive object means
        /// no rain; otherwise rain is falling if any active particle system currently has live
        /// particles.
        /// </summary>
        static bool RainFalling()
        {
            if (rainObject == null || !rainObject.scene.IsValid()) return true;
            if (!rainObject.activeInHierarchy) return false;
            for (int i = 0; i < rainParts.Length; i++)
            {
                var part = rainParts[i];
                if (part != null && part.gameObject.activeInHierarchy && part.particleCount > 0) return true;
            }
            return false;
        }
    }

    /// The state behind the visor shader: snowflakes, frost, fog and breath on the glass.
    public class VisorWeatherState : MonoBehaviour
    {
        /// <summary>
        /// Caps the flake list, the Gpu array and ForkWater's compute buffer alike.
        /// </summary>
        public const int MaxFlakes = 256;
        public static VisorWeatherState Instance;

        /// <summary>
        /// CPU-side flake; its life runs through three back-to-back phases of stick, melt and dry,
        /// measured on age.
        /// </summary>
        private class Flake
        {
            public float x, y;          // 0..1, on the screen
            public float r;             // diameter, px (at 1080p)
            public float age;           // seconds on the visor
            public float stick;         // seconds on the glass before it melts
            public float melt;          // melting, water on the glass
            public float dry;           // wet patch, no water
            public float seed;
            public bool slide;          // big ones run a bit
            public Vector3 amp, phase;
        }

        /// <summary>
        /// Packed 64-byte layout uploaded as-is; pad brings it to 16 floats, and field order must
        /// match the shader's struct.
        /// </summary>
        public struct FlakeGpu
        {
            public Vector2 pos;   // uv, on the render texture
            public float r;       // diameter, px (1080p)
            public float pop;     // starts a bit bigger, then settles
            public float s;       // 0..1, how much there is
            public float w;       // 0..1, water layer
            public float slide;   // 0..1, big flakes run
            public float seed;
            public Vector3 amp;
            public Vector3 phase;
            public Vector2 pad;
        }

        private readonly List<Flake> flakes = new List<Flake>();
        /// <summary>
        /// Rewritten from index 0 up to GpuCount each Update.
        /// </summary>
        public readonly FlakeGpu[] Gpu = new FlakeGpu[MaxFlakes];
        public int GpuCount;

        public float Frost;     // the ice
        public float Fog;       // the mist
        public float Breath;    // breath on the glass
        public float FogTime;   // ticks on while the mask is up
        public bool HasWater;

        float time, breathTime, roofTimer;
        bool underRoof;
        /// <summary>
        /// The first gust can start only after 20 s of snowing, because GustFactor runs only while
        /// snowing.
        /// </summary>
        float gustWait = 20f, gustLeft, gustLength = 1f;
        float valveTimer;
        SteamValveHazard[] valves = Array.Empty<SteamValveHazard>();
        float exposure;
        Vector3 lastPos;
        bool haveLastPos;
        /// <summary>
        /// Harmony field refs that read the game's private valve flags.
        /// </summary>
        static readonly AccessTools.FieldRef<SteamValveHazard, bool> ValveBurst = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBurst");
        static readonly AccessTools.FieldRef<SteamValveHazard, bool> ValveRepaired = AccessTools.FieldRefAccess<SteamValveHazard, bool>("valveHasBeenRepaired");

    /// <summary>
    /// The small thresholds treat values eased almost to zero as off.
    /// </summary>
    public bool HasEffect => GpuCount > 0 || Frost > 0.001f || Fog > 0.001f || Breath > 0.001f;

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Hermite smoothstep: Smooth(0, 0.12, 0.06) gives t = 0.5 and 0.25 * 2 = 0.5; x outside the
    /// edges clamps to 0 or 1.
    /// </summary>
    static float Smooth(float e0, float e1, float x)
    {
        float t = Mathf.Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Leaves timers, time and FogTime as they are.
    /// </summary>
    void Clear()
    {
        flakes.Clear();
        exposure = 0f;
        GpuCount = 0;
        HasWater = false;
        Frost = Fog = Breath = 0f;
    }

    void Update()
    {
        // Polled first so the modded flags are fresh for this frame's checks.
        ModdedWeather.Update();
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || StartOfRound.Instance == null) { Clear(); return; }
        // Death also drops the last position so the first speed sample after respawn is 0.
        if (player.isPlayerDead) { Clear(); haveLastPos = false; return; }

        float dt = Time.deltaTime;
        time += dt;
        FogTime += dt;

        var cam = player.gameplayCamera;
        var pos = cam.transform.position;
        // Camera speed in units per second; 0 on the first frame after a reset.
        float speed = haveLastPos && dt > 0f ? (pos - lastPos).magnitude / dt : 0f;
        if (speed > 30f) speed = 0f; // a respawn jump, not movement
        lastPos = pos;
        haveLastPos = true;

        var currentLevel = StartOfRound.Instance.currentLevel;
        // Inside the facility, in the ship room or during the ship phase counts as indoors.
        bool outside = !player.isInsideFactory && !player.isInHangarShipRoom && !StartOfRound.Instance.inShipPhase;
        roofTimer -= dt;
        // Every 0.25 s, a ray 100 units straight up against layer 8 only decides whether the
        // player is under cover.
        if (roofTimer <= 0f) { roofTimer = 0.25f; underRoof = Physics.Linecast(pos, pos + Vector3.up * 100f, 1 << 8, QueryTriggerInteraction.Ignore); }

        var weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        bool outdoorRain = weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Stormy || weather == LevelWeatherType.Flooded || ModdedWeather.Rain;
        bool open = outside && !underRoof && !player.isUnderwater;
        bool wet = outdoorRain && open;
        // && binds tighter than ||, so this is (level exists and has snow footprints) or modded
        // snow.
        bool snowOutside = currentLevel != null && currentLevel.levelIncludesSnowFootprints || ModdedWeather.Snow;
        // Rain wins over snow: a rainy snowy level spawns no flakes.
        bool snowing = Config.VisorConfig.SnowShow && snowOutside && open && !outdoorRain;

        // Standing in the snow builds up exposure; leaving it wears off faster.
        if (snowing) exposure += ModdedWeather.HeavySnow ? dt * 2f : dt;
        else exposure = Mathf.Max(0f, exposure - dt * 3f);
        // Maps exposure onto 0..1 over SnowHeavyTime seconds, at least 0.5: with 10 s and 5 s of
        // exposure, t = 0.5 and heavy = 0.5.
        float heavy = Smooth(0f, Mathf.Max(0.5f, Config.VisorConfig.SnowHeavyTime), exposure);

        // snowflakes
        if (snowing)
        {
            // Looking level (forward.y 0) gives 0.55 + 0.65 * 0.35 ≈ 0.78; looking up gives 1.2;
            // looking down past -0.35 gives 0.55. Moving at 6 or more adds 0.4.
            float tilt = 0.55f + 0.65f * Mathf.Clamp01(cam.transform.forward.y + 0.35f) + Mathf.Clamp01(speed / 6f) * 0.4f;
            // Adding a random 0..1 before flooring rounds stochastically, so the average rate
            // holds at any frame rate: 5.44 per second at dt 0.016 gives 0.087, so one flake on
            // about 9% of frames.
            int spawn = Mathf.FloorToInt(7f * Mathf.Max(0f, Config.VisorConfig.SnowAmount) * tilt
                * (1f + (Mathf.Max(1f, Config.VisorConfig.SnowHeavyMultiplier) - 1f) * heavy) * GustFactor(dt) * dt + UnityEngine.Random.value);
            for (int i = 0; i < spawn && flakes.Count < MaxFlakes; i++) Spawn();
        }

        float aspect = cam.aspect > 0.1f ? cam.aspect : 16f / 9f;
        int gpu = 0;
        bool anyWater = false;
        // Rain makes flakes age three times as fast, so they melt off sooner.
        float aging = wet ? 3f : 1f;
        // Walks backwards so RemoveAt doesn't skip the next flake.
        for (int i = flakes.Count - 1; i >= 0; i--)
        {
            var f = flakes[i];
            f.age += dt * aging;
            float a = f.age;
            if (a > f.stick + f.melt + f.dry) { flakes.RemoveAt(i); continue; }

            // With stick 2, melt 2 and dry 3, the rim fades from 2 to 4 s, water rises from 2 to
            // 3.6 s and falls from 4 to 7 s, and the flake is removed after 7 s.
            float fade = Smooth(0f, 0.12f, a);                       // a moment to melt into the glass
            float rim = 1f - Smooth(f.stick, f.stick + f.melt, a);   // the border that melts off first
            float water = Smooth(f.stick, f.stick + f.melt * 0.8f, a)
                        * (1f - Smooth(f.stick + f.melt, f.stick + f.melt + f.dry, a));
            float drift = 0f;
            // Sliding starts at 60% of the melt and speeds up: 1 s later the drift is 9 px.
            if (f.slide && a > f.stick + f.melt * 0.6f) drift = Mathf.Pow(a - f.stick - f.melt * 0.6f, 1.5f) * 9f;

            if (gpu < MaxFlakes)
            {
                var g = new FlakeGpu();
                // Drift is in 1080p pixels; 9 px becomes 9 / 960 * 1.78 ≈ 0.017 in uv, and the
                // shader's _FlipY decides the direction.
                g.pos = new Vector2(f.x, f.y + drift / 960f * aspect);
                g.r = f.r;
                // 1.18 at spawn, easing to 1 by 0.18 s.
                g.pop = 1f + 0.18f * (1f - Smooth(0f, 0.18f, a));  // the growth: bigger at first
                g.s = fade * rim;
                g.w = water;
                if (water > 0.001f) anyWater = true;
                g.slide = f.slide ? 1f : 0f;
                g.seed = f.seed;
                g.amp = f.amp;
                g.phase = f.phase;
                g.pad = Vector2.zero;
                Gpu[gpu++] = g;
            }
        }
        GpuCount = gpu;
        // True when any packed flake has a water layer; ForkWater.HasWater reads this.
        HasWater = anyWater;

        // frost
        if (Config.VisorConfig.FrostShow && snowing && heavy > 0.5f)
        {
            float maxFrost = Mathf.Clamp01(Config.VisorConfig.FrostMax);
            Frost = Mathf.MoveTowards(Frost, maxFrost, dt * maxFrost / Mathf.Max(1f, Config.VisorConfig.FrostBuildTime));
        }
        else Frost = Mathf.MoveTowards(Frost, 0f, dt / (wet ? 4f : (outside && snowOutside) ? 30f : 12f));

        // fog
        float fogTarget = 0f;
        // The target is the strongest source: fog weather while outside, or a burst, unrepaired
        // steam valve within 5 units, full FogSteam at 0 and half at 5 (0.75 at 2.5).
        if (Config.VisorConfig.FogShow)
        {
            if ((outside && TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Foggy) || (outside && ModdedWeather.Fog))
                fogTarget = Mathf.Clamp01(Config.VisorConfig.FogWeather);
            if (player.isInsideFactory)
            {
                valveTimer -= dt;
                // Valves are rescanned once a second while inside, since a scene-wide search is
                // costly.
                if (valveTimer <= 0f) { valveTimer = 1f; valves = UnityEngine.Object.FindObjectsOfType<SteamValveHazard>(); }
                for (int i = 0; i < valves.Length; i++)
                {
                    SteamValveHazard valve = valves[i];
                    if (valve == null || !ValveBurst(valve) || ValveRepaired(valve)) continue;
                    float d = Vector3.Distance(valve.transform.position, pos);
                    if (d < 5f) fogTarget = Mathf.Max(fogTarget, Mathf.Clamp01(Config.VisorConfig.FogSteam) * (1f - d / 5f * 0.5f));
                }
            }
        }
        float fogRate;
        // Rates are per unit of fog: FogInTime seconds to go 0 to 1 while rising, FogOutTime while
        // falling.
        if (fogTarget > Fog) fogRate = 1f / Mathf.Max(0.1f, Config.VisorConfig.FogInTime);
        else
        {
            fogRate = 1f / Mathf.Max(0.1f, Config.VisorConfig.FogOutTime);
            if (player.isInHangarShipRoom) fogRate *= Mathf.Max(0.1f, Config.VisorConfig.FogShipClear);
            // Clamped to 0.1..1, so sprinting can keep or lower the clear rate but never raise it.
            if (player.isSprinting) fogRate *= Mathf.Clamp(Config.VisorConfig.FogSprintClear, 0.1f, 1f);
        }
        Fog = Mathf.MoveTowards(Fog, fogTarget, fogRate * dt);

        // breath (every 3.2 s, 1.6 s running)
        if (Config.VisorConfig.BreathShow && snowOutside && !player.isInsideFactory && !player.isInHangarShipRoom && !player.isUnderwater)
        {
            float cycle = player.isSprinting ? 1.6f : 3.2f;
            breathTime += dt;
            // Phase 0..1 within the cycle: a rise over the first 8% and a fall until 60%, then
            // nothing. With 3.2 s it peaks at 0.26 s and is gone by 1.92 s.
            float t = (breathTime % cycle) / cycle;
            Breath = Smooth(0f, 0.08f, t) * (1f - Smooth(0.08f, 0.6f, t)) * Mathf.Clamp01(Config.VisorConfig.BreathStrength);
        }
        else Breath = Mathf.MoveTowards(Breath, 0f, dt * 2f);
    }

    // some snow, then a lot for a few seconds, over and over
    float GustFactor(float dt)
    {
        // Between gusts it waits 15..35 s, counted only while called, then runs a 4..7 s gust.
        // Mid-gust (u 0.5) the factor is 1 + 1.6 = 2.6, easing in over the first quarter and out
        // over the last 30%.
        if (!Config.VisorConfig.SnowGusts) { gustLeft = 0f; return 1f; }
        if (gustLeft > 0f)
        {
            gustLeft -= dt;
            float u = 1f - gustLeft / gustLength;
            return 1f + 1.6f * Smooth(0f, 0.25f, u) * (1f - Smooth(0.7f, 1f, u));
        }
        gustWait -= dt;
        if (gustWait <= 0f) { gustLength = UnityEngine.Random.Range(4f, 7f); gustLeft = gustLength; gustWait = UnityEngine.Random.Range(15f, 35f); }
        return 1f;
    }

    void Spawn()
    {
        // 15% of flakes are big, 1.7 times the size: 15.3..28.9 px at SnowFlakeSize 1. Only flakes
        // over 22 px can slide, so at that size small ones never do.
        bool big = UnityEngine.Random.value < 0.15f;
        var f = new Flake();
        f.x = UnityEngine.Random.Range(0.02f, 0.98f);
        f.y = UnityEngine.Random.Range(0.02f, 0.98f);
        f.r = UnityEngine.Random.Range(9f, 17f) * (big ? 1.7f : 1f) * Mathf.Max(0.1f, Config.VisorConfig.SnowFlakeSize);
        f.age = 0f;
        // Distance from the screen centre sets edge: 0 at the centre gives 0.33, so centre flakes
        // stick and melt sooner; x 0.9, y 0.5 gives ex 0.64, Smooth 1, edge 1.
        float ex = (f.x - 0.5f) * 1.6f, ey = f.y - 0.5f; // a rough aspect stretch
        float edge = Mathf.Lerp(0.33f, 1f, Smooth(0.12f, 0.42f, Mathf.Sqrt(ex * ex + ey * ey)));
        f.stick = UnityEngine.Random.Range(1.6f, 3.2f) * Mathf.Max(0.05f, Config.VisorConfig.SnowStickTime) * edge;
        f.melt = UnityEngine.Random.Range(1.4f, 2.4f) * Mathf.Max(0.05f, Config.VisorConfig.SnowMeltTime) * Mathf.Lerp(0.6f, 1f, edge);
        f.dry = UnityEngine.Random.Range(2.5f, 4.5f) * Mathf.Max(0.05f, Config.VisorConfig.SnowMeltTime);
        f.slide = f.r > 22f && UnityEngine.Random.value < 0.7f;
        f.amp = new Vector3(UnityEngine.Random.Range(0.06f, 0.16f), UnityEngine.Random.Range(0.06f, 0.16f), UnityEngine.Random.Range(0.06f, 0.16f));
        f.phase = new Vector3(UnityEngine.Random.Range(0f, 6.2832f), UnityEngine.Random.Range(0f, 6.2832f), UnityEngine.Random.Range(0f, 6.2832f));
        // Integer Range excludes the max, so the seed is 0..99999, stored as a float.
        f.seed = UnityEngine.Random.Range(0, 100000);
        flakes.Add(f);
    }
}
}
