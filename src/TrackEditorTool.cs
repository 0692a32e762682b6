/*
 * Base class for track editor tools: it wires player input to camera rotation, pan and zoom, keeps
 * the lists of selected and highlighted items, and turns screen positions into hits on selectables
 * and the grid plane. A host calls Setup first, then OnEnter when the tool becomes active, and
 * OnLeave when it stops. Unity calls Update every frame, which runs the subclass's DoUpdate unless
 * the tool is suspended or done. Every camera move runs OnCameraTransitionBegin,
 * OnCameraTransition and OnCameraTransitionEnd in that order: Begin suspends the tool and the
 * preset browser, Transition turns the icons toward the camera, and End lifts the suspension. The
 * static limits are shared by all tools and bound the positions passed to
 * ApplyGlobalLimitsConstraints.
 */
using UnityEngine;
using System.Collections.Generic;

using Rewired;

/// <summary>
/// Subclasses supply DoUpdate and GetToolName and may override the enter, leave, input and camera
/// transition hooks.
/// </summary>
public abstract class TrackEditorTool : MonoBehaviour
{
	public string ToolName { get { return GetToolName(); } }
	public bool IsDone { get; set; }
	public Player Player { get; set; }
	public TrackEditorCamera Camera { get; set; }
	/// <summary>
	/// Write-only; ChangeCamera and RefreshCamera read the stored point to choose where the camera
	/// goes.
	/// </summary>
	public TrackEditorSplinePoint CameraTarget { set { m_currentCameraTarget = value; } }
	public List<TrackEditorSelectable> SelectedItems { get { return m_selectedItems; } set { m_selectedItems = value; } }

	/// <summary>
	/// Plain copy of the grid plane's origin, direction and normal, used to move those values
	/// between tools.
	/// </summary>
	public class GridDescription
	{
		public Vector3 Origin { get; set; }
		public Vector3 Direction { get; set; }
		public Vector3 Normal { get; set; }
	}

	/// <summary>
	/// Chooses whether the gamepad camera axes rotate the camera around its target or pan it;
	/// OnToggleCameraMode switches between the two.
	/// </summary>
	public enum ECameraMode
	{
		Rotation = 0,
		Translation
	}

	/// <summary>
	/// These statics are shared by every tool. ApplyGlobalLimitsConstraints clamps height to
	/// MinHeight..MaxHeight and x and z to a square of SideLength centred on Origin.
	/// </summary>
	public static float MinHeight { get; set; }
	public static float MaxHeight { get; set; }
	public static float SideLength { get; set; }
	public static float SideRadius { get { return SideLength * 0.5f; } }
	public static Vector3 Origin { get; set; }

	public TrackEditorToolGroup NextToolGroupInstance { get; set; }

	/// <summary>
	/// Setting this also sets the same flag on every currently selected item. While it is true,
	/// Update skips DoUpdate.
	/// </summary>
	public bool Suspended
	{
		get { return m_suspended; }
		set
		{
			m_suspended = value;
			for (int i = 0; i < SelectedItems.Count; ++i)
			{
				SelectedItems[i].Suspended = value;
			}
		}
	}

	/// <summary>
	/// The getter builds a new object on each call, so changing the returned object has no effect
	/// until it is assigned back through the setter.
	/// </summary>
	public TrackEditorTool.GridDescription GridDesc
	{
		get { return new GridDescription { Origin = m_gridPlaneOrigin, Direction = m_gridPlaneDir, Normal = m_gridPlaneNormal }; }
		set { m_gridPlaneOrigin = value.Origin; m_gridPlaneDir = value.Direction; m_gridPlaneNormal = value.Normal; }
	}

	/// <summary>
	/// Height of the default grid plane. OnEnter places the grid at this height, and
	/// Get2DViewCursorWorldPos forces y to it.
	/// </summary>
	protected float m_defaultTrackHeight = 200.0f;

	protected TrackEditorSpline TrackSpline { get; set; }
	protected TrackEditorGrid Grid { get; set; }
	protected TrackEditorMainCanvas Canvas { get; set; }
	protected Vector3 m_gridPlaneNormal = Vector3.up;
	protected Vector3 m_gridPlaneDir = Vector3.left;
	protected Vector3 m_gridPlaneOrigin = Vector3.zero;
	private List<TrackEditorSelectable> m_selectedItems = new List<TrackEditorSelectable>();
	protected List<TrackEditorSelectable> HighlightedItems { get { return m_highlightedItems; } }
	private List<TrackEditorSelectable> m_highlightedItems = new List<TrackEditorSelectable>();
	protected bool OperateOnSelected { get; set; }
	protected TrackEditorPresetDatabase PresetDatabase { get; private set; }
	protected TrackEditor TrackEditor { get; private set; }
	protected bool IsHighPrecision { get { return m_highPrecision; } }
	private Vector3 m_lastCursorPos = Vector3.zero;
	/// <summary>
	/// Both masks come from Setup. The first limits selectable raycasts, the second limits grid
	/// plane raycasts.
	/// </summary>
	private LayerMask m_editorSelectablesLayerMask = 0;
	private LayerMask m_gridPlaneLayerMask = 0;

