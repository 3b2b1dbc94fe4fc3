/*
 * Stand-in for the render pipeline's post-processing volumes, camera data, effect renderers,
 * animators and scenes: plain holders of what the plug-in reads and switches.
 */

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    /// <summary>Holds bool parameters by hash; the host sets them with SetBool.</summary>
    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<int, bool> bools = new();

        public static int StringToHash(string name) => name.GetHashCode();
        public bool GetBool(int id) => bools.TryGetValue(id, out bool b) && b;
        public void SetBool(int id, bool value) => bools[id] = value;
    }
}

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<VolumeComponent> components { get; } = new();
    }

    public class Volume : MonoBehaviour
    {
        private VolumeProfile? instance;

        public VolumeProfile? sharedProfile { get; set; }
        public bool HasInstantiatedProfile() => instance is not null;
        public VolumeProfile? profile { get => instance ??= sharedProfile; set => instance = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Vignette : VolumeComponent { }
    public sealed class DepthOfField : VolumeComponent { }
    public sealed class MotionBlur : VolumeComponent { }
    public sealed class ChromaticAberration : VolumeComponent { }
    public sealed class LensDistortion : VolumeComponent { }
    public sealed class PaniniProjection : VolumeComponent { }
    public sealed class FilmGrain : VolumeComponent { }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform? volumeTrigger { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();

        public static void UpdateVolumeStack(this Camera camera, UniversalAdditionalCameraData cameraData) { }
    }
}

namespace UnityEngine.VFX
{
    public class VFXRenderer : Renderer { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Every GameObject starts in the one loaded scene; the host sets default for an asset.</summary>
    public struct Scene
    {
        internal int handle;
        public bool IsValid() => handle != 0;
    }
}
