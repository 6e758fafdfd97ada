// Stand-in for Unity's render pipeline core (UnityEngine.Rendering) and HDRP
// (UnityEngine.Rendering.HighDefinition): volume parameters, profiles and the volume stack,
// custom post-process components and full-screen draws, which only go to the frame log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState;

        internal abstract void SetValue(VolumeParameter other);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        internal override void SetValue(VolumeParameter other) => m_Value = ((VolumeParameter<T>)other).m_Value;
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min, max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class MinIntParameter : IntParameter
    {
        public int min;

        public MinIntParameter(int value, int min, bool overrideState = false) : base(value, overrideState) => this.min = min;

        public override int value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public sealed class VolumeComponentMenuAttribute : Attribute
    {
        public VolumeComponentMenuAttribute(string menu) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        List<VolumeParameter> found;

        /// Gathered once: a component's parameter fields are set by its initialisers only.
        internal List<VolumeParameter> parameters => found ??=
            GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .Select(f => (VolumeParameter)f.GetValue(this)).ToList();
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        /// With overrides, every parameter of the new component overrides the stack.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = CreateInstance<T>();
            foreach (var p in component.parameters) p.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new();

        public VolumeStack stack { get; } = new();
    }

    /// One component a type; each frame it takes its defaults, then every overridden parameter
    /// of the enabled global volumes.
    public sealed class VolumeStack
    {
        readonly Dictionary<Type, (VolumeComponent current, VolumeComponent defaults)> components = new();

        public T GetComponent<T>() where T : VolumeComponent => (T)GetComponent(typeof(T));

        public VolumeComponent GetComponent(Type type)
        {
            if (!components.TryGetValue(type, out var c))
                components[type] = c = ((VolumeComponent)ScriptableObject.CreateInstance(type), (VolumeComponent)ScriptableObject.CreateInstance(type));
            return c.current;
        }

        /// <summary>
        /// Local volumes, weights and priorities are ignored: overridden values replace rather than
        /// blend, and among several global volumes the last found wins, whereas Unity blends by
        /// weight in priority order.
        /// </summary>
        internal void Update()
        {
            var volumes = Object.FindObjectsOfType<Volume>().Where(v => v.enabled && v.isGlobal && v.sharedProfile).ToList();
            foreach (var pair in components)
            {
                var current = pair.Value.current.parameters;
                var defaults = pair.Value.defaults.parameters;
                for (int i = 0; i < current.Count; i++) current[i].SetValue(defaults[i]);
                foreach (var c in volumes.SelectMany(v => v.sharedProfile.components).Where(c => c.GetType() == pair.Key))
                {
                    var overrides = c.parameters;
                    for (int i = 0; i < current.Count; i++)
                        if (overrides[i].overrideState) current[i].SetValue(overrides[i]);
                }
            }
        }
    }

    public static class CoreUtils
    {
        public static void Destroy(Object obj) => Object.Destroy(obj);

        /// <summary>
        /// The command buffer is ignored: the draw is logged at once instead of being recorded as
        /// in Unity.
        /// </summary>
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RenderTexture colorBuffer, MaterialPropertyBlock properties = null, int shaderPassId = 0) =>
            FrameDraw.Log("DrawFullScreen", material, shaderPassId, colorBuffer, material.props, properties?.props);
    }

    /// A camera's colour buffer.
    public class RTHandle
    {
        internal RTHandle(string name, HDCamera camera) =>
            rt = new RenderTexture(camera.actualWidth, camera.actualHeight, 0, RenderTextureFormat.ARGBHalf) { name = name };

        public RenderTexture rt { get; }

        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public interface IPostProcessComponent
    {
        bool IsActive();
    }

    public enum CustomPostProcessInjectionPoint { BeforePostProcess, AfterPostProcess }

    public abstract class CustomPostProcessVolumeComponent : VolumeComponent
    {
        public virtual CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.AfterPostProcess;

        public virtual void Setup() { }

        public abstract void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination);

        public virtual void Cleanup() { }
    }

    public class HDCamera
    {
        internal HDCamera(Camera camera)
        {
            this.camera = camera;
            actualWidth = camera.targetTexture ? camera.targetTexture.width : Screen.width;
            actualHeight = camera.targetTexture ? camera.targetTexture.height : Screen.height;
        }

        public Camera camera { get; }
        public int actualWidth { get; }
        public int actualHeight { get; }
    }

    public static class HDUtils
    {
        public static void DrawFullScreen(CommandBuffer commandBuffer, Material material, RTHandle colorBuffer, MaterialPropertyBlock properties = null, int shaderPassId = 0) =>
            CoreUtils.DrawFullScreen(commandBuffer, material, colorBuffer, properties, shaderPassId);
    }

    /// Custom post-processes run only when their type's assembly-qualified name is listed here.
    public sealed class HDRenderPipelineGlobalSettings
    {
        public static HDRenderPipelineGlobalSettings instance { get; } = new();

        public List<string> beforePostProcessCustomPostProcesses = new();
        public List<string> afterPostProcessCustomPostProcesses = new();
    }
}
