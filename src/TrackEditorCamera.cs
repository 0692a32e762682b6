/*
 * Drives the editor camera from a small view state (position, look direction, up vector, orbit
 * target and orbit distance). RefreshView copies that state onto the transform. RotateTo, Zoom,
 * Pan and MoveTo rewrite the state at once. StartRotateTo, StartMoveTo and StartMoveAlong instead
 * record a start and an end, and Update interpolates between them each frame, firing the stored
 * per-frame and end callbacks and OnViewTransitionEnd when done. After the scene renders, a flat
 * line grid is drawn on the ground plane with immediate-mode GL.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Vectrosity;


public class TrackEditorCamera : MonoBehaviour
{
	public enum EViewType
	{
		Flat,
		Orthogonal,
		TrackFollow
	}

	public enum EProjectionType
	{
		Perspective,
		Orthonormal
	}

	public delegate void OnViewTransitionEvent();

	[Tooltip("The position to place the camera at by default")]
	[SerializeField]
	[FormerlySerializedAs("m_position")]
	private Vector3 m_defaultPosition = Vector3.zero;

	[Tooltip("The direction to point the camera towards by default - if zero, Default Target will be used instead")]
	[SerializeField]
	private Vector3 m_defaultDirection = Vector3.zero;

	[Tooltip("The target to point the camera at by default - if Default Direction is not zero, it will be used instead of this")]
	[SerializeField]
	[FormerlySerializedAs("m_target")]
	private Vector3 m_defaultTarget = Vector3.zero;

	[Tooltip("The up vector to use by default")]
	[FormerlySerializedAs("m_normal")]
	[SerializeField]
	private Vector3 m_defaultNormal = Vector3.up;

	[Header("Camera positioning")]
	[SerializeField]
	private EViewType m_viewType;

	[Header("Camera movement")]
	[SerializeField]
	[Range(0.1f, 10f)]
	private float m_viewTransitionLength = 1f;

	[SerializeField]
	private AnimationCurve m_viewTransitionCurve;

	/// <summary>
	/// Orbit centre: RotateTo, Zoom and the rotate transition place the camera m_distance back from
	/// this point along m_viewDir.
	/// </summary>
	private Vector3 m_viewTarget = Vector3.zero;

	private Vector3 m_viewPos = Vector3.zero;

	/// <summary>
	/// The m_src* and m_target* fields hold the two ends of a timed transition; StartRotateTo sets
	/// them and Update reads them each frame.
	/// </summary>
	private Vector3 m_srcViewPos = Vector3.zero;

	private Vector3 m_targetViewPos = Vector3.zero;

	private Vector3 m_viewDir = Vector3.down;

	private Vector3 m_srcViewDir = Vector3.zero;

	private Vector3 m_targetViewDir = Vector3.zero;

	private Vector3 m_upDir = Vector3.zero;

	private Vector3 m_srcUpDir = Vector3.zero;

	private Vector3 m_targetUpDir = Vector3.zero;

	private Vector3 m_srcRotationCenter = Vector3.zero;

	private Vector3 m_targetRotationCenter = Vector3.zero;

	private Camera m_camera;

	private bool m_moveToRequested;

	private float m_moveToTime;

	private OnViewTransitionEvent m_moveToEvent;

	private OnViewTransitionEvent m_moveToEndEvent;

	private bool m_rotateToRequested;

	private float m_rotateToTime;

	private bool m_moveAlongRequested;

	private OnViewTransitionEvent m_moveAlongEvent;

	private OnViewTransitionEvent m_moveAlongEndEvent;

	/// <summary>
	/// Spline and elapsed seconds for StartMoveAlong; Update eases the elapsed value with
	/// SmoothStep, so a run lasts about one second whatever the spline's length.
	/// </summary>
	private Bezier m_splineToFollow;

	private float m_currentSplineTime;

	/// <summary>
	/// x is the distance along the spline direction and y the height along its normal;
	/// StartMoveAlong sets it from the default position minus the default target.
	/// </summary>
	private Vector2 m_moveAlongOffset = Vector2.up;

	/// <summary>
	/// Orbit distance from m_viewTarget; Zoom keeps it at 10 or more, and ZoomValue returns it.
	/// </summary>
	private float m_distance;

	private float m_srcDistance;

	private float m_targetDistance;

	[Header("Ground grid")]
	[SerializeField]
	private Material m_gridMaterial;

	[SerializeField]
	private int m_gridSide = 64;

	[SerializeField]
	private int m_gridStep = 1;

	[SerializeField]
	private float m_yOffset;

	public EViewType ViewType
	{
		get
		{
			return m_viewType;
		}
	}

	public int GridCellSize
	{
		get
		{
			return m_gridStep;
		}
	}

	public Camera Camera
	{
		get
		{
			return m_camera;
		}
	}

	public bool IsTransitionning
	{
		get
		{
			return m_moveToRequested || m_rotateToRequested || m_moveAlongRequested;
		}
	}

	/// <summary>
	/// Measured from the real transform, so it can differ from ZoomValue after Transform or MoveTo
	/// move the camera without updating m_distance.
	/// </summary>
	public float DistanceToTarget
	{
		get
		{
			return Vector3.Distance(base.transform.position, m_viewTarget);
		}
	}

	public float ZoomValue
	{
		get
		{
			return m_distance;
		}
	}

	public TrackEditorGrid Grid { get; set; }

	public event OnViewTransitionEvent OnViewTransitionBegin;

	public event OnViewTransitionEvent OnViewTransitionEnd;

	private void Awake()
	{
		m_camera = GetComponent<Camera>();
		m_viewTarget = m_defaultTarget;
		m_viewPos = m_defaultPosition;
		// With no default direction the camera looks from the default position toward the default
		// target; the orbit distance comes from the same two points.
		m_viewDir = ((m_defaultDirection != Vector3.zero) ? m_defaultDirection : (m_defaultTarget - m_defaultPosition));
		m_upDir = m_defaultNormal;
		m_distance = Vector3.Distance(m_viewTarget, m_viewPos);
		RefreshView();
	}

	private void Update()
	{
		if (m_moveToRequested)
		{
			// Time.fixedTime advances in fixed-update steps, so inside Update elapsed grows in
			// those steps rather than every frame.
			float elapsed = Time.fixedTime - m_moveToTime;
			if (elapsed < m_viewTransitionLength)
			{
				// Normalised time in 0..1 is reshaped by the curve, so the curve sets the easing;
				// 0.5 s into a 1 s transition evaluates the curve at 0.5.
				float t = m_viewTransitionCurve.Evaluate(elapsed / m_viewTransitionLength);
				m_viewPos = Vector3.Lerp(m_srcViewPos, m_targetViewPos, t);
				m_viewDir = ((m_defaultDirection != Vector3.zero) ? m_defaultDirection : (m_defaultTarget - m_defaultPosition));
				m_upDir = Vector3.Lerp(m_srcUpDir, m_targetUpDir, t);
				RefreshView();
				m_viewTarget = m_viewPos + (m_defaultTarget - m_defaultPosition);
				if (m_moveToEvent != null)
				{
					m_moveToEvent();
				}
			}
			else
			{
				m_moveToRequested = false;
				if (m_moveToEndEvent != null)
				{
					m_moveToEndEvent();
				}
				if (this.OnViewTransitionEnd != null)
				{
					this.OnViewTransitionEnd();
				}
			}
		}
		if (m_rotateToRequested)
		{
			float elapsed = Time.fixedTime - m_rotateToTime;
			if (elapsed < m_viewTransitionLength)
			{
				float t2 = m_viewTransitionCurve.Evaluate(elapsed / m_viewTransitionLength);
				// Both offsets are flattened onto the plane normal to the up vector, so the slerp
				// swings the camera sideways around the moving centre; the start height is added
				// back below.
				Vector3 from = Vector3.ProjectOnPlane(m_srcViewPos - m_srcRotationCenter, m_upDir);
				Vector3 to = Vector3.ProjectOnPlane(m_targetViewPos - m_targetRotationCenter, m_upDir);
				Vector3 a = Vector3.Slerp(from, to, t2);
				m_viewTarget = Vector3.Lerp(m_srcRotationCenter, m_targetRotationCenter, t2);
				// The look direction is the negated horizontal offset plus the start's vertical
				// offset, so the camera keeps its starting elevation while it orbits.
				m_viewDir = -(a + Vector3.up * (m_srcViewPos - m_srcRotationCenter).y).normalized;
				m_distance = Mathf.Lerp(m_srcDistance, m_targetDistance, t2);
				// Position is derived last, so distance and centre interpolate independently of
				// the swing.
				m_viewPos = m_viewTarget - m_viewDir * m_distance;
				m_upDir = Vector3.Lerp(m_srcUpDir, m_targetUpDir, t2);
				RefreshView();
				if (m_moveToEvent != null)
				{
					m_moveToEvent();
				}
			}
			else
			{
				m_rotateToRequested = false;
				if (m_moveToEndEvent != null)
				{
					m_moveToEndEvent();
				}
				if (this.OnViewTransitionEnd != null)
				{
					this.OnViewTransitionEnd();
				}
			}
		}
		if (!m_moveAlongRequested)
		{
			return;
		}
		// SmoothStep clamps to 0..1, so on the frame after the counter passes 1 the camera sits
		// exactly at the spline's end.
		float time = Mathf.SmoothStep(0f, 1f, m_currentSplineTime);
		m_viewDir = m_splineToFollow.GetDirection(time).normalized;
		m_upDir = m_splineToFollow.GetNormal(time).normalized;
		m_viewPos = m_splineToFollow.GetPoint(time) + m_viewDir * m_moveAlongOffset.x + m_upDir * m_moveAlongOffset.y;
		m_viewTarget = m_splineToFollow.GetPoint(time);
		RefreshView();
		// The counter grows by frame time, so at 60 fps it passes 1 after about 61 frames; on that
		// frame only the end callbacks fire.
		if (m_currentSplineTime > 1f)
		{
			m_moveAlongRequested = false;
			if (m_moveAlongEndEvent != null)
			{
				m_moveAlongEndEvent();
			}
			if (this.OnViewTransitionEnd != null)
			{
				this.OnViewTransitionEnd();
			}
		}
		else
		{
			m_currentSplineTime += Time.deltaTime;
			if (m_moveAlongEvent != null)
			{
				m_moveAlongEvent();
			}
		}
	}

	private void OnEnable()
	{
		VectorLine.SetCamera3D(m_camera);
	}

	private void OnPostRender()
	{
		m_gridMaterial.SetPass(0);
		GL.Begin(GL.LINES);
		// The grid is centred on the origin: with side 64 it spans -32..32 on X and Z, and with
		// step 1 the loop emits 65 lines in each direction, two vertices per line.
		float gridMinX = -(m_gridSide >> 1);
		float gridMinZ = gridMinX;
		for (float offset = 0f; offset <= m_gridSide; offset += m_gridStep)
		{
			GL.Vertex3(gridMinX + offset, m_yOffset, gridMinZ);
			GL.Vertex3(gridMinX + offset, m_yOffset, gridMinZ + m_gridSide);
			GL.Vertex3(gridMinX, m_yOffset, gridMinZ + offset);
			GL.Vertex3(gridMinX + m_gridSide, m_yOffset, gridMinZ + offset);
		}
		GL.End();
	}

	public void Transform(Vector3 pos, Vector3 dir, Vector3 up)
	{
		m_viewPos = pos;
		m_viewDir = dir;
		m_upDir = up;
		RefreshView();
	}

	/// <summary>
	/// Forwards to StartRotateTo with the stored target direction, so a move uses the same orbit
	/// interpolation in Update and the same callback fields.
	/// </summary>
	public void StartMoveTo(Vector3 newTarget, OnViewTransitionEvent beginEvent = null, OnViewTransitionEvent transitionEvent = null, OnViewTransitionEvent endEvent = null, float distance = -1f)
	{
		StartRotateTo(newTarget, m_targetViewDir, beginEvent, transitionEvent, endEvent, distance);
	}

	public void StartRotateTo(Vector3 newTarget, Vector3 newDir, OnViewTransitionEvent beginEvent = null, OnViewTransitionEvent transitionEvent = null, OnViewTransitionEvent endEvent = null, float distance = -1f)
	{
		// A non-positive distance keeps the current orbit distance.
		if (distance <= 0f)
		{
			distance = m_distance;
		}
		// The current state becomes the start; a second call mid-transition restarts from wherever
		// the camera is at that moment.
		m_srcViewPos = m_viewPos;
		m_srcViewDir = m_viewDir;
		m_srcUpDir = m_upDir;
		m_srcDistance = m_distance;
		m_targetViewPos = newTarget - m_viewDir.normalized * m_distance;
		m_targetViewDir = m_viewDir;
		m_targetUpDir = m_upDir;
		m_targetDistance = distance;
		m_srcRotationCenter = m_viewTarget;
		m_targetRotationCenter = newTarget;
		m_rotateToRequested = true;
		// The start time is taken from fixedTime to match the elapsed calculation in Update.
		m_rotateToTime = Time.fixedTime;
		if (beginEvent != null)
		{
			beginEvent();
		}
		if (this.OnViewTransitionBegin != null)
		{
			this.OnViewTransitionBegin();
		}
		// Per-frame and end callbacks are stored after the begin callbacks run, replacing those of
		// any earlier transition.
		m_moveToEvent = transitionEvent;
		m_moveToEndEvent = endEvent;
	}

	public void RotateTo(Vector3 newTarget, Vector3 newDir)
	{
		m_viewDir = newDir.normalized;
		m_viewTarget = newTarget;
		m_viewPos = m_viewTarget - m_viewDir * m_distance;
		RefreshView();
	}

	public void Zoom(float value)
	{
		// Distance never drops below 10: at distance 12, Zoom(-5) gives 10, not 7.
		m_distance = Mathf.Max(10f, m_distance + value);
		m_viewPos = m_viewTarget - m_viewDir * m_distance;
		RefreshView();
	}

	public void RotateAroundTarget_Horizontal(float angle)
	{
		RotateTo(m_viewTarget, Quaternion.AngleAxis(angle, m_upDir) * m_viewDir);
	}

	public void RotateAroundTarget_Vertical(float angle)
	{
		// Pitch turns about the camera's current right axis.
		Vector3 rotatedDir = Quaternion.AngleAxis(angle, Camera.transform.right) * m_viewDir;
		float upAlignment = Mathf.Abs(Vector3.Dot(rotatedDir.normalized, m_upDir.normalized));
		// Refuses a step that would leave the direction within about 8 degrees of the up axis
		// (|cos| above 0.99), where the look rotation would become degenerate.
		if (!(upAlignment > 0.99f))
		{
			RotateTo(m_viewTarget, rotatedDir);
		}
	}

	public void Pan(float amount, Vector3 dir)
	{
		// dir is in camera-local space; the target shifts by the same world offset, so later
		// orbits pivot around the moved point.
		dir = base.transform.TransformDirection(dir) * amount;
		Transform(m_viewPos + dir, m_viewDir, m_upDir);
		m_viewTarget += dir;
	}

	public void MoveTo(Vector3 newTarget, Vector3 newDir, bool preserveOffset)
	{
		// Default offset from target to camera. Default position (-20,10,0) and target zero give
		// (-20,10,0); with preserveOffset that becomes 20 units back along newDir and 10 up,
		// otherwise about 22.4 units straight back along newDir.
		Vector3 offset = m_defaultPosition - m_defaultTarget;
		if (newDir != Vector3.zero)
		{
			if (preserveOffset)
			{
				offset = newDir.normalized * offset.x + m_upDir.normalized * offset.y;
			}
			else
			{
				offset = -newDir.normalized * offset.magnitude;
			}
		}
		// A zero newDir keeps the current direction and the raw default offset.
		Transform(newTarget + offset, (newDir != Vector3.zero) ? newDir.normalized : m_viewDir, m_upDir);
		m_viewTarget = newTarget;
	}

	public void StartMoveAlong(Bezier spline, OnViewTransitionEvent beginEvent = null, OnViewTransitionEvent transitionEvent = null, OnViewTransitionEvent endEvent = null)
	{
		m_moveAlongRequested = true;
		m_splineToFollow = spline;
		m_currentSplineTime = 0f;
		// Only the x and y of the default offset are used; z is dropped.
		m_moveAlongOffset = new Vector2(m_defaultPosition.x - m_defaultTarget.x, m_defaultPosition.y - m_defaultTarget.y);
		// The target starts at the last control point; Update replaces it each frame with the
		// current spline point.
		m_viewTarget = spline.GetControlPoint(spline.ControlPointCount - 1);
		if (beginEvent != null)
		{
			beginEvent();
		}
		if (this.OnViewTransitionBegin != null)
		{
			this.OnViewTransitionBegin();
		}
		m_moveAlongEvent = transitionEvent;
		m_moveAlongEndEvent = endEvent;
	}

	public void LookAt(Vector3 target)
	{
		base.transform.LookAt(target);
	}

	/// <summary>
	/// Every change of view state ends here; the direction and up vector must not be parallel.
	/// </summary>
	private void RefreshView()
	{
		base.transform.position = m_viewPos;
		base.transform.rotation = Quaternion.LookRotation(m_viewDir.normalized, m_upDir.normalized);
	}
}
