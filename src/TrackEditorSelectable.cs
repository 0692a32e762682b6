/*
 * Base behaviour for editable track elements, which keeps highlight, selection, enabled, visible
 * and helper state and turns each change into a colour and scale via SetVisual. Subclasses supply
 * the geometry through the abstract Do* methods, which the public Move, Rotate, Curve, ChangeWidth
 * and Destroy wrap with icon and neighbour upkeep. Control enabling is requested by ShowLegend
 * through two flags that Update consumes on the next frame. Elements form a doubly linked chain
 * through LeftNeighbour and RightNeighbour. Screen icons are created on demand under the assigned
 * Canvas, so Canvas must be set before an icon is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;

public abstract class TrackEditorSelectable : MonoBehaviour
{
	public enum EMoveDirection
	{
		Left,
		Right,
		Up,
		Down,
		All2D,
		ElevationUp,
		ElevationDown
	}

	public enum ERotationAxis
	{
		Yaw,
		Pitch,
		Roll
	}

	protected const float m_selectionDistance = 4f;

	[SerializeField]
	protected Color m_originalColor = Color.white;
	[SerializeField]
	[Range(0.1f, 10f)]
	protected float m_originalScale = 1f;
	[SerializeField]
	protected Color m_highlightColor = Color.white;
	[SerializeField]
	[Range(0.1f, 10f)]
	protected float m_highlightScale = 1.5f;
	[SerializeField]
	protected Color m_selectColor = Color.white;
	[SerializeField]
	[Range(0.1f, 10f)]
	protected float m_selectScale = 2f;
	[SerializeField]
	[Range(0f, 1f)]
	protected float m_disabledColorMultiplier = .5f;

	private bool m_enabled = true;
	private bool m_visible = true;
	private bool m_isHelper;
	private bool m_highlighted;
	private bool m_selected;

	[SerializeField]
	private Image m_typeIconPrefab;
	[SerializeField]
	private Image m_infoIconPrefab;
	private Image m_typeIcon;
	private Image m_infoIcon;
	private TrackEditorSelectable m_leftNeighbour;
	private TrackEditorSelectable m_rightNeighbour;
	private bool m_requestEnableControls;
	private bool m_requestDisableControls;

	private Canvas m_canvas;

	#region Properties

	public TrackEditorSpline TrackEditorSpline { get; set; }

	public Bezier TrackSpline { get; set; }

	public TrackEditor TrackEditor { get; set; }

	public bool IgnoreLegend { protected get; set; }

	public Camera Camera { protected get; set; }

	public bool IsFinalized { get; protected set; }

	public Canvas Canvas
	{
		protected get { return m_canvas; }
		// Passes the new canvas to a child gizmo, if there is one, only when the value actually
		// changes.
		set
		{
			if(m_canvas != value)
			{
				m_canvas = value;
				TrackEditorGizmo gizmo = GetComponentInChildren<TrackEditorGizmo>();
				if(gizmo != null)
				{
					gizmo.Canvas = m_canvas;
				}
			}
		}
	}

	public TrackEditorSelectable LeftNeighbour
	{
		get { return m_leftNeighbour; }
		set
		{
			m_leftNeighbour = value;
			OnSetLeftNeighbour();
		}
	}

	public TrackEditorSelectable RightNeighbour
	{
		get { return m_rightNeighbour; }
		set
		{
			m_rightNeighbour = value;
			OnSetRightNeighbour();
		}
	}

	public bool IsHelper
	{
		get { return m_isHelper; }
		// A helper is kept inactive whatever Visible says, is drawn white at scale 2.5, loses its
		// type icon and controls, and counts as finalized at once.
		set
		{
			if(m_isHelper != value)
			{
				m_isHelper = value;
				gameObject.SetActive(!m_isHelper && m_visible);
				SetVisual(m_isHelper ? Color.white : m_enabled ? m_originalColor : Color.gray*1.5f, m_isHelper ? 2.5f : m_originalScale);
				ShowLegend(false);
				ShowTypeIcon(!m_isHelper);
				EnableControls(false);

				if(m_isHelper)
				{
					IsFinalized = true;
				}
			}
		}
	}

	public bool Highlighted
	{
		get { return m_highlighted; }
		// Requests are ignored while selected, so the select colour and scale stay in place;
		// m_highlighted keeps its old value.
		set
		{
			if(m_highlighted != value)
			{
				if(!m_selected)
				{
					m_highlighted = value;
					SetVisual(m_highlighted ? m_highlightColor : m_enabled ? m_originalColor : Color.gray*1.5f, m_highlighted ? m_highlightScale : m_originalScale);
					OnSetHighlighted(value);
				}
			}
		}
	}

	public bool Selected
	{
		get { return m_selected; }
		set
		{
			if(m_selected != value)
			{
				// Highlight is cleared while m_selected is still false, because once it is true
				// the Highlighted setter ignores all changes.
				if(value)
				{
					Highlighted = false;
				}

				m_selected = value;
				OnSetSelected(value);
				SetVisual(m_selected ? m_selectColor : m_enabled ? m_originalColor : Color.gray*1.5f, m_selected ? m_selectScale : m_originalScale);
				ShowLegend(m_selected);
			}
		}
	}

	public bool Enabled
	{
		get { return m_enabled; }
		set
		{
			if(m_enabled != value)
			{
				// Highlight and selection are dropped before m_enabled changes, so those setters
				// restore colour using the old enabled state, and the final SetVisual then applies
				// the grey or original colour.
				if(!value)
				{
					Highlighted = false;
					Selected = false;
				}

				m_enabled = value;
				SetVisual(m_enabled ? m_originalColor : Color.gray*1.5f, m_originalScale);
				ShowLegend(false);
				OnSetEnabled(value);
			}
		}
	}

	public bool Visible
	{
		get { return m_visible; }
		set
		{
			if(m_visible != value)
			{
				if(!value)
				{
					Highlighted = false;
					Selected = false;
					// Pending control requests are carried out now, because once the GameObject is
					// inactive Update stops running and would never consume them.
					if(m_requestEnableControls)
					{
						EnableControls(true);
						m_requestEnableControls = false;
					}
					if(m_requestDisableControls)
					{
						EnableControls(false);
						m_requestDisableControls = false;
					}
				}

				m_visible = value;
				// Matches the IsHelper setter: the object is active only when visible and not a
				// helper.
				gameObject.SetActive(m_visible && !m_isHelper);
				ShowLegend(false);
				OnSetVisible(value);
			}
		}
	}

	public bool BlockRenderPointsRefresh { get; set; }

	public bool Suspended { get; set; }

	#endregion

	public abstract bool IsCursorOver(Vector3 cursorPos, ref float sqrDist);
	public abstract void RemoveFromSpline();
	public abstract void StartMove();
	public abstract void StopMove();
	public abstract void InvalidateOriginalTangents();
	public abstract bool IsOnScreen(Vector3 moveDir);
	public abstract void ApplyDirGlobalLimitsConstraints(ref Vector3 moveDir);
	public abstract bool CanBeCurved();
	public abstract bool CanBeDeleted();


	/// <summary>
	/// DoMove returns the final position, which may differ from current plus moveDir when a
	/// subclass constrains it; icons follow afterwards.
	/// </summary>
	public void Move(Vector3 moveDir)
	{
		Vector3 newPos = DoMove(moveDir);
		transform.position = newPos;
		RefreshIconsPos();
	}

	/// <summary>
	/// Sets the position directly, bypassing DoMove and the icon refresh, and leaves follow-up work
	/// to the OnSetPosition hook.
	/// </summary>
	public void SetPosition(Vector3 position)
	{
		transform.position = position;
		OnSetPosition(position);
	}

	public void Rotate(float angle, ERotationAxis axis, bool rotateHelperNeighbours)
	{
		DoRotate(angle, axis, rotateHelperNeighbours);
		RefreshIconsPos();
	}

	public void Curve(float angle)
	{
		DoCurve(angle);
	}

	public void ChangeWidth(float increment)
	{
		DoChangeWidth(increment);
	}

	public void SnapToGrid()
	{
		Vector3 newPos = ComputeSnappedPos(transform.position);
		// Moves smaller than 0.1 are skipped, and the move still goes through DoMove, so subclass
		// constraints may stop the result from landing exactly on the grid.
		if(Vector3.Distance(newPos, transform.position) > 0.1f)
		{
			Vector3 newerPos = DoMove(newPos-transform.position);
			transform.position = newerPos;
			RefreshIconsPos();
		}
	}

	public virtual void RefreshRenderPoints(bool refreshLine, bool refreshCollider, bool refreshMesh, bool prioritize)
	{
	}

	public virtual void RefreshRenderPointsAround(bool refreshLine, bool refreshCollider, bool refreshMesh)
	{
	}

	protected abstract Vector3 DoMove(Vector3 moveDir);
	protected abstract void DoRotate(float angle, ERotationAxis axis, bool rotateHelperNeighbours);
	protected abstract void DoCurve(float angle);
	protected abstract void DoChangeWidth(float increment);
	protected abstract void DoDestroy();

	protected virtual void OnSetHighlighted(bool highlighted)
	{
	}

	protected virtual void OnSetSelected(bool selected)
	{
	}

	protected virtual void OnSetEnabled(bool enabled)
	{
	}

	protected virtual void OnSetVisible(bool visible)
	{
	}

	protected virtual void OnSetPosition(Vector3 pos)
	{
	}

	protected virtual void OnSetLeftNeighbour()
	{
	}

	protected virtual void OnSetRightNeighbour()
	{
	}

	protected virtual void Start()
	{
		// Same disabled fallback as the setters, so the first drawn state matches m_enabled before
		// any setter has run.
		SetVisual(m_enabled ? m_originalColor : Color.gray*1.5f, m_originalScale);
		ShowTypeIcon(true);
		IsFinalized = true;
	}

	protected virtual void Update()
	{
		// Control requests
		if(m_requestEnableControls)
		{
			EnableControls(true);
			m_requestEnableControls = false;
		}
		if(m_requestDisableControls)
		{
			EnableControls(false);
			m_requestDisableControls = false;
		}
	}

	protected abstract void SetVisual(Color color, float scaleMultiplier);

	protected void ShowLegend(bool show)
	{
		if(IgnoreLegend)
		{
			return;
		}
		TrackEditorGlobalLegend[] legends = GetComponents<TrackEditorGlobalLegend>();
		// Only the legend indexed by the current tool index is toggled, and only when that index
		// is within the component array.
		if(legends != null && TrackEditor.CurrentToolIndex >= 0 && TrackEditor.CurrentToolIndex < legends.Length)
		{
			legends[TrackEditor.CurrentToolIndex].enabled = show;
		}
		// The two flags are always opposite here, and Update applies them one frame later instead
		// of calling EnableControls now.
		m_requestEnableControls = show;
		m_requestDisableControls = !show;
	}

	protected void ShowTypeIcon(bool show)
	{
		ShowIcon(ref m_typeIcon, m_typeIconPrefab, show);
	}

	protected void ShowInfoIcon(bool show)
	{
		ShowIcon(ref m_infoIcon, m_infoIconPrefab, show);
	}

	protected void ShowIcon(ref Image icon, Image iconPrefab, bool show)
	{
		if(iconPrefab == null)
		{
			return;
		}

		// Showing an icon that already exists, or hiding one that does not, does nothing, so icons
		// are never duplicated.
		if(show && icon == null)
		{
			icon = Instantiate(iconPrefab);
			// The icon is parented to the "Panel/EditorPanel" child of the canvas.
			icon.rectTransform.SetParent(Canvas.transform.Find("Panel/EditorPanel"));
			RefreshIconsPos();
		}
		else if(!show && icon != null)
		{
			Destroy(icon.gameObject);
			icon = null;
		}
	}

	protected abstract Vector3 ComputeIconPos();

	protected abstract void EnableControls(bool enable);

	public void Destroy()
	{
		// Subclass cleanup runs first, then the neighbours are linked to each other so the chain
		// skips this element; each assignment also fires that neighbour's OnSet hook.
		DoDestroy();
		if(LeftNeighbour != null)
		{
			LeftNeighbour.RightNeighbour = RightNeighbour;
		}
		if(RightNeighbour != null)
		{
			RightNeighbour.LeftNeighbour = LeftNeighbour;
		}
		Selected = false;
		Highlighted = false;
		ShowTypeIcon(false);
		ShowInfoIcon(false);
		ShowLegend(false);
		EnableControls(false);

		Destroy(gameObject);
	}

	public void RefreshIconsPos()
	{
		if(m_typeIcon != null)
		{
			// The icon sits at the prefab's own position offset by the screen point of
			// ComputeIconPos; alpha is 0 when z is not positive, which hides the icon for points
			// behind the camera.
			Vector3 iconScreenPos = Canvas.worldCamera.WorldToScreenPoint(ComputeIconPos());
			m_typeIcon.transform.position = m_typeIconPrefab.transform.position + new Vector3(iconScreenPos.x, iconScreenPos.y, 0f);
			m_typeIcon.color = new Color(m_typeIcon.color.r, m_typeIcon.color.g, m_typeIcon.color.b, iconScreenPos.z > 0f ? 1f : 0f);
		}
		if(m_infoIcon != null)
		{
			Vector3 iconScreenPos = Canvas.worldCamera.WorldToScreenPoint(ComputeIconPos());
			m_infoIcon.transform.position = m_infoIconPrefab.transform.position + new Vector3(iconScreenPos.x, iconScreenPos.y, 0f);
			m_infoIcon.color = new Color(m_infoIcon.color.r, m_infoIcon.color.g, m_infoIcon.color.b, iconScreenPos.z > 0f ? 1f : 0f);
		}
	}

	private Vector3 ComputeSnappedPos(Vector3 pos)
	{
		return new Vector3(ComputeSnappedPos(pos.x), ComputeSnappedPos(pos.y), ComputeSnappedPos(pos.z));
	}

	private float ComputeSnappedPos(float pos)
	{
		// Grid lines lie at whole multiples of the camera's GridCellSize, counted from 0.
		float snapOrigin = 0f;
		float snapGridCellSize = Canvas.worldCamera.GetComponent<TrackEditorCamera>().GridCellSize;
		float diff = pos - snapOrigin;
		float n = Mathf.Abs(diff / snapGridCellSize);
		if(diff >= 0f)
		{
			// Rounds to the nearest grid line, with exact halves going away from zero; with a cell
			// size of 2, 3.2 gives n = 1.6 and snaps to 4, and 3.0 gives n = 1.5 and also snaps to
			// 4.
			pos = (n-(int)n < 0.5f) ? snapOrigin + ((int)n)*snapGridCellSize : snapOrigin + ((int)n+1)*snapGridCellSize;
		}
		else
		{
			// Mirror of the positive branch; with a cell size of 2, -3.0 gives n = 1.5, so the
			// fraction is at least 0.5 and it snaps to -4, while -2.6 gives n = 1.3 and snaps to
			// -2.
			pos = (n-(int)n >= 0.5f) ? snapOrigin - ((int)n+1)*snapGridCellSize : snapOrigin - ((int)n)*snapGridCellSize;
		}

		return pos;
	}
}