	[SerializeField]
	private TrackEditorLegendBlock m_legendPrefab;

	protected TrackEditorSplinePoint m_currentCameraTarget;
	protected GameObject m_cameraSplineObject;
	protected Bezier m_cameraSpline;

	private bool m_suspended;
	private TrackEditorLegendBlock m_legend;
	private bool m_isMouseRotatingCamera;
	private ECameraMode m_gamepadCameraMode = ECameraMode.Rotation;
	private Vector3 m_prevScreenPos = Vector3.zero;
	private bool m_highPrecision;
	/// <summary>
	/// State for GetTimedValue's repeat timing: time of the last emitted step, the current wait
	/// before the next step, and a flag that makes the next call emit at once.
	/// </summary>
	private float m_timedValueLastTimeSet;
	private float m_timedValueTimeStep;
	private bool m_timedValueForceRefresh;
	/// <summary>
	/// The first repeat waits 0.4 s and later repeats wait 0.1 s. The axis handlers also use the
	/// 0.1 value as their dead zone.
	/// </summary>
	private const float m_timedValueInitialTimeStep = 0.4f;
	private const float m_timedValueFollowUpTimeStep = 0.1f;

	/// <summary>
	/// Gamepad and keyboard rates, scaled by Time.deltaTime in GetTimedValue. For example, a
	/// rotation axis of 1 at 60 fps gives 60 * (1/60) = 1 unit per frame.
	/// </summary>
	private const float m_cameraRotationAnalogMultiplier = 60.0f;
	private const float m_cameraPanAnalogMultiplier = 80.0f;
	private const float m_cameraZoomAnalogMultiplier = 90.0f;
	private const float m_cameraPanSpeed = 50.0f;
	private const float m_cameraZoomSpeed = 80.0f;

	protected abstract void DoUpdate();
	protected abstract string GetToolName();

	protected virtual void DoOnEnter(bool isStartupTool, bool isFirstToolWithinGroup) { }
	protected virtual void DoOnLeave() { }

	/// <summary>
	/// Each handler is added on the player for the Update loop. An override that registers more
	/// handlers should also remove them in UnregisterInputs, because OnLeave and OnDestroy call
	/// only that method.
	/// </summary>
	protected virtual void RegisterInputs()
	{
		RegisterButtonInput(RewiredActions.Editor_RotateCameraHorizontal, InputActionEventType.AxisActive, OnRotateCamera_Horizontal);
		RegisterButtonInput(RewiredActions.Editor_RotateCameraVertical, InputActionEventType.AxisActive, OnRotateCamera_Vertical);
		// The same mouse action is registered twice: on press it starts drag rotation, and on
		// release it stops it. Update does the actual rotating.
		RegisterButtonInput(RewiredActions.Editor_RotateCameraWithMouse, InputActionEventType.ButtonJustPressed, OnStartRotatingCamera);
		RegisterButtonInput(RewiredActions.Editor_RotateCameraWithMouse, InputActionEventType.ButtonJustReleased, OnStopRotatingCamera);
		RegisterButtonInput(RewiredActions.Editor_PanCameraUp, InputActionEventType.ButtonPressed, OnPanCameraKeyboard_Up);
		RegisterButtonInput(RewiredActions.Editor_PanCameraDown, InputActionEventType.ButtonPressed, OnPanCameraKeyboard_Down);
		RegisterButtonInput(RewiredActions.Editor_PanCameraLeft, InputActionEventType.ButtonPressed, OnPanCameraKeyboard_Left);
		RegisterButtonInput(RewiredActions.Editor_PanCameraRight, InputActionEventType.ButtonPressed, OnPanCameraKeyboard_Right);
		RegisterButtonInput(RewiredActions.Editor_ZoomIn, InputActionEventType.AxisActive, OnZoomIn);
		RegisterButtonInput(RewiredActions.Editor_ZoomOut, InputActionEventType.AxisActive, OnZoomOut);
		RegisterButtonInput(RewiredActions.Editor_ZoomWithMouse, InputActionEventType.AxisActive, OnZoomWithMouse);
		RegisterButtonInput(RewiredActions.Editor_ToggleCameraMode, InputActionEventType.ButtonJustShortPressed, OnToggleCameraMode);
		// High precision stays on only while the button is held. GetTimedValue reads it to switch
		// from fixed steps to smooth per-frame values.
		RegisterButtonInput(RewiredActions.Editor_HighPrecision, InputActionEventType.ButtonJustPressed, OnEnableHighPrecision);
		RegisterButtonInput(RewiredActions.Editor_HighPrecision, InputActionEventType.ButtonJustReleased, OnDisableHighPrecision);
	}

