/*
 * Simulates raindrops on the GPU and produces RainMap, a single-channel texture whose height is a
 * fixed 520 pixels scaled by a percentage. LoadAssets must run first so the constructor can clone
 * the compute shader. The constructor then allocates three textures and four buffers and binds
 * them to the kernels. Each frame a caller runs UpdateProperties, which advances two spawn timers
 * and uploads shader parameters, and then CalcRainMap, which dispatches the spawn, force and draw
 * kernels in that order. Release frees every buffer and texture and destroys the cloned shader.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;

namespace Pelriza.ImmersiveVisor.PostProcessing
{
    public class RaindropSolver
    {
        /// <summary>
        /// Scaled output height in pixels at a render scale of 100; the width follows from the
        /// screen aspect ratio.
        /// </summary>
        private const int RenderHeight = 520;
        
        /// <summary>
        /// Mirrors one element of the particle buffers: six floats in declaration order, 24 bytes
        /// as measured by Marshal.SizeOf, so field order and types must match what the kernels
        /// read.
        /// </summary>
        private struct Particle
        {
            public float2 position;
            public float2 velocity;
            public float size;
            public float lifetime;
            public Particle(float2 _position)
            {
                position = _position;
                velocity = float2.zero;
                size = 0f;
                lifetime = 0f;
            }
        }
        /// <summary>
        /// Set once by LoadAssets and shared by all solvers; each instance works on its own clone.
        /// </summary>
        private static ComputeShader computeAsset;
        
        /// <summary>
        /// Property IDs are resolved once for the type, so the per-frame uploads avoid string
        /// lookups.
        /// </summary>
        private static readonly int _bounds = Shader.PropertyToID("bounds");
        private static readonly int _particleSize = Shader.PropertyToID("particleSize");
        private static readonly int _smoothDistance = Shader.PropertyToID("smoothDistance");
        private static readonly int _timeStep = Shader.PropertyToID("timeStep");
        private static readonly int _gravity = Shader.PropertyToID("gravity");
        private static readonly int _staticTime = Shader.PropertyToID("staticTime");
        private static readonly int _dynamicTime = Shader.PropertyToID("dynamicTime");
        private static readonly int _staticLifetime = Shader.PropertyToID("staticLifetime");
        private static readonly int _lifeTimeMultiplier = Shader.PropertyToID("lifeTimeMultiplier");
            
        private readonly ComputeShader compute;
        
        /// <summary>
        /// Kernel indices are static but are filled by each constructor from that instance's clone.
        /// </summary>
        private static int spawnStaticParticlesKernel;
        private static int spawnDynamicParticlesKernel;
		private static int staticApplyExternalForceKernel;
		private static int dynamicApplyExternalForceKernel;
		private static int drawRainTexKernel;
        
        private ComputeBuffer spawnTimesStaticBuffer;
        private ComputeBuffer spawnTimesDynamicBuffer;
        private ComputeBuffer staticParticlesBuffer;
        private ComputeBuffer dynamicParticlesBuffer;
        
        /// <summary>
        /// Element counts of the static and dynamic particle and spawn-time buffers, also sent to
        /// the shader as numStatic and numDynamic.
        /// </summary>
        private const int StaticParticleCount = 384;
        private const int DynamicParticleCount = 8;
        
        public RenderInfo CurrentRenderInfo;
        public RenderTexture RainMap;
        
        private const float StaticTimerTimeStep = 1f / StaticParticleCount; // keep this scale the "same" (0.0026041667f whenever staticDropRate is 1)
        /// <summary>
        /// Spacing of the dynamic spawn times: eight slots at 0, 0.125, … 0.875.
        /// </summary>
        private const float DynamicTimerTimeStep = 0.125f;

        private RenderTexture dropMap;
        private RenderTexture trailMap;

        /// <summary>
        /// Accumulated spawn clocks, sent as staticTime and dynamicTime; SetBuffers resets both to
        /// -0.1, below the first spawn time of 0.
        /// </summary>
        private float staticTimer;
        private float dynamicTimer;
        
        /// <summary>
        /// Smoothed frame time, updated in UpdateProperties.
        /// </summary>
        private float deltaTime;
        
        /// <summary>
        /// Tracks the screen size and render scale and derives the size used for every rain texture
        /// and for the bounds parameter.
        /// </summary>
        public struct RenderInfo
        {
            private int Width;
            private int Height;
            private int Scale;
            
            public int ScaledWidth;
            public int ScaledHeight;
            
            public RenderInfo(int width, int height, int scale)
            {
                Width = width;
                Height = height;
                Scale = scale;
                
                // Example: scale 100 on 1920x1080 gives a height of ceil(520) = 520 and a width of
                // ceil(520 × 1.7778) = 925; scale 50 gives 260 by 463. The float cast keeps
                // integer division from truncating the aspect ratio.
                ScaledHeight = Mathf.CeilToInt(RenderHeight * Scale * 0.01f);
                ScaledWidth = Mathf.CeilToInt(RenderHeight * ((float)width / height) * Scale * 0.01f);
            }
            
            public bool Update(int width, int height, int scale)
            {
                // Compares the raw inputs before overwriting them, so any input change reports
                // true even if the scaled size comes out the same.
                var hasChanged = (Height != height || Width != width || Scale != scale);
                
                Width = width;
                Height = height;
                Scale = scale;
                
                ScaledHeight = Mathf.CeilToInt(RenderHeight * Scale * 0.01f);
                ScaledWidth = Mathf.CeilToInt(RenderHeight * ((float)width / height) * Scale * 0.01f);

                return hasChanged;
            }
        }
        
        /// <summary>
        /// Must run before any RaindropSolver is constructed, since the constructor clones
        /// computeAsset.
        /// </summary>
        public static void LoadAssets(AssetBundle assetBundle) => 
            computeAsset = assetBundle.LoadAsset<ComputeShader>("Assets/Scripts/PostProcessing/Raindrop/Resources/CSRaindrop.compute");

        public RaindropSolver(int scrWidth, int scrHeight, int renderScale)
        {
            // Cloning gives each solver its own parameters and bindings, so its settings do not
            // reach the shared asset or other solvers.
            compute = UnityEngine.Object.Instantiate(computeAsset);

            CurrentRenderInfo = new RenderInfo(scrWidth, scrHeight, renderScale);
            
            spawnStaticParticlesKernel = compute.FindKernel("SpawnStaticParticles");
            spawnDynamicParticlesKernel = compute.FindKernel("SpawnDynamicParticles");
            staticApplyExternalForceKernel = compute.FindKernel("StaticApplyExternalForce");
            dynamicApplyExternalForceKernel = compute.FindKernel("DynamicApplyExternalForce");
            drawRainTexKernel = compute.FindKernel("DrawRainMask");

            // Textures are bound only to the draw kernel; buffers are bound to all five kernels.
            SetRenderTextures(drawRainTexKernel);
            SetBuffers(spawnStaticParticlesKernel, spawnDynamicParticlesKernel,
                staticApplyExternalForceKernel, dynamicApplyExternalForceKernel, drawRainTexKernel);
        }
        
        /// <summary>
        /// Releases any previous drop, trail and rain textures, recreates them at the current
        /// scaled size and binds all three to each kernel passed in. Random write is enabled
        /// because compute kernels write into these textures.
        /// </summary>
        private void SetRenderTextures(params int[] kernels)
        {
            if (dropMap != null) dropMap.Release();
            
            dropMap = new RenderTexture(CurrentRenderInfo.ScaledWidth, CurrentRenderInfo.ScaledHeight, 0, RenderTextureFormat.R16);
            dropMap.enableRandomWrite = true;
            dropMap.autoGenerateMips = true;
            dropMap.useMipMap = false;
            dropMap.Create();
            
            if (trailMap != null) trailMap.Release();
            
            trailMap = new RenderTexture(CurrentRenderInfo.ScaledWidth, CurrentRenderInfo.ScaledHeight, 0, RenderTextureFormat.R16);
            trailMap.enableRandomWrite = true;
            trailMap.autoGenerateMips = true;
            trailMap.useMipMap = false;
            trailMap.Create();
            
            if (RainMap != null) RainMap.Release();
            
            RainMap = new RenderTexture(CurrentRenderInfo.ScaledWidth, CurrentRenderInfo.ScaledHeight, 0, RenderTextureFormat.R16);
            RainMap.enableRandomWrite = true;
            RainMap.autoGenerateMips = true;
            RainMap.useMipMap = false;
            RainMap.Create();
            
            for (var index = 0; index < kernels.Length; index++)
            {
                compute.SetTexture(kernels[index], "rainMap", RainMap);
                compute.SetTexture(kernels[index], "dropMap", dropMap);
                compute.SetTexture(kernels[index], "trailMap", trailMap);
            }
        }
        
        /// <summary>
        /// Builds the particle and spawn-time buffers from fresh arrays and resets both timers.
        /// </summary>
        private void SetBuffers(params int[] kernels)
        {
            var size = Marshal.SizeOf(typeof(Particle));
            
            var particlesStatic = new Particle[StaticParticleCount];
            var particlesDynamic = new Particle[DynamicParticleCount];
            
            staticTimer = -.1f;
            dynamicTimer = -.1f;
            
            var spawnTimesStatic = new float[StaticParticleCount];
            float[] spawnTimesDynamic;
            
            for (var index = 0; index < StaticParticleCount; index++)
            {
                // Static spawn times run from 0 to 383/384 in steps of 1/384. Every particle
                // starts at (-9999, -9999), outside the 0-to-bounds texture area.
                spawnTimesStatic[index] = StaticTimerTimeStep * index;
                particlesStatic[index] = new Particle(new float2(-9999, -9999));
            }

            spawnTimesDynamic = new float[DynamicParticleCount];
            for (var index = 0; index < DynamicParticleCount; index++)
            {
                spawnTimesDynamic[index] = DynamicTimerTimeStep * index;
                particlesDynamic[index] = new Particle(new float2(-9999, -9999));
            }
            
            staticParticlesBuffer = new ComputeBuffer(StaticParticleCount, size);
            staticParticlesBuffer.SetData(particlesStatic);
            
            dynamicParticlesBuffer = new ComputeBuffer(DynamicParticleCount, size);
            dynamicParticlesBuffer.SetData(particlesDynamic);
            
            spawnTimesStaticBuffer = new ComputeBuffer(StaticParticleCount, sizeof(float));
            spawnTimesStaticBuffer.SetData(spawnTimesStatic);

            spawnTimesDynamicBuffer = new ComputeBuffer(DynamicParticleCount, sizeof(float));
            spawnTimesDynamicBuffer.SetData(spawnTimesDynamic);
            
            for (var index = 0; index < kernels.Length; index++)
            {
                compute.SetBuffer(kernels[index], "staticParticles", staticParticlesBuffer);
                compute.SetBuffer(kernels[index], "dynamicParticles", dynamicParticlesBuffer);
                compute.SetBuffer(kernels[index], "spawnTimesStatic", spawnTimesStaticBuffer);
                compute.SetBuffer(kernels[index], "spawnTimesDynamic", spawnTimesDynamicBuffer);
            }
            
            // Global ints, set on the whole compute instance rather than per kernel.
            compute.SetInt("numStatic", StaticParticleCount);
            compute.SetInt("numDynamic", DynamicParticleCount);
        }
        
        /// <summary>
        /// Call once per frame before CalcRainMap. It recreates the textures on a size or scale
        /// change, gates both spawn timers on head pitch and uploads all simulation parameters.
        /// </summary>
        public void UpdateProperties(float intensity, int2 renderSize, int renderScale, float particleSize, float smoothDistance,
            int staticDropRate, int dynamicDropRate, float staticDropLifetime, float dryTime,
            float3 headForward, float travelTime)
        {
            if (CurrentRenderInfo.Update(renderSize.x, renderSize.y, renderScale))
                SetRenderTextures(drawRainTexKernel);

            // dot is the cosine between head forward and world up: 1 when looking straight up, -1
            // when looking straight down. isFacingUpwards is 0 only below -0.5 (more than 120°
            // from up). isFacingDownwards is 0 there and also above 0.8 (within about 37° of up).
            // So static spawning stops when looking steeply down, and dynamic spawning stops then
            // and also when looking steeply up.
            var dot = Vector3.Dot(Vector3.up, headForward);
            var isFacingUpwards = dot < -0.5f ? 0f : 1f;
            var isFacingDownwards = isFacingUpwards * (dot > 0.8f ? 0f : 1f);
            // While spawning is on (head not steeply down and intensity above 0) the multiplier is
            // 1; otherwise it is staticDropLifetime / dryTime, e.g. 4 / 2 = 2.
            var controlModifier = isFacingUpwards * intensity > 0f ? 1f : staticDropLifetime / dryTime;
            
            // Each timer passes one spawn-time spacing per second for each unit of intensity ×
            // rate. At rate 384 and intensity 1 the static timer crosses all 384 slots (0 to 1) in
            // one second; at rate 1 the dynamic timer moves 0.125 per second.
            staticTimer += Time.deltaTime * StaticTimerTimeStep * intensity * staticDropRate * isFacingUpwards;
            dynamicTimer += Time.deltaTime * DynamicTimerTimeStep * intensity * dynamicDropRate * isFacingDownwards;

            // Exponential smoothing: moves 10% of the way toward this frame's unscaled delta.
            deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f; 

            compute.SetFloats(_bounds, CurrentRenderInfo.ScaledWidth, CurrentRenderInfo.ScaledHeight);
            compute.SetFloat(_particleSize, particleSize);
            compute.SetFloat(_smoothDistance, smoothDistance);
            compute.SetFloat(_staticTime, staticTimer);
            compute.SetFloat(_dynamicTime, dynamicTimer);
            compute.SetFloat(_timeStep, Time.deltaTime);
            compute.SetFloat(_staticLifetime, staticDropLifetime);
            compute.SetFloat(_lifeTimeMultiplier, controlModifier);
            // Negative and proportional to the scaled height: a height of 520 and a travelTime of
            // 2 give -260.
            compute.SetFloat(_gravity, -CurrentRenderInfo.ScaledHeight / travelTime);
        }

        /// <summary>
        /// Spawn kernels run before the force kernels, and the draw kernel runs last over the
        /// dropMap's pixel grid.
        /// </summary>
        public void CalcRainMap()
        {
            ComputeDispatch(spawnStaticParticlesKernel, StaticParticleCount);
            ComputeDispatch(spawnDynamicParticlesKernel, DynamicParticleCount);
            
            ComputeDispatch(staticApplyExternalForceKernel, StaticParticleCount);
            ComputeDispatch(dynamicApplyExternalForceKernel, DynamicParticleCount);
            
            ComputeDispatch(drawRainTexKernel, dropMap);
        }
        
        public void ClearRenderTextures()
        {
            VisorPostProcessingHelper.ClearOutRenderTexture(RainMap);
            VisorPostProcessingHelper.ClearOutRenderTexture(trailMap);
            VisorPostProcessingHelper.ClearOutRenderTexture(dropMap);
        }
        
        /// <summary>
        /// Frees everything the constructor created; the solver must not be used afterwards.
        /// </summary>
        public void Release()
        {
            spawnTimesStaticBuffer.Release();
            spawnTimesDynamicBuffer.Release();
            staticParticlesBuffer.Release();
            dynamicParticlesBuffer.Release();
            dropMap.Release();
            trailMap.Release();
            RainMap.Release();
            UnityEngine.Object.Destroy(compute);
        }
        
        /// <summary>
        /// One-dimensional dispatch with ceil(length / group width) groups: 384 particles with
        /// 64-wide groups give 6 groups, and 8 particles give 1.
        /// </summary>
        private void ComputeDispatch(int kernel, int length)
        {
            var threadGroups = GetThreadGroups(kernel);
            compute.Dispatch(kernel, Mathf.CeilToInt(length / (float)threadGroups.x), 1, 1);
        }

        /// <summary>
        /// Two-dimensional dispatch that covers every pixel: a 925x520 texture with 8x8 groups
        /// needs 116 by 65 groups.
        /// </summary>
        private void ComputeDispatch(int kernel, RenderTexture texture)
        {
            var threadGroups = GetThreadGroups(kernel);
            compute.Dispatch(kernel, Mathf.CeilToInt(texture.width / (float)threadGroups.x),
                Mathf.CeilToInt(texture.height / (float)threadGroups.y), 1);
        }
        
        /// <summary>
        /// Reads the thread group size the kernel declares, so dispatch counts follow the shader
        /// without hard-coded sizes.
        /// </summary>
        private int3 GetThreadGroups(int kernel)
        {
            compute.GetKernelThreadGroupSizes(kernel, out var x, out var y, out var z);
            return new int3((int)x, (int)y, (int)z);
        }
    }
}
