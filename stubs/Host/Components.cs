// Stand-in for Unity's scene components (UnityEngine): camera, meshes, particles and box
// colliders, with a segment test against the boxes for Physics.Linecast.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;

        public float aspect => targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;

        /// A perspective projection: x and y run 0..1 across the view, z is the depth in metres.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var forward = transform.forward;
            var right = Vector3.Cross(Vector3.up, forward).normalized;
            if (right.magnitude < 0.5f) right = new Vector3(1f, 0f, 0f);
            var up = Vector3.Cross(forward, right);
            var rel = position - transform.position;
            float depth = Vector3.Dot(rel, forward);
            float tan = (float)System.Math.Tan(fieldOfView * System.Math.PI / 360.0);
            return new Vector3(0.5f + 0.5f * Vector3.Dot(rel, right) / (depth * tan * aspect), 0.5f + 0.5f * Vector3.Dot(rel, up) / (depth * tan), depth);
        }
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[1];

        public Material material { get => shared[0]; set => shared[0] = value; }

        /// Like the engine, reading gives a copy: only an assigned array changes the renderer.
        public Material[] materials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        /// Set by the host: how many particles are alive.
        public int particleCount { get; set; }
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public enum QueryTriggerInteraction { Ignore }

    public static class Physics
    {
        /// True when the segment from start to end passes through a box on a masked layer.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var center = box.transform.position + box.center;
                float enter = 0f, leave = 1f;
                for (int i = 0; i < 3 && enter <= leave; i++)
                {
                    float d = end[i] - start[i], min = center[i] - box.size[i] / 2f, max = center[i] + box.size[i] / 2f;
                    if (System.Math.Abs(d) < 1e-6f)
                    {
                        if (start[i] < min || start[i] > max) leave = -1f;
                        continue;
                    }
                    float a = (min - start[i]) / d, b = (max - start[i]) / d;
                    enter = Mathf.Max(enter, Mathf.Min(a, b));
                    leave = Mathf.Min(leave, Mathf.Max(a, b));
                }
                if (enter <= leave) return true;
            }
            return false;
        }
    }
}
