/*
 * Builds and runs a track editor. Awake creates the grid, cameras, canvas, spline, validator and
 * decorator from serialized prefabs and links them together. Update then runs a chain of tool
 * groups: it starts with the draw group and, once a group reports done, swaps in its successor.
 * SetCurrentToolGroup passes the grid description and selected items from one group to the next.
 * The TrackManager setter uses instances created in Awake, so it must be assigned after Awake.
 * Play, SaveTrack, LoadTrack and ClearTrack coordinate the spline, the track manager and the
 * decorator.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

public class TrackEditor : MonoBehaviour
{
	public enum EDrawMode
	{
		Trace = 0,
		Sample = 1
	}

	public delegate void TrackEditorEvent();

	[Header("Prefabs")]
	[SerializeField]
	private TrackEditorCamera[] m_cameraPrefabs;

	[SerializeField]
	private TrackEditorGrid m_gridPlanePrefab;

	[SerializeField]
	private TrackEditorSpline m_splinePrefab;

	[SerializeField]
	private TrackEditorMainCanvas m_canvasPrefab;

	[SerializeField]
	private TrackEditorToolGroup m_drawToolGroupPrefab;

	[SerializeField]
	private TrackEditorToolGroup m_selectToolGroupPrefab;

	[SerializeField]
	private TrackValidator m_trackValidatorPrefab;

	[SerializeField]
	private TrackEditorDecorator m_terrainDecoratorPrefab;

	[SerializeField]
	private TrackEditorPresetDatabase m_presetDatabase;

	[Header("Layers")]
	[SerializeField]
	private LayerMask m_editorSelectablesLayerMask = 0;

	[SerializeField]
	private LayerMask m_gridPlaneLayerMask = 0;

	[Range(0f, 1000f)]
	[Header("Dimensions & positions")]
	[SerializeField]
	private float m_defaultTrackHeight = 200f;

	[Range(-1000f, 1000f)]
	[SerializeField]
	private float m_editZoneMinHeight;

	[Range(-1000f, 10000f)]
	[SerializeField]
	private float m_editZoneMaxHeight = 1000f;

	[SerializeField]
	[Range(100f, 10000f)]
	private float m_editZoneSideLength = 1000f;

	private TrackEditorCamera[] m_cameraInstances;

	private TrackEditorCamera m_currentCamera;

	private int m_currentCameraIndex;

	private TrackEditorGrid m_gridPlaneInstance;

	private TrackEditorSpline m_splineInstance;

	private TrackEditorMainCanvas m_canvas;

	private TrackEditorToolGroup m_currentToolGroup;

	private TrackManager m_trackManager;

	private TrackValidator m_trackValidator;

	private TrackEditorDecorator m_terrainDecorator;

	private Player m_player;

	/// <summary>
	/// Holds the track's UseLODs value from before the editor forced it off; Enable(false) writes
	/// it back.
	/// </summary>
	private bool m_useLodBkp;

	public TrackEditorTool CurrentTool
	{
		get
		{
			if (m_currentToolGroup)
			{
				return m_currentToolGroup.CurrentTool;
			}
			return null;
		}
	}

	public int CurrentToolIndex
	{
		get
		{
			if (m_currentToolGroup)
			{
				return m_currentToolGroup.CurrentToolIndex;
			}
			return -1;
		}
	}

	public TrackEditorToolGroup CurrentToolGroup => m_currentToolGroup;

	public SceneDirector SceneDirector { private get; set; }

	public TrackEditorCamera CurrentCamera => m_currentCamera;

	public Player Player => m_player;

	public TrackEditorDecorator Decorator => m_terrainDecorator;

	public TrackManager TrackManager
	{
		get
		{
			return m_trackManager;
		}
		set
		{
			// Requires Awake to have created the spline, validator and decorator. Each assignment
			// overwrites the saved LOD flag with the new track's value and then disables LODs.
			m_trackManager = value;
			m_splineInstance.TrackManager = m_trackManager;
			m_trackValidator.Track = m_trackManager.Track;
			m_terrainDecorator.Setup(m_trackManager.Track, m_trackManager.EnvironmentManager, m_trackManager.TrackDecorator, 3);
			m_useLodBkp = m_trackManager.Track.UseLODs;
			m_trackManager.Track.UseLODs = false;
		}
	}

	public event TrackEditorEvent OnExit;

	private void Awake()
	{
		// If any check fails, Awake stops before creating anything. The validator, decorator and
		// tool group prefabs are not checked.
		if (m_cameraPrefabs == null || m_cameraPrefabs.Length == 0 || m_gridPlanePrefab == null || m_splinePrefab == null || m_canvasPrefab == null || m_presetDatabase == null)
		{
			Debug.LogError("Invalid member in track editor manager.");
			return;
		}
		m_player = ReInput.players.GetSystemPlayer();
		m_player.controllers.maps.SetMapsEnabled(enabled: true, RewiredMaps.Editor);
		m_gridPlaneInstance = UnityEngine.Object.Instantiate(m_gridPlanePrefab);
		m_gridPlaneInstance.transform.parent = base.transform;
		// The grid sits at the default track height.
		m_gridPlaneInstance.transform.position = Vector3.up * m_defaultTrackHeight;
		m_cameraInstances = new TrackEditorCamera[m_cameraPrefabs.Length];
		for (int i = 0; i < m_cameraPrefabs.Length; i++)
		{
			m_cameraInstances[i] = UnityEngine.Object.Instantiate(m_cameraPrefabs[i]);
			m_cameraInstances[i].transform.parent = base.transform;
			m_cameraInstances[i].Grid = m_gridPlaneInstance;
			// All cameras start inactive; SetCurrentCamera activates one of them.
			m_cameraInstances[i].gameObject.SetActive(value: false);
		}
		m_canvas = UnityEngine.Object.Instantiate(m_canvasPrefab);
		m_canvas.Player = Player;
		// includeInactive also reaches buttons on hidden panels, so those get the editor and
		// player too.
		foreach (TrackEditorToolButton toolButton in m_canvas.GetComponentsInChildren<TrackEditorToolButton>(includeInactive: true))
		{
			toolButton.TrackEditor = this;
			toolButton.Player = m_player;
		}
		m_splineInstance = UnityEngine.Object.Instantiate(m_splinePrefab);
		m_splineInstance.CreateTrackSpline();
		m_splineInstance.Canvas = m_canvas.GetComponent<Canvas>();
		m_splineInstance.TrackEditor = this;
		m_splineInstance.TrackManager = TrackManager;
		m_trackValidator = UnityEngine.Object.Instantiate(m_trackValidatorPrefab);
		m_trackValidator.Canvas = m_canvas.GetComponent<Canvas>();
		m_terrainDecorator = UnityEngine.Object.Instantiate(m_terrainDecoratorPrefab);
		// This runs only if a manager was set before Awake; otherwise the TrackManager setter
		// saves the LOD flag and turns LODs off.
		if (m_trackManager != null)
		{
			m_useLodBkp = m_trackManager.Track.UseLODs;
			m_trackManager.Track.UseLODs = false;
		}
		// m_currentCamera is still null here, so SetCurrentCamera(0) skips its early return,
		// activates camera 0 and points the canvas at it.
		SetCurrentCamera(0);
		TrackEditorTool.MinHeight = m_editZoneMinHeight;
		TrackEditorTool.MaxHeight = m_editZoneMaxHeight;
		TrackEditorTool.SideLength = m_editZoneSideLength;
		TrackEditorTool.Origin = new Vector3(0, m_defaultTrackHeight, 0);
	}

	private void Update()
	{
		// The first group is created in Update rather than Awake, so the current camera and grid
		// already exist when it is set up.
		if (m_currentToolGroup == null)
		{
			TrackEditorToolGroup drawToolGroup = UnityEngine.Object.Instantiate(m_drawToolGroupPrefab);
			if (drawToolGroup != null)
			{
				drawToolGroup.Setup(m_player, m_splineInstance, m_currentCamera, m_gridPlaneInstance, m_defaultTrackHeight, m_editorSelectablesLayerMask, m_gridPlaneLayerMask, m_canvas, m_presetDatabase, this);
				SetCurrentToolGroup(drawToolGroup);
			}
		}
		else if (m_currentToolGroup.IsDone)
		{
			// Uses an instance the finished group already holds, otherwise instantiates its next
			// prefab.
			TrackEditorToolGroup nextToolGroup = ((!(m_currentToolGroup.NextToolGroupInstance != null)) ? UnityEngine.Object.Instantiate(m_currentToolGroup.NextToolGroupPrefab) : m_currentToolGroup.NextToolGroupInstance);
			nextToolGroup.Setup(m_player, m_splineInstance, m_currentCamera, m_gridPlaneInstance, m_defaultTrackHeight, m_editorSelectablesLayerMask, m_gridPlaneLayerMask, m_canvas, m_presetDatabase, this);
			SetCurrentToolGroup(nextToolGroup);
		}
		// While the camera moves, the screen icons of every control point and section are
		// repositioned each frame.
		if (m_currentCamera.IsTransitionning)
		{
			for (int i = 0; i < m_splineInstance.ControlPoints.Count; i++)
			{
				m_splineInstance.ControlPoints[i].RefreshIconsPos();
			}
			for (int j = 0; j < m_splineInstance.Sections.Count; j++)
			{
				m_splineInstance.Sections[j].RefreshIconsPos();
			}
		}
	}

	/// <summary>
	/// Cameras, grid and tool group are parented to this object. Canvas, spline, validator and
	/// decorator are not, so they are destroyed one by one before this object.
	/// </summary>
	public void Destroy()
	{
		m_player.controllers.maps.SetMapsEnabled(enabled: false, RewiredMaps.Editor);
		if (m_canvas != null)
		{
			UnityEngine.Object.Destroy(m_canvas.gameObject);
		}
		if (m_splineInstance != null)
		{
			UnityEngine.Object.Destroy(m_splineInstance.gameObject);
		}
		if (m_trackValidator != null)
		{
			UnityEngine.Object.Destroy(m_trackValidator.gameObject);
		}
		if (m_terrainDecorator != null)
		{
			UnityEngine.Object.Destroy(m_terrainDecorator.gameObject);
		}
		if (m_currentToolGroup != null)
		{
			UnityEngine.Object.Destroy(m_currentToolGroup.gameObject);
		}
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void SetCurrentToolGroup(TrackEditorToolGroup toolGroup)
	{
		// True for the first group (none current) or when a startup group is entered. Example: the
		// draw group created on the first Update gets true; moving between two non-startup groups
		// gives false.
		bool hasCameraTransition = m_currentToolGroup == null || (toolGroup != null && toolGroup.IsStartupGroup);
		TrackEditorTool.GridDescription gridDescription = null;
		List<TrackEditorSelectable> selectedItems = null;
		// The old group's grid description and selection are read before OnLeave and Destroy, so
		// the new group's OnEnter receives them. For the first group both are null.
		if (m_currentToolGroup != null)
		{
			gridDescription = m_currentToolGroup.GridDesc;
			selectedItems = m_currentToolGroup.SelectedItems;
			m_currentToolGroup.OnLeave();
			UnityEngine.Object.Destroy(m_currentToolGroup.gameObject);
			m_currentToolGroup = null;
		}
		m_currentToolGroup = toolGroup;
		// A null group is allowed and leaves the editor with no group; Exit uses this.
		if (m_currentToolGroup != null)
		{
			m_currentToolGroup.transform.parent = base.transform;
			m_currentToolGroup.OnEnter(hasCameraTransition, gridDescription, selectedItems);
		}
	}

	public void Play(bool generateEnvironment)
	{
		// Previews are forced synchronously and the request queue is cleared before metadata is
		// built from the spline length.
		TrackManager.ForceEditorPreviews_Sync();
		TrackManager.ClearEditorPreviewRequests();
		TrackManager.BuildMetadata(string.Empty, m_splineInstance.TrackLength);
		m_splineInstance.OnPlay();
		if (generateEnvironment)
		{
			// The environment is redecorated only if the track changed since the last Play;
			// Enable(true) resets that flag.
			m_trackManager.TrackDecorator.NeedRefresh = m_terrainDecorator.HasTrackChangedSinceLastPlay;
			m_trackManager.TrackDecorator.ShowOrnaments(show: true);
			m_terrainDecorator.FinalizeDecoration(false, true, false, (int)TrackEditorDecorator.EDecorationPass.All);
		}
		else
		{
			// Without environment generation, only the light ornament pass runs.
			m_terrainDecorator.FinalizeDecoration(false, false, false, (int)TrackEditorDecorator.EDecorationPass.TrackOrnaments_Light);
		}
		SceneDirector.PlayTrack(m_splineInstance.BezierSpline, fromEditor: true, generateEnvironment);
	}

	public bool IsTrackValid()
	{
		// With no validator, the track counts as valid.
		if (m_trackValidator != null)
		{
			return m_trackValidator.IsTrackValid();
		}
		return true;
	}

	public void Enable(bool enable)
	{
		if (enable)
		{
			// On enable, every playing player is stopped, has all maps disabled and loses its
			// joysticks. Every joystick is then added to the system player without being removed
			// from other players.
			foreach (Player player in ReInput.players.GetPlayers(false))
			{
				if (player.isPlaying)
				{
					player.isPlaying = false;
					player.controllers.maps.SetAllMapsEnabled(enabled: false);
					player.controllers.ClearControllersOfType<Joystick>();
				}
			}
			foreach (Joystick joystick in ReInput.controllers.Joysticks)
			{
				m_player.controllers.AddController<Joystick>(joystick.id, removeFromOtherPlayers: false);
			}
		}
		m_player.controllers.maps.SetMapsEnabled(enable, RewiredMaps.Editor);
		// All cameras are switched off. SetCurrentCamera then turns the current one back on, since
		// the same index with an existing camera takes its early return.
		foreach (TrackEditorCamera cameraInstance in m_cameraInstances)
		{
			cameraInstance.gameObject.SetActive(value: false);
		}
		if (enable)
		{
			SetCurrentCamera(m_currentCameraIndex);
		}
		if (enable)
		{
			// LODs stay off while editing and go back to the saved value on disable.
			m_useLodBkp = m_trackManager.Track.UseLODs;
			m_trackManager.Track.UseLODs = false;
		}
		else
		{
			m_trackManager.Track.UseLODs = m_useLodBkp;
		}
		m_canvas.gameObject.SetActive(enable);
		m_splineInstance.gameObject.SetActive(enable);
		m_trackValidator.gameObject.SetActive(enable);
		m_gridPlaneInstance.gameObject.SetActive(enable);
		if (enable)
		{
			// Resetting the flag lets the next Play tell whether the track changed while editing.
			m_terrainDecorator.HasTrackChangedSinceLastPlay = false;
			m_terrainDecorator.StartDecoration(3);
		}
		// Deactivating this object also stops Update from running.
		base.gameObject.SetActive(enable);
	}

	public void ShowFirstInvalidSection()
	{
		// The view moves only when the validator reports an invalid section.
		if (m_trackValidator.GetFirstInvalidSectionPos(out var pos))
		{
			m_currentToolGroup.ShowPosition(pos);
		}
	}

	public SaveFileObject.EResultCode SaveTrack(string trackName)
	{
		// The spline is finalized with OnSave before the manager receives it and saves it with the
		// track length.
		m_splineInstance.OnSave();
		TrackManager.TrackSpline = m_splineInstance.BezierSpline;
		return TrackManager.SaveTrack(trackName, m_splineInstance.TrackLength);
	}

	public SaveFileObject.EResultCode LoadTrack(string trackName)
	{
		m_terrainDecorator.StopDecoration();
		m_splineInstance.ClearSpline();
		SaveFileObject.EResultCode result = TrackManager.LoadTrack(trackName);
		// A failed load leaves the editor's spline cleared, with no points to build the grid from:
		// decoration starts again and the error is returned.
		if (result != SaveFileObject.EResultCode.Success)
		{
			m_terrainDecorator.StartDecoration(3);
			return result;
		}
		// Needs at least two control points: the grid origin is point 0, its direction runs from
		// point 0 to point 1, and its normal is the spline normal at 0.
		LoadTrack(TrackManager.TrackSpline);
		TrackEditorTool.GridDescription gridDescription = new TrackEditorTool.GridDescription();
		gridDescription.Origin = TrackManager.TrackSpline.GetControlPoint(0);
		gridDescription.Direction = TrackManager.TrackSpline.GetControlPoint(1) - TrackManager.TrackSpline.GetControlPoint(0);
		gridDescription.Normal = TrackManager.TrackSpline.GetNormal(0);
		m_currentToolGroup.GridDesc = gridDescription;
		// The as cast yields null if the first point is not a TrackEditorSplinePoint.
		m_currentToolGroup.CameraTarget = m_splineInstance.ControlPoints[0] as TrackEditorSplinePoint;
		m_terrainDecorator.StartDecoration(3);
		return result;
	}

	public void LoadTrack(Bezier trackSpline)
	{
		m_splineInstance.SetFromSpline(trackSpline, clearProcedural: true, -1, -1, skipExtremityPrefabs: false);
		m_trackManager.GetSectionSaveData(out var saveData);
		m_splineInstance.SetTrackData(saveData);
		// A startup group is marked done, so the next Update replaces it with its successor. With
		// no group, a select group is created at once. Any other group stays current.
		if (m_currentToolGroup != null && m_currentToolGroup.IsStartupGroup)
		{
			m_currentToolGroup.IsDone = true;
		}
		else if (m_currentToolGroup == null)
		{
			TrackEditorToolGroup selectToolGroup = UnityEngine.Object.Instantiate(m_selectToolGroupPrefab);
			selectToolGroup.Setup(m_player, m_splineInstance, m_currentCamera, m_gridPlaneInstance, m_defaultTrackHeight, m_editorSelectablesLayerMask, m_gridPlaneLayerMask, m_canvas, m_presetDatabase, this);
			SetCurrentToolGroup(selectToolGroup);
		}
		// Previews are requested asynchronously here, unlike the synchronous call in Play.
		m_trackManager.ForceEditorPreviews_Async();
	}

	public bool TrackFileExists(string trackName)
	{
		return TrackManager.TrackFileExists(trackName);
	}

	public string[] ListTrackFiles()
	{
		return TrackManager.ListTrackFiles();
	}

	public string GetTrackFilePath(string trackName)
	{
		return TrackManager.GetTrackFilePath(trackName);
	}

	public void ClearTrack(bool stopDecoration)
	{
		m_terrainDecorator.StopDecoration();
		m_splineInstance.ClearSpline();
		m_splineInstance.ClearBackgroundSpline();
		if (m_currentToolGroup != null)
		{
			// A startup group is reset in place. Other groups are marked done, so Update moves on
			// to their next group.
			if (m_currentToolGroup.IsStartupGroup)
			{
				m_currentToolGroup.Reset(true);
			}
			else
			{
				m_currentToolGroup.IsDone = true;
			}
		}
		if (!stopDecoration)
		{
			m_terrainDecorator.StartDecoration(3);
		}
	}

	public void Exit()
	{
		TrackManager.ClearEditorPreviewRequests();
		// The group is cleared first, so ClearTrack finds none to reset. Decoration stays stopped
		// before OnExit is raised.
		SetCurrentToolGroup(null);
		ClearTrack(stopDecoration: true);
		if (this.OnExit != null)
		{
			this.OnExit();
		}
	}

	public bool IsTrackEmpty()
	{
		return m_splineInstance.ControlPoints.Count == 0;
	}

	public void ChangeCamera()
	{
		// Cycles through the cameras: with 3 cameras, index 2 gives (2 + 1) % 3 = 0.
		SetCurrentCamera((m_currentCameraIndex + 1) % m_cameraInstances.Length);
	}

	private void SetCurrentCamera(int index)
	{
		// The same index with an existing camera only reactivates it. Enable relies on this after
		// switching every camera off.
		if (index == m_currentCameraIndex && m_currentCamera != null)
		{
			m_currentCamera.gameObject.SetActive(value: true);
			return;
		}
		if (m_currentCamera != null)
		{
			m_currentCamera.gameObject.SetActive(value: false);
		}
		m_currentCameraIndex = index;
		m_currentCamera = m_cameraInstances[index];
		if (m_currentCamera != null)
		{
			m_currentCamera.gameObject.SetActive(value: true);
			// The canvas world camera follows the active editor camera.
			m_canvas.GetComponent<Canvas>().worldCamera = m_currentCamera.Camera;
		}
		if (m_currentToolGroup != null)
		{
			// The current tool group is told about the new camera so it can switch to it.
			m_currentToolGroup.ChangeCamera(m_currentCamera);
		}
	}
}
