// Stand-in for Unity's engine core (Camera, Light, Renderer kinds, Animator): the engine draws nothing; Camera.Render raises onPreCull/onPostRender.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>
        /// Only onPreCull and onPostRender are raised in this stub, in that order; onPreRender is
        /// never raised here, unlike Unity, where Camera.Render also raises it between the two.
        /// </summary>
        public void Render()
        {
            var prev = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPostRender?.Invoke(this);
            }
            finally { current = prev; }
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public partial class Renderer : Component
    {
        Material _mat;
        bool _owned;
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; }
        public Bounds bounds
        {
            get
            {
                var t = transform; var sz = Vector3.Scale(t.lossyScale, localBounds.size);
                return new Bounds(t.TransformPoint(localBounds.center), new Vector3(Math.Abs(sz.x), Math.Abs(sz.y), Math.Abs(sz.z)));
            }
        }
        public Material sharedMaterial { get => _mat; set { _mat = value; _owned = false; } }
        public Material material
        {
            get
            {
                if (!_owned && _mat != null) { _mat = new Material(_mat) { name = _mat.name + " (Instance)" }; _owned = true; }
                return _mat;
            }
            set => sharedMaterial = value;
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54 }

    public partial class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        /// <summary>
        /// isHuman is fixed at false and GetBoneTransform always gives null in this stub, unlike
        /// Unity, where an Animator with a humanoid avatar reports true and returns the bone's
        /// Transform.
        /// </summary>
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