	protected virtual void UnregisterInputs()
	{
		UnregisterButtonInput(OnRotateCamera_Horizontal);
		UnregisterButtonInput(OnRotateCamera_Vertical);
		UnregisterButtonInput(OnStartRotatingCamera);
		UnregisterButtonInput(OnStopRotatingCamera);
		UnregisterButtonInput(OnPanCameraKeyboard_Up);
		UnregisterButtonInput(OnPanCameraKeyboard_Down);
		UnregisterButtonInput(OnPanCameraKeyboard_Left);
		UnregisterButtonInput(OnPanCameraKeyboard_Right);
		UnregisterButtonInput(OnZoomIn);
		UnregisterButtonInput(OnZoomOut);
		UnregisterButtonInput(OnZoomWithMouse);
		UnregisterButtonInput(OnToggleCameraMode);
		UnregisterButtonInput(OnEnableHighPrecision);
		UnregisterButtonInput(OnDisableHighPrecision);
	}

	private void OnDestroy()
	{
		UnregisterInputs();
	}

	/// <summary>
	/// Must run before OnEnter, because OnEnter, Update and the input handlers use Player,
	/// TrackSpline, Camera, Grid and Canvas without null checks.
	/// </summary>
	public void Setup(Player player, TrackEditorSpline trackSpline, TrackEditorCamera camera, TrackEditorGrid grid, float trackHeight,
		LayerMask editorSelectablesLayerMask, LayerMask gridPlaneLayerMask, TrackEditorMainCanvas canvas, TrackEditorPresetDatabase presetDb, 
		TrackEditor trackEditor)
	{
		Player = player;
		TrackSpline = trackSpline;
		Camera = camera;
		m_defaultTrackHeight = trackHeight;
		m_editorSelectablesLayerMask = editorSelectablesLayerMask;
		m_gridPlaneLayerMask = gridPlaneLayerMask;
		Canvas = canvas;
		Grid = grid;
		PresetDatabase = presetDb;
		TrackEditor = trackEditor;
	}

	public void OnEnter(bool isStartupTool, bool isFirstToolWithinGroup)
	{
		// A missing member is only logged. OnEnter carries on and would then fail at the first use
		// of that member.
		if (Player == null || TrackSpline == null || Camera == null)
		{
			Debug.LogError("Invalid member in tool!");
		}

		RegisterInputs();

		ShowLegend(true);

		// Clears the UI focus so that no UI control keeps receiving input meant for the tool.
		UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);

		// Puts the grid at the default track height with an unrotated, level orientation.
		Grid.Transform(Vector3.zero + Vector3.up * m_defaultTrackHeight, Quaternion.LookRotation(Vector3.forward, Vector3.up));

		IsDone = false;

		// A child object holding a QuadraticBezier. In TrackFollow view, RefreshCamera copies a
		// piece of the track into it so the camera can travel along that piece.
		m_cameraSplineObject = new GameObject();
		m_cameraSplineObject.name = "3DTool_CameraSplineObject";
		m_cameraSplineObject.transform.parent = this.transform;
		m_cameraSplineObject.transform.position = Vector3.zero;
		m_cameraSpline = m_cameraSplineObject.AddComponent<QuadraticBezier>();

