// Stand-in for UnityEngine.Camera (the engine can't be had here): real perspective and orthographic
// projection over the screen size the host sets (or the target texture's); nothing is drawn. The
// camera looks along its forward axis, y up, as the engine's does.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        [SerializeField] private float m_FieldOfView = 60.0f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5.0f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private float m_FarClipPlane = 1000.0f;
        [SerializeField] private Rect m_Rect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
        [SerializeField] private RenderTexture m_TargetTexture;

        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = value; }
        }

        public bool orthographic
        {
            get { return m_Orthographic; }
            set { m_Orthographic = value; }
        }

        public float orthographicSize
        {
            get { return m_OrthographicSize; }
            set { m_OrthographicSize = value; }
        }

        public float nearClipPlane
        {
            get { return m_NearClipPlane; }
            set { m_NearClipPlane = value; }
        }

        public float farClipPlane
        {
            get { return m_FarClipPlane; }
            set { m_FarClipPlane = value; }
        }

        // The viewport, in fractions of the screen.
        public Rect rect
        {
            get { return m_Rect; }
            set { m_Rect = value; }
        }

        // Per layer, the distance past which its objects aren't drawn (0: the far clip plane).
        public float[] layerCullDistances { get; set; } = new float[32];

        public RenderTexture targetTexture
        {
            get { return m_TargetTexture; }
            set { m_TargetTexture = value; }
        }

        private Vector2 TargetSize
        {
            get { return m_TargetTexture != null ? new Vector2(m_TargetTexture.width, m_TargetTexture.height) : new Vector2(Screen.width, Screen.height); }
        }

        public Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize;
                return new Rect(m_Rect.x * size.x, m_Rect.y * size.y, m_Rect.width * size.x, m_Rect.height * size.y);
            }
        }

        public int pixelWidth
        {
            get { return (int)pixelRect.width; }
        }

        public int pixelHeight
        {
            get { return (int)pixelRect.height; }
        }

        public float aspect
        {
            get { return pixelRect.height > 0.0f ? pixelRect.width / pixelRect.height : 1.0f; }
        }

        // Half the view's height and width at one unit in front of the camera (at any distance when
        // orthographic).
        private Vector2 HalfExtents
        {
            get
            {
                float halfHeight = m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                return new Vector2(halfHeight * aspect, halfHeight);
            }
        }

        private Matrix4x4 CameraToWorld
        {
            get { return Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one); }
        }

        // x and y from 0 to 1 across the viewport, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = CameraToWorld.inverse.MultiplyPoint3x4(position);
            Vector2 half = HalfExtents;
            float depth = m_Orthographic ? 1.0f : local.z;
            return new Vector3(0.5f + 0.5f * local.x / (half.x * depth), 0.5f + 0.5f * local.y / (half.y * depth), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            Rect pixels = pixelRect;
            return new Vector3(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height, viewport.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents;
            float depth = m_Orthographic ? 1.0f : position.z;
            Vector3 local = new Vector3((position.x * 2.0f - 1.0f) * half.x * depth, (position.y * 2.0f - 1.0f) * half.y * depth, position.z);
            return CameraToWorld.MultiplyPoint3x4(local);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect pixels = pixelRect;
            return ViewportToWorldPoint(new Vector3((position.x - pixels.x) / pixels.width, (position.y - pixels.y) / pixels.height, position.z));
        }

        // From the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(position.x, position.y, m_NearClipPlane));
            Vector3 far = ScreenToWorldPoint(new Vector3(position.x, position.y, m_NearClipPlane + 1.0f));
            return new Ray(near, far - near);
        }
    }
}
