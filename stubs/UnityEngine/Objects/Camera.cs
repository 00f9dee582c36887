// Stand-in for the engine: Camera projection from its transform and field of view; rendering draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1,
        DeferredShading = 3,
    }

    public enum StereoTargetEyeMask
    {
        None = 0,
        Both = 3,
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_all = new List<Camera>();

        private readonly List<(CameraEvent, CommandBuffer)> m_buffers = new List<(CameraEvent, CommandBuffer)>();
        private Matrix4x4? m_projection;
        private Matrix4x4? m_worldToCamera;
        private float? m_aspect;

        public Camera()
        {
            s_all.Add(this);
        }

        internal override void OnStandInDestroyed()
        {
            s_all.Remove(this);
        }

        public delegate void CameraCallback(Camera cam);

        /// <summary>Raised for each camera the frame loop renders, before culling.</summary>
        public static event CameraCallback onPreCull;

        /// <summary>Raised for each camera the frame loop renders, after it has rendered.</summary>
        public static event CameraCallback onPostRender;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in s_all)
                {
                    if (c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }
        public Matrix4x4 cullingMatrix { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => m_aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_aspect = value;
        }

        /// <summary>Perspective from fieldOfView, aspect and clip planes unless set explicitly.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => m_projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => m_projection = value;
        }

        /// <summary>World to view space: camera at the origin looking down -Z (from the transform unless set).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_worldToCamera.HasValue) return m_worldToCamera.Value;
                Matrix4x4 cameraToWorld = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * cameraToWorld.inverse;
            }
            set => m_worldToCamera = value;
        }

        /// <summary>Screen pixels (origin bottom left) and, in z, the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-6f;
            return new Vector3(
                (clip.x / w * 0.5f + 0.5f) * pixelWidth,
                (clip.y / w * 0.5f + 0.5f) * pixelHeight,
                -view.z);
        }

        /// <summary>The ray from the near plane through a screen pixel.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = pixelWidth > 0 ? pos.x / pixelWidth * 2f - 1f : 0f;
            float ny = pixelHeight > 0 ? pos.y / pixelHeight * 2f - 1f : 0f;
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(nx, ny, -1f));
            Vector3 far = inv.MultiplyPoint(new Vector3(nx, ny, 1f));
            return new Ray(near, far - near);
        }

        /// <summary>The projection with its near plane replaced by clipPlane (given in view space).</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 q = p.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            Vector4 c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            p.m20 = c.x - p.m30;
            p.m21 = c.y - p.m31;
            p.m22 = c.z - p.m32;
            p.m23 = c.w - p.m33;
            return p;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_buffers.Remove((evt, buffer));

        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer)
        {
            targetTexture = colorBuffer.Owner;
        }

        /// <summary>Renders (nothing is drawn): pre-cull event, attached command buffers, post-render event.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            foreach ((CameraEvent _, CommandBuffer buffer) in m_buffers.ToArray()) buffer.Execute();
            onPostRender?.Invoke(this);
        }

        /// <summary>The frame loop renders every enabled camera in depth order.</summary>
        internal static void RenderAll()
        {
            List<Camera> cameras = s_all.FindAll(c => c && c.isActiveAndEnabled);
            cameras.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (Camera c in cameras)
            {
                if (c) c.Render();
            }
        }
    }
}