		// The subclass hook runs last, after inputs, legend, grid and camera spline are ready.
		this.DoOnEnter(isStartupTool, isFirstToolWithinGroup);
	}

	public void OnLeave()
	{
		// Clears selection first, while the tool's lists still hold their items. Inputs are
		// removed last, so the subclass's DoOnLeave still runs with them registered.
		ClearManipulated();
		ShowLegend(false);
		DoOnLeave();
		UnregisterInputs();
	}

	public void Update()
	{
		if (!Suspended && !IsDone)
		{
			DoUpdate();
		}

		// Mouse drag rotation runs even while the tool is suspended or done, so the camera stays
		// usable.
		if (m_isMouseRotatingCamera)
		{
			Vector3 cursorPos = GetCursorScreenPos();
			Vector3 mouseDelta = cursorPos - m_prevScreenPos;
			// A squared length over 0.01 means the cursor moved more than 0.1 units.
			// m_prevScreenPos is updated only when a rotation is applied, so tiny moves add up
			// until they pass that threshold.
			if (mouseDelta.sqrMagnitude > 0.0001f * 100.0f)
			{
				// Each unit of cursor motion rotates 0.2 units. Horizontal motion is negated, so
				// for example a 10-pixel drag to the right gives a horizontal rotation of -2.
				Camera.RotateAroundTarget_Horizontal(-mouseDelta.x * 0.2f);
				Camera.RotateAroundTarget_Vertical(mouseDelta.y * 0.2f);
				OnCameraTransitionBegin();
				OnCameraTransition();
				OnCameraTransitionEnd();
				m_prevScreenPos = cursorPos;
			}
		}
	}

	protected void RegisterButtonInput(int inputId, InputActionEventType inputType, System.Action<InputActionEventData> action)
	{
		Player.AddInputEventDelegate(action, UpdateLoopType.Update, inputType, inputId);
	}

	protected void RegisterButtonInput(int inputId, InputActionEventType inputType, System.Action<InputActionEventData> action, object[] args)
	{
		Player.AddInputEventDelegate(action, UpdateLoopType.Update, inputType, inputId, args);
	}

	protected void UnregisterButtonInput(System.Action<InputActionEventData> action)
	{
		Player.RemoveInputEventDelegate(action);
	}

	/// <summary>
	/// Returns the mouse position with z set to the distance from the grid origin to the camera, so
	/// ScreenToWorldPoint maps the cursor onto roughly the grid's depth. Without a camera, it
	/// returns the last computed position.
	/// </summary>
	protected virtual Vector3 GetCursorScreenPos()
	{
		if (Camera == null)
		{
			return m_lastCursorPos;
		}

		Vector3 screenPos = Input.mousePosition;
		screenPos.z = Vector3.Distance(m_gridPlaneOrigin, Camera.transform.position);
		m_lastCursorPos = screenPos;

		return m_lastCursorPos;
	}

	/// <summary>
	/// Converts the cursor to world space and then forces y to the default track height, so the
	/// result always lies on the default plane.
	/// </summary>
	protected Vector3 Get2DViewCursorWorldPos()
	{
		m_lastCursorPos = Camera.Camera.ScreenToWorldPoint(GetCursorScreenPos());
		m_lastCursorPos.y = m_defaultTrackHeight;
		return m_lastCursorPos;
	}

	protected Vector3 GetSnappedPos(Vector3 pos)
	{
		return pos;
	}

	protected TrackEditorSelectable GetSelectableUnderCursor()
	{
		return GetSelectableUnderPos(Input.mousePosition);
	}


	/// <summary>
	/// Returns the selectable component of the first object hit on the selectables layer, or null
	/// when nothing is hit or the hit object has no such component.
	/// </summary>
	protected TrackEditorSelectable GetSelectableUnderPos(Vector3 pos)
	{
		Ray ray = Camera.Camera.ScreenPointToRay(pos);
		RaycastHit hitPoint;
		if (Physics.Raycast(ray, out hitPoint, float.MaxValue, m_editorSelectablesLayerMask))
		{
			return hitPoint.transform.gameObject.GetComponent<TrackEditorSelectable>();
		}

		return null;
	}

	/// <summary>
	/// On a miss, hitPoint is left unchanged and the method returns false.
	/// </summary>
	protected bool GetSelectableHitPointUnderPos(Vector3 pos, ref Vector3 hitPoint)
	{
		Ray ray = Camera.Camera.ScreenPointToRay(pos);
		RaycastHit hitInfo;
		if (Physics.Raycast(ray, out hitInfo, float.MaxValue, m_editorSelectablesLayerMask))
		{
			hitPoint = hitInfo.point;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Takes a screen position and, on success, replaces it with the world point where the ray
	/// meets an object whose name contains "GridPlane". If several such objects are hit, the one
	/// latest in the returned array wins. On failure, pos still holds the screen position.
	/// </summary>
	protected bool GetGridPositionUnderPos(ref Vector3 pos)
	{
		bool found = false;

		Ray raycastRay = Camera.Camera.ScreenPointToRay(pos);
		RaycastHit[] hits = Physics.RaycastAll(raycastRay, float.MaxValue, m_gridPlaneLayerMask);
		for (int i = 0; i < hits.Length; ++i)
		{
			if (hits[i].transform.gameObject.name.Contains("GridPlane"))
			{
				pos = hits[i].point;
				found = true;
			}
		}

		return found;
	}

	protected bool GetGridPositionUnderCursor(ref Vector3 pos)
	{
		pos = Input.mousePosition;

		return GetGridPositionUnderPos(ref pos);
	}

	/// <summary>
	/// The result is the world-space vector from the grid point under pos1 to the grid point under
	/// pos2. Both must hit the grid, otherwise dir is left unchanged.
	/// </summary>
	protected bool GetGridDirection(ref Vector3 dir, Vector3 pos1, Vector3 pos2)
	{
		bool found = false;

		if (GetGridPositionUnderPos(ref pos1) && GetGridPositionUnderPos(ref pos2))
		{
			dir = pos2 - pos1;
			found = true;
		}

		return found;
	}

	/// <summary>
	/// Works like GetGridPositionUnderPos but returns the surface normal. When nothing matches, the
	/// normal is zero.
	/// </summary>
	protected bool GetGridNormalUnderPos(Vector3 pos, out Vector3 normal)
	{
		bool found = false;
		normal = Vector3.zero;

		Ray raycastRay = Camera.Camera.ScreenPointToRay(pos);
		RaycastHit[] hits = Physics.RaycastAll(raycastRay, float.MaxValue, m_gridPlaneLayerMask);
		for (int i = 0; i < hits.Length; ++i)
		{
			if (hits[i].transform.gameObject.name.Contains("GridPlane"))
			{
				normal = hits[i].normal;
				found = true;
			}
		}

		return found;
	}

	protected bool GetVerticalDirection(ref Vector3 dir, Vector3 pos1, Vector3 pos2)
	{
		bool found = false;

		if (GetGridPositionUnderPos(ref pos1) && GetGridPositionUnderPos(ref pos2))
		{
			Vector3 pos1World = Camera.Camera.ScreenToWorldPoint(pos1);
			Vector3 pos2World = Camera.Camera.ScreenToWorldPoint(pos2);
			dir = pos1World - pos2World;

			//only make vertical rotations
			dir.x = 0.0f;
			dir.z = 0.0f;

			found = true;
		}

		return found;
	}

	protected void OnEnableHighPrecision(InputActionEventData inputData)
	{
		m_highPrecision = true;
	}

	protected void OnDisableHighPrecision(InputActionEventData inputData)
	{
		m_highPrecision = false;
	}

	/// <summary>
	/// Call when a repeated input starts, so the next GetTimedValue call in low precision mode
	/// emits a step at once and then waits the longer 0.4 s before repeating.
	/// </summary>
	public void StartTimedValue()
	{
		m_timedValueForceRefresh = true;
		m_timedValueTimeStep = m_timedValueInitialTimeStep;
	}

	/// <summary>
	/// Returns true with a non-zero value when a change should be applied now. If low precision is
	/// disabled or high precision is held, value is highPrecisionSpeed * deltaTime every call.
	/// Otherwise it emits lowPrecisionStep once, then again after 0.4 s, then every 0.1 s, like key
	/// repeat. A zero result returns false.
	/// </summary>
	public bool GetTimedValue(float lowPrecisionStep, float highPrecisionSpeed, bool enableLowPrecision, out float value)
	{
		bool leaveLowPrecision = false;
		value = 0.0f;

		float realtime = Time.realtimeSinceStartup;
		if (!enableLowPrecision || m_highPrecision)
		{
			// While high precision is held in a low precision capable call, the repeat timer is
			// kept fresh at the short step. After the button is released, the next fixed step then
			// comes 0.1 s later rather than at once.
			if (enableLowPrecision)
			{
				m_timedValueTimeStep = m_timedValueFollowUpTimeStep;
				m_timedValueLastTimeSet = realtime;
				m_timedValueForceRefresh = false;
			}

			value = highPrecisionSpeed * Time.deltaTime;
			leaveLowPrecision = true;
		}
		else if (m_timedValueForceRefresh || (realtime - m_timedValueLastTimeSet) > m_timedValueTimeStep)
		{
			if (!m_timedValueForceRefresh)
			{
				m_timedValueTimeStep = m_timedValueFollowUpTimeStep;
			}

			m_timedValueLastTimeSet = realtime;
			m_timedValueForceRefresh = false;
			value = lowPrecisionStep;
			leaveLowPrecision = true;
		}

		return leaveLowPrecision && Mathf.Abs(value) > float.Epsilon;
	}
	private float Compute2DSnappedPos(float cursorPos, float center, float cellSize)
	{
		float snappedPos = cursorPos;
		float diffToOrigin = cursorPos - center;
		float scaledDistToOrigin = Mathf.Abs(diffToOrigin / cellSize);
		if (diffToOrigin >= 0.0f)
		{
			if (scaledDistToOrigin - (int)scaledDistToOrigin < 0.5f)
			{
				snappedPos = center + ((int)scaledDistToOrigin) * cellSize;
			}
			else
			{
				snappedPos = center + ((int)scaledDistToOrigin + 1) * cellSize;
			}
		}
		else
		{
			if (scaledDistToOrigin - (int)scaledDistToOrigin > 0.5f)
			{
				snappedPos = center - ((int)scaledDistToOrigin + 1) * cellSize;
			}
			else
			{
				snappedPos = center - ((int)scaledDistToOrigin) * cellSize;
			}
		}

		return snappedPos;
	}

	/// <summary>
	/// Shows a new legend instance parented under the canvas child "Panel/EditorPanel", or destroys
	/// the current one. With no prefab, showing does nothing.
	/// </summary>
	private void ShowLegend(bool show)
	{
		if (show && m_legendPrefab != null)
		{
			m_legend = GameObject.Instantiate(m_legendPrefab);
			m_legend.gameObject.GetComponent<RectTransform>().SetParent(Canvas.transform.Find("Panel/EditorPanel"));
		}
		else if (!show && m_legend != null)
		{
			GameObject.Destroy(m_legend.gameObject);
		}
	}

	/// <summary>
	/// Snaps the new camera to the current target without an animation, using the framing that
	/// matches the camera's view type. It does nothing beyond storing the camera when no target has
	/// been set.
	/// </summary>
	public virtual void ChangeCamera(TrackEditorCamera camera)
	{
		Camera = camera;

		if (m_currentCameraTarget != null)
		{
			switch (Camera.ViewType)
			{
			case TrackEditorCamera.EViewType.Flat:
			{
				Camera.MoveTo(m_currentCameraTarget.transform.position, Vector3.zero, false);
				break;
			}
			case TrackEditorCamera.EViewType.Orthogonal:
			{
				// Flips the grid normal to point downward if needed, then projects it onto the
				// plane whose normal is (1, 1.5, 1). For the default up normal, (0,-1,0) becomes
				// (0,-1,0) + (1,1.5,1) * 1.5/4.25, which is about (0.353, -0.471, 0.353).
				Vector3 tangent = Vector3.ProjectOnPlane(m_gridPlaneNormal.y > 0.0f ? -m_gridPlaneNormal : m_gridPlaneNormal, new Vector3(1.0f, 1.5f, 1.0f));
				Camera.MoveTo(m_currentCameraTarget.transform.position, tangent, false);
				break;
			}
			case TrackEditorCamera.EViewType.TrackFollow:
			{
				// The camera sits at the target's control point and looks along the segment toward
				// the next control point, so the target needs a following point.
				int trackIndex = m_currentCameraTarget.PointIndex;
				Vector3 position = TrackSpline.BezierSpline.GetControlPoint(trackIndex);
				Vector3 tangent = TrackSpline.BezierSpline.GetControlPoint(trackIndex + 1) - position;
				Camera.MoveTo(position, tangent, true);
				break;
			}
			}

			//make icon always look at cameras
			for (int i = 0; i < TrackSpline.ControlPoints.Count; ++i)
			{
				TrackSpline.ControlPoints[i].RefreshIconsPos();
			}
			for (int i = 0; i < TrackSpline.Sections.Count; ++i)
			{
				TrackSpline.Sections[i].RefreshIconsPos();
			}
			for (int i = 0; i < TrackSpline.BackgroundSelectables.Count; ++i)
			{
				TrackSpline.BackgroundSelectables[i].RefreshIconsPos();
			}
		}
	}

	/// <summary>
	/// Animated version of ChangeCamera: it stores the point as the new target and passes the three
	/// transition hooks to the camera, which calls them while it moves.
	/// </summary>
	public void RefreshCamera(TrackEditorSplinePoint point)
	{
		m_currentCameraTarget = point;

		switch (Camera.ViewType)
		{
		case TrackEditorCamera.EViewType.Flat:
		{
			Camera.StartMoveTo(m_currentCameraTarget.transform.position,
				OnCameraTransitionBegin,
				OnCameraTransition,
				OnCameraTransitionEnd);
			break;
		}
		case TrackEditorCamera.EViewType.Orthogonal:
		{
			Vector3 tangent = Vector3.ProjectOnPlane(m_gridPlaneNormal.y > 0.0f ? -m_gridPlaneNormal : m_gridPlaneNormal, new Vector3(1.0f, 1.5f, 1.0f));
			Camera.StartRotateTo(m_currentCameraTarget.transform.position,
				tangent,
				OnCameraTransitionBegin,
				OnCameraTransition,
				OnCameraTransitionEnd);
			break;
		}
		case TrackEditorCamera.EViewType.TrackFollow:
		{
			// Copies the stretch of track ending at the target point and starting two curves
			// earlier. For example, with 3 control points per curve and index 8, that is points 4
			// to 8.
			TrackSpline.BezierSpline.CopyTo(ref m_cameraSpline,
				m_currentCameraTarget.PointIndex - (TrackSpline.BezierSpline.ControlPointsPerCurveCount - 1) * 2, m_currentCameraTarget.PointIndex);
			Camera.StartMoveAlong(m_cameraSpline,
				OnCameraTransitionBegin,
				OnCameraTransition,
				OnCameraTransitionEnd);
			break;
		}
		}
	}

	protected void OnRotateCamera_Horizontal(InputActionEventData inputData)
	{
		// Axis magnitudes below 0.1 are ignored.
		if (Mathf.Abs(inputData.GetAxis()) < m_timedValueFollowUpTimeStep)
		{
			return;
		}

		switch (m_gamepadCameraMode)
		{
		case ECameraMode.Rotation:
		{
			float rotationAmount;
			// Passing false for low precision means the amount is always rate * deltaTime, so
			// stick input moves smoothly rather than in steps.
			if (GetTimedValue(0.0f, m_cameraRotationAnalogMultiplier, false, out rotationAmount))
			{
				Camera.RotateAroundTarget_Horizontal(-1.0f * inputData.GetAxis() * rotationAmount);
			}
			break;
		}
		case ECameraMode.Translation:
		{
			float panAmount;
			if (GetTimedValue(0.0f, m_cameraPanAnalogMultiplier, false, out panAmount))
			{
				Camera.Pan(inputData.GetAxis() * panAmount, Vector3.right);
			}
			break;
		}
		}

		// Runs for any axis input above the dead zone, whether or not the timed value was applied.
		OnCameraTransitionBegin();
		OnCameraTransition();
		OnCameraTransitionEnd();
	}

	protected void OnRotateCamera_Vertical(InputActionEventData inputData)
	{
		if (Mathf.Abs(inputData.GetAxis()) < m_timedValueFollowUpTimeStep)
		{
			return;
		}

		switch (m_gamepadCameraMode)
		{
		case ECameraMode.Rotation:
		{
			float rotationAmount;
			if (GetTimedValue(0.0f, m_cameraRotationAnalogMultiplier, false, out rotationAmount))
			{
				Camera.RotateAroundTarget_Vertical(1.0f * inputData.GetAxis() * rotationAmount);
			}
			break;
		}
		case ECameraMode.Translation:
		{
			float panAmount;
			if (GetTimedValue(0.0f, m_cameraPanAnalogMultiplier, false, out panAmount))
			{
				Camera.Pan(inputData.GetAxis() * panAmount, Vector3.up);
			}
			break;
		}
		}

		OnCameraTransitionBegin();
		OnCameraTransition();
		OnCameraTransitionEnd();

	}

	/// <summary>
	/// The four keyboard pan handlers differ only in direction. They move at 50 units per second
	/// and run the transition hooks only when an amount was produced.
	/// </summary>
	protected void OnPanCameraKeyboard_Up(InputActionEventData inputData)
	{
		float panAmount;
		if (GetTimedValue(0.0f, m_cameraPanSpeed, false, out panAmount))
		{
			Camera.Pan(panAmount, Vector3.up);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnPanCameraKeyboard_Down(InputActionEventData inputData)
	{
		float panAmount;
		if (GetTimedValue(0.0f, m_cameraPanSpeed, false, out panAmount))
		{
			Camera.Pan(panAmount, Vector3.down);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnPanCameraKeyboard_Left(InputActionEventData inputData)
	{
		float panAmount;
		if (GetTimedValue(0.0f, m_cameraPanSpeed, false, out panAmount))
		{
			Camera.Pan(panAmount, Vector3.left);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnPanCameraKeyboard_Right(InputActionEventData inputData)
	{
		float panAmount;
		if (GetTimedValue(0.0f, m_cameraPanSpeed, false, out panAmount))
		{
			Camera.Pan(panAmount, Vector3.right);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnZoomIn(InputActionEventData inputData)
	{
		if (Mathf.Abs(inputData.GetAxis()) < m_timedValueFollowUpTimeStep)
		{
			return;
		}

		float zoomAmount;
		// The negative speed makes zoom-in pass a negative amount to Camera.Zoom, while zoom-out
		// passes a positive one.
		if (GetTimedValue(0.0f, -m_cameraZoomSpeed, false, out zoomAmount))
		{
			Camera.Zoom(zoomAmount);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnZoomOut(InputActionEventData inputData)
	{
		if (Mathf.Abs(inputData.GetAxis()) < m_timedValueFollowUpTimeStep)
		{
			return;
		}

		float zoomAmount;
		if (GetTimedValue(0.0f, m_cameraZoomSpeed, false, out zoomAmount))
		{
			Camera.Zoom(zoomAmount);

			OnCameraTransitionBegin();
			OnCameraTransition();
			OnCameraTransitionEnd();
		}
	}

	protected void OnZoomWithMouse(InputActionEventData inputData)
	{
		// The mouse wheel zooms by 5 units per axis step. The sign is flipped so that scrolling up
		// gives the same negative value as zoom-in.
		Camera.Zoom(-inputData.GetAxis() * 5.0f);

		OnCameraTransitionBegin();
		OnCameraTransition();
		OnCameraTransitionEnd();
	}

	protected void OnToggleCameraMode(InputActionEventData inputData)
	{
		m_gamepadCameraMode = (m_gamepadCameraMode == ECameraMode.Rotation) ?
			ECameraMode.Translation :
			ECameraMode.Rotation;
		// Keeps the on-screen camera icon in sync with the new gamepad mode.
		Canvas.SwitchCameraIcon(m_gamepadCameraMode);
	}

	public void OnStartRotatingCamera(InputActionEventData inputData)
	{
		m_isMouseRotatingCamera = true;
		m_prevScreenPos = GetCursorScreenPos();
	}

	public void OnStopRotatingCamera(InputActionEventData inputData)
	{
		m_isMouseRotatingCamera = false;
	}

	protected virtual void OnCameraTransitionBegin()
	{
		Canvas.SuspendPresetBrowser(true);
		Suspended = true;
		// Puts the grid back at the stored plane origin with no rotation while the camera moves.
		Grid.Transform(m_gridPlaneOrigin, Quaternion.identity);
	}

	/// <summary>
	/// Overrides should call this base method, or the spline's icons will no longer turn toward the
	/// camera after a move.
	/// </summary>
	protected virtual void OnCameraTransition()
	{
		//make icon always look at cameras
		for (int i = 0; i < TrackSpline.ControlPoints.Count; ++i)
		{
			TrackSpline.ControlPoints[i].RefreshIconsPos();
		}
		for (int i = 0; i < TrackSpline.Sections.Count; ++i)
		{
			TrackSpline.Sections[i].RefreshIconsPos();
		}
		for (int i = 0; i < TrackSpline.BackgroundSelectables.Count; ++i)
		{
			TrackSpline.BackgroundSelectables[i].RefreshIconsPos();
		}
	}

	protected virtual void OnCameraTransitionEnd()
	{
		Suspended = false;
		Canvas.SuspendPresetBrowser(false);
	}

	/// <summary>
	/// Sets the selected flag and adds the item only if it is not already in the list, so the list
	/// never holds the same item twice. An item that is listed but not flagged gets its flag set
	/// again.
	/// </summary>
	public void AddItemToSelection(TrackEditorSelectable item)
	{
		if (m_selectedItems.Contains(item) && item.Selected)
		{
			return;
		}

		item.Selected = true;

		if (!m_selectedItems.Contains(item))
		{
			m_selectedItems.Add(item);
		}
	}

	protected void RemoveItemFromSelection(TrackEditorSelectable item)
	{
		item.Selected = false;

		if (m_selectedItems.Contains(item))
		{
			m_selectedItems.Remove(item);
		}
	}

	/// <summary>
	/// Clears the flag on every listed item before emptying the list, so no item stays marked after
	/// it leaves the selection.
	/// </summary>
	public void ClearSelection()
	{
		for (int i = 0; i < m_selectedItems.Count; ++i)
		{
			m_selectedItems[i].Selected = false;
		}
		m_selectedItems.Clear();
	}

	/// <summary>
	/// Resets the flags on every control point and section of the spline, not only on the listed
	/// items, and then empties both lists.
	/// </summary>
	public void ClearManipulated()
	{
		for (int i = 0; i < TrackSpline.ControlPoints.Count; ++i)
		{
			TrackSpline.ControlPoints[i].Highlighted = false;
			TrackSpline.ControlPoints[i].Selected = false;
		}
		for (int i = 0; i < TrackSpline.Sections.Count; ++i)
		{
			TrackSpline.Sections[i].Highlighted = false;
			TrackSpline.Sections[i].Selected = false;
		}

		m_selectedItems.Clear();
		m_highlightedItems.Clear();
	}

	/// <summary>
	/// Rebuilds the highlight only when the new list differs in count, contains an item that is not
	/// currently listed, or contains an item whose flag is off. Null entries are skipped when
	/// highlighting.
	/// </summary>
	public void HighlightItems(List<TrackEditorSelectable> items)
	{
		bool needsRefresh = false;

		if (items.Count != m_highlightedItems.Count)
		{
			needsRefresh = true;
		}
		else
		{
			for (int i = 0; i < items.Count; ++i)
			{
				if (!m_highlightedItems.Contains(items[i]) || !items[i].Highlighted)
				{
					needsRefresh = true;
					break;
				}
			}
		}

		if (needsRefresh)
		{
			// unhighlight previous items
			for (int i = 0; i < m_highlightedItems.Count; ++i)
			{
				m_highlightedItems[i].Highlighted = false;
			}
			m_highlightedItems.Clear();

			// highlight new items
			for (int i = 0; i < items.Count; ++i)
			{
				if (items[i] != null)
				{
					items[i].Highlighted = true;
					m_highlightedItems.Add(items[i]);
				}
			}
		}
	}

	public void RefreshGridParameters(Vector3 point, Vector3 prevPoint, Vector3 prevNormal)
	{
		m_gridPlaneOrigin = point;
	}

	/// <summary>
	/// Clamps in place. For example, with Origin at zero and SideLength 1000, an x of 700 becomes
	/// 500, and y is limited to MinHeight..MaxHeight.
	/// </summary>
	protected void ApplyGlobalLimitsConstraints(ref Vector3 pos)
	{
		pos.x = Mathf.Max(Origin.x - SideRadius, Mathf.Min(Origin.x + SideRadius, pos.x));
		pos.y = Mathf.Max(MinHeight, Mathf.Min(MaxHeight, pos.y));
		pos.z = Mathf.Max(Origin.z - SideRadius, Mathf.Min(Origin.z + SideRadius, pos.z));
	}
}
