/*
 * Runs a set of track-editor tools, one live instance at a time, each paired with a toggle button
 * built on the main canvas. Setup stores the shared editor references, and must run before
 * OnEnter, which builds the buttons, instantiates the default tool and registers left/right
 * cycling input. Switching tools destroys the old instance and instantiates the new one, carrying
 * over the grid description, the selection and, between cursor tools, the cursor position. Update
 * copies the current tool's IsDone and next group into this group. OnLeave undoes OnEnter by
 * unregistering input and destroying the tool and buttons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class TrackEditorToolGroup : MonoBehaviour
{
	[SerializeField]
	private bool 						m_isStartupGroup;
	/// <summary>
	/// Parallel to m_toolButtonPrefabs: the button at index i switches to the tool at index i, so
	/// both arrays need the same length, which Start checks.
	/// </summary>
	[SerializeField]
	private TrackEditorTool[]			m_toolPrefabs;
	[SerializeField]
	private TrackEditorToolButton[]		m_toolButtonPrefabs;
	/// <summary>
	/// Tool entered by OnEnter and Reset; OnLeave sets it to -1, after which both skip creating a
	/// default tool.
	/// </summary>
	[SerializeField]
	private int 						m_defaultPrefabIndex;
	[SerializeField]
	private TrackEditorToolGroup 		m_nextToolGroupPrefab;
	[SerializeField]
	private bool 						m_allowPlay;
	[SerializeField]
	private bool 						m_allowNew;
	[SerializeField]
	private bool 						m_allowLoad;

	// Members
	protected bool									m_initialized;

	protected TrackEditorToolButton[] 				m_toolButtons;
	/// <summary>
	/// Stays -1 until a tool is selected; OnToolLeft and OnToolRight step from it.
	/// </summary>
	protected int 									m_currentButtonIndex = -1;
	protected TrackEditorTool 						m_currentTool;
	/// <summary>
	/// Compared in OnToolButtonToggled so that toggling the already active tool's button does not
	/// rebuild it.
	/// </summary>
	protected TrackEditorTool 						m_currentToolPrefab;

	protected LayerMask 							m_editorSelectablesLayerMask = 0;
	protected LayerMask 							m_gridPlaneLayerMask = 0;
	protected Player 								m_player;
	protected TrackEditorSpline 					m_trackSpline;
	protected TrackEditorCamera 					m_camera;
	protected TrackEditorGrid 						m_grid;
	protected float 								m_trackHeight;
	protected TrackEditorMainCanvas 				m_canvas;
	protected TrackEditorPresetDatabase 			m_presetsDb;
	protected TrackEditor							m_trackEditor;

	// Properties
	public TrackEditorTool.GridDescription GridDesc
	{
		// Unlike the getter, the setter needs a current tool to exist.
		set 						{ m_currentTool.GridDesc = value; }
		get 						{ return m_currentTool ? m_currentTool.GridDesc : null; }			
	}

	public TrackEditorSplinePoint CameraTarget
	{
		// After assigning the target, the tool's current camera is passed back to ChangeCamera so
		// it is applied again with the new target.
		set 						{ m_currentTool.CameraTarget = value; m_currentTool.ChangeCamera(m_currentTool.Camera); }
	}

	public List<TrackEditorSelectable> SelectedItems
	{
		get 						{ return m_currentTool ? m_currentTool.SelectedItems : null; }			
	}

	public TrackEditorTool CurrentTool
	{
		get 						{ return m_currentTool; }
	}

	public int CurrentToolIndex
	{
		get 						{ return m_currentButtonIndex; }
	}

	public bool IsDone
	{
		get; set;
	}

	public bool IsStartupGroup
	{
		get 						{ return m_isStartupGroup; }
	}

	public bool AllowPlay
	{
		get 						{ return m_allowPlay; }
	}

	public bool AllowNew
	{
		get 						{ return m_allowNew; }
	}

	public bool AllowLoad
	{
		get 						{ return m_allowLoad; }
	}
	
	public TrackEditorToolGroup NextToolGroupPrefab
	{
		get; set;
	}

	public TrackEditorToolGroup NextToolGroupInstance
	{
		get; set;
	}

	// UnityEngine methods
	protected virtual void Start()
	{
		if (m_toolPrefabs.Length != m_toolButtonPrefabs.Length || m_defaultPrefabIndex < 0 || m_defaultPrefabIndex >= m_toolPrefabs.Length)
		{
			Debug.LogError("Wrong ToolGroup setup!");
		}
	}

	void Update()
	{
		// No tool yet in the frame between a tool instantiating this group and the editor entering
		// it, nor after OnLeave has cleared the tool.
		if (m_currentTool != null && m_currentTool.IsDone)
		{
			// Latches: it stays true until OnEnter or Reset sets it back to false.
			this.IsDone = true;
			if (m_currentTool.NextToolGroupInstance != null)
			{
				this.NextToolGroupInstance = m_currentTool.NextToolGroupInstance;
			}
		}
	}

	// Public methods
	public void Setup(Player player, TrackEditorSpline trackSpline, TrackEditorCamera camera, TrackEditorGrid grid, float trackHeight, LayerMask editorSelectablesLayerMask, LayerMask gridPlaneLayerMask, TrackEditorMainCanvas canvas, TrackEditorPresetDatabase presetDb, TrackEditor trackEditor)
	{
		m_player = player;
		m_trackSpline = trackSpline;
		m_camera = camera;
		m_grid = grid;
		m_trackHeight = trackHeight;

		m_editorSelectablesLayerMask = editorSelectablesLayerMask;
		m_gridPlaneLayerMask = gridPlaneLayerMask;
		m_canvas = canvas;
		m_presetsDb = presetDb;
		m_trackEditor = trackEditor;

		// Copies the serialized next group into the public property.
		this.NextToolGroupPrefab = m_nextToolGroupPrefab;
	}

	// Methods
	public virtual void OnEnter(bool isStartupTool, TrackEditorTool.GridDescription gridDesc, List<TrackEditorSelectable> selectedItems)
	{
		// Create player buttons
		m_toolButtons = new TrackEditorToolButton[m_toolButtonPrefabs.Length];
		for(int i = 0; i < m_toolButtonPrefabs.Length; ++i)
		{
			// Each button gets the tool prefab at its own index and OnToolButtonToggled as its
			// toggle callback.
			m_toolButtons[i] = m_canvas.InstantiateToolButton(m_toolButtonPrefabs[i]);
			m_toolButtons[i].Player = m_player;
			m_toolButtons[i].TrackEditor = m_trackEditor;
			m_toolButtons[i].ToolPrefab = m_toolPrefabs[i];
			m_toolButtons[i].OnToggleAction = OnToolButtonToggled;
		}

		// Select first button by default
		if (m_defaultPrefabIndex >= 0 && m_defaultPrefabIndex < m_toolPrefabs.Length)
		{
			// Create player (current) tool adn assign the first button to it
			SetCurrentTool(m_toolPrefabs[m_defaultPrefabIndex], isStartupTool, gridDesc, selectedItems);
			// The tool already exists when the toggle is set, so if the toggle reports back, its
			// prefab matches m_currentToolPrefab and no second tool is made.
			m_toolButtons[m_defaultPrefabIndex].GetComponent<Toggle>().isOn = true;
		}

		// Register
		m_player.AddInputEventDelegate(OnToolLeft, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Editor_ToolMenuLeft);
		m_player.AddInputEventDelegate(OnToolRight, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Editor_ToolMenuRight);

		// flags
		this.IsDone = false;
		// Set only after the default tool has been entered, so that during the first OnEnter
		// OnEnterTool passes true as the tool's second argument, and false on later switches and
		// resets.
		m_initialized = true;
	}

	public virtual void OnLeave()
	{
		// Unregister
		m_player.RemoveInputEventDelegate(OnToolLeft);
		m_player.RemoveInputEventDelegate(OnToolRight);

		// Remove current tool
		SetCurrentTool(null);
		m_currentToolPrefab = null;
		// From here on Reset and another OnEnter enter no default tool.
		m_defaultPrefabIndex = -1;

		// Destroy player buttons
		for (int i = 0; i < m_toolButtons.Length; ++i)
		{
			UnityEngine.Object.Destroy(m_toolButtons[i].gameObject);
		}
	}

	public void ShowPosition(Vector3 invalidPos)
	{
		m_currentTool.ClearManipulated();

		TrackEditorSplinePoint closestCP = m_trackSpline.FindClosestControlPoint(invalidPos);
		m_currentTool.RefreshCamera(closestCP);
	}

	public void ChangeCamera(TrackEditorCamera camera)
	{
		m_currentTool.ChangeCamera(camera);
	}

	public virtual void Reset(bool isStartupTool)
	{
		if (m_defaultPrefabIndex >= 0 && m_defaultPrefabIndex < m_toolPrefabs.Length)
		{
			// The null grid and selection are only used when no tool is live; otherwise
			// SetCurrentTool takes both from the outgoing tool.
			SetCurrentTool(m_toolPrefabs[m_defaultPrefabIndex], isStartupTool, null, null);
			m_toolButtons[m_defaultPrefabIndex].GetComponent<Toggle>().isOn = true;
		}
		
		// flags
		this.IsDone = false;
		m_initialized = true;
	}
	
	// Protected methods
	private void SetCurrentTool(TrackEditorTool toolPrefab, bool isStartupTool = false, TrackEditorTool.GridDescription gridDesc = null, List<TrackEditorSelectable> selectedItems = null)
	{
		// Clean-up
		Vector3 cursorPosition = Vector3.zero;
		bool keepCursorPosition = false;
		if (m_currentTool != null)
		{
			// The outgoing tool's grid and selection replace the arguments, and the list is copied
			// before that tool is destroyed.
			gridDesc = m_currentTool.GridDesc;
			selectedItems = new List<TrackEditorSelectable>(m_currentTool.SelectedItems);
			// The cursor position is kept only when the outgoing tool is a TrackEditorCursorTool
			// and is applied only if the new tool is one too.
			if (m_currentTool is TrackEditorCursorTool)
			{
				cursorPosition = (m_currentTool as TrackEditorCursorTool).CursorPosition;
				keepCursorPosition = true;
			}
			OnLeaveTool(m_currentTool);
			UnityEngine.Object.Destroy(m_currentTool.gameObject);
			m_currentTool = null;
		}
		m_currentTool = null;

		// Setup new
		if (toolPrefab != null)
		{
			// Create current tool prefab
			m_currentTool = UnityEngine.Object.Instantiate(toolPrefab);
			if (m_currentTool != null)
			{
				m_currentToolPrefab = toolPrefab;
				// Store proper button index
				for (int i = 0; i < m_toolButtonPrefabs.Length; ++i)
				{
					// The loop runs over the button array's length but indexes the tool array,
					// which relies on equal lengths; a prefab that is not found leaves the
					// previous index.
					if (m_toolPrefabs[i] == toolPrefab)
					{
						m_currentButtonIndex = i;
						break;
					}
				}

				// Setup tool
				m_currentTool.Setup(m_player, m_trackSpline, m_camera, m_grid, m_trackHeight, m_editorSelectablesLayerMask, m_gridPlaneLayerMask, m_canvas, m_presetsDb, m_trackEditor);
				m_currentTool.transform.parent = transform;

				// Switch tool
				// Keep grid...
				if (gridDesc != null)
				{
					m_currentTool.GridDesc = gridDesc;
				}

				// Keep selected items...
				if (selectedItems != null)
				{
					m_currentTool.SelectedItems = selectedItems;
				}

				// Enter tool
				OnEnterTool(m_currentTool, isStartupTool);

				// Select previously selected items
				if (selectedItems != null)
				{
					// Carried-over items are marked Selected again only after the new tool has
					// been entered.
					for (int i = 0; i < selectedItems.Count; ++i)
					{
						selectedItems[i].Selected = true;
					}
				}

				// Keep cursor position
				if (m_currentTool is TrackEditorCursorTool && keepCursorPosition)
				{
					(m_currentTool as TrackEditorCursorTool).CursorPosition = cursorPosition;
				}
			}
		}

		// Refresh other stuff
		if (toolPrefab is TrackEditorOptionsTool)
		{
			// Also runs when no tool was created, as long as the prefab is an options tool; a null
			// prefab never matches.
			m_canvas.RefreshInteractableButtons(this);
		}
	}

	/// <summary>
	/// SetupTool runs before tool.OnEnter so that any per-group settings are in place when the tool
	/// enters.
	/// </summary>
	protected virtual void OnEnterTool(TrackEditorTool tool, bool isStartupTool)
	{
		// Prepare tool
		SetupTool(tool);

		// Enter tool
		tool.OnEnter(isStartupTool, !m_initialized);
	}

	protected virtual void OnLeaveTool(TrackEditorTool tool)
	{
		tool.OnLeave();
	}

	protected virtual void SetupTool(TrackEditorTool tool)
	{
		// Outside the sub-spline group a preset tool ends at the track spline's first control
		// point and works on the whole spline.
		if (tool is TrackEditorPresetTool && !(this is TrackEditorToolGroup_SubSpline))
		{
			(tool as TrackEditorPresetTool).EndPoint = m_trackSpline.ControlPoints[0];
			(tool as TrackEditorPresetTool).UseSubSpline = false;
		}
	}

	/// <summary>
	/// Only a button turning on counts, and turning on the tool already active is ignored.
	/// </summary>
	private void OnToolButtonToggled(bool value, TrackEditorTool toolPrefab)
	{
		// ignore deactivated events
		if (value && toolPrefab != m_currentToolPrefab)
		{
			SetCurrentTool(toolPrefab);
		}
	}

	/// <summary>
	/// Selects the default prefab and button index without instantiating anything.
	/// </summary>
	protected void InitializeCurrentIndex()
	{
		if (m_defaultPrefabIndex >= 0 && m_defaultPrefabIndex < m_toolPrefabs.Length)
		{
			m_currentToolPrefab = m_toolPrefabs[m_defaultPrefabIndex];
			m_currentButtonIndex = m_defaultPrefabIndex;
		}
	}
	
	private void OnToolLeft(InputActionEventData inputData)
	{
		// A suspended tool blocks cycling in both directions.
		if (m_currentTool.Suspended)
		{
			return;
		}

		// Wraps around, e.g. with 4 buttons index 0 goes to 3; index -1 also goes to 3.
		int targetIndex = m_currentButtonIndex > 0 ? m_currentButtonIndex - 1 : (m_toolButtons.Length - 1);
		// The switch is driven through the button's Toggle, as a press on the button would.
		m_toolButtons[targetIndex].GetComponent<Toggle>().isOn = true;
	}

	private void OnToolRight(InputActionEventData inputData)
	{
		if (m_currentTool.Suspended)
		{
			return;
		}

		// Wraps around, e.g. with 4 buttons index 3 goes to 0; index -1 goes to 0.
		int targetIndex = m_currentButtonIndex < (m_toolButtons.Length - 1) ? m_currentButtonIndex + 1 : 0;
		m_toolButtons[targetIndex].GetComponent<Toggle>().isOn = true;
	}
}
