/*
 * Draws a square reference grid of Vectrosity 3D lines over this object's mesh and fades it in and
 * out. Start allocates one two-point line per grid row and column. Transform moves the object, and
 * RefreshLines lays the lines out along its forward and right axes around the centre of the mesh
 * bounds. FadeIn and FadeOut set a per-tick alpha step that FixedUpdate applies to every line
 * until the grid is fully opaque or fully transparent.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;


public class TrackEditorGrid : MonoBehaviour
{
	[Range(1f, 100f)]
	[SerializeField]
	private int m_cellSize = 12;

	[SerializeField]
	[Range(1f, 1000f)]
	private int m_totalSize = 600;

	[Range(-1f, 1f)]
	[SerializeField]
	private float m_yOffset = -0.01f;

	[SerializeField]
	private Color32 m_color = new Color32(0, 127, 127, byte.MaxValue);

	private VectorLine[] m_lines;

	private int m_curAlpha = byte.MaxValue;

	private bool m_fadeIn;

	private bool m_fadeOut;

	private int m_fadeStep;

	public Vector3 Origin
	{
		get
		{
			return GetComponent<MeshRenderer>().bounds.center;
		}
	}

	public int CellSize
	{
		get
		{
			return m_cellSize;
		}
	}

	public int TotalSize
	{
		get
		{
			return m_totalSize;
		}
	}

	public float YOffset
	{
		get
		{
			return m_yOffset;
		}
	}

	/// <summary>
	/// One line per offset 0, cell, 2·cell and so on up to the total size, for each axis: 600 and
	/// 12 give 51 offsets and 102 lines.
	/// </summary>
	private int LinesCount
	{
		get
		{
			return 2 * (m_totalSize / m_cellSize + 1);
		}
	}

	private void Start()
	{
		VectorManager.useDraw3D = true;
		m_lines = new VectorLine[LinesCount];
		for (int i = 0; i < LinesCount; i++)
		{
			// Both points start at zero, so each line has no length until Transform lays the lines
			// out.
			m_lines[i] = new VectorLine("GridLine", new List<Vector3> { Vector3.zero, Vector3.zero }, 1f);
			m_lines[i].color = m_color;
			m_lines[i].Draw3DAuto();
		}
	}

	private void FixedUpdate()
	{
		if (m_fadeIn)
		{
			// m_curAlpha is an int, so it can pass 255 or drop below 0; it is clamped before the
			// byte cast, and the fade stops on that tick.
			m_curAlpha += m_fadeStep;
			ChangeAlpha((byte)Mathf.Min(m_curAlpha, byte.MaxValue));
			if (m_curAlpha >= byte.MaxValue)
			{
				m_fadeIn = false;
			}
		}
		if (m_fadeOut)
		{
			m_curAlpha -= m_fadeStep;
			ChangeAlpha((byte)Mathf.Max(m_curAlpha, 0));
			if (m_curAlpha <= 0)
			{
				m_fadeOut = false;
			}
		}
	}

	private void OnEnable()
	{
		if (m_lines != null)
		{
			for (int i = 0; i < m_lines.Length; i++)
			{
				m_lines[i].active = true;
			}
		}
	}

	private void OnDisable()
	{
		if (m_lines != null)
		{
			for (int i = 0; i < m_lines.Length; i++)
			{
				m_lines[i].active = false;
			}
		}
	}

	public void Transform(Vector3 pos, Quaternion rot)
	{
		base.transform.position = pos;
		base.transform.rotation = rot;
		RefreshLines();
	}

	public void FadeIn(float duration)
	{
		// A fade in starts only if none is running and the lines are below full alpha; any fade
		// out is cancelled in every case.
		if (!m_fadeIn && !(duration <= 0f) && m_lines[0].color.a < byte.MaxValue)
		{
			m_curAlpha = m_lines[0].color.a;
			// Step is the remaining alpha per fixed tick, truncated to a byte: from 0 with 0.02 s
			// ticks over 1 s it is 5, so about 51 ticks; a step that truncates to 0 never starts
			// the fade.
			m_fadeStep = (byte)((byte.MaxValue - m_curAlpha) * Time.fixedDeltaTime / duration);
			m_fadeIn = m_fadeStep > 0;
		}
		m_fadeOut = false;
	}

	public void FadeOut(float duration)
	{
		if (!m_fadeOut && !(duration <= 0f) && m_lines[0].color.a > 0)
		{
			m_curAlpha = m_lines[0].color.a;
			m_fadeStep = (byte)(m_curAlpha * Time.fixedDeltaTime / duration);
			m_fadeOut = m_fadeStep > 0;
		}
		m_fadeIn = false;
	}

	private void RefreshLines()
	{
		// The corner lies half the total size back along forward and right from the mesh centre,
		// so the grid is centred on it.
		Vector3 corner = Origin - (m_totalSize >> 1) * base.transform.forward - (m_totalSize >> 1) * base.transform.right;
		int lineIndex = 0;
		// The first loop lays lines parallel to right at each forward offset, the second lines
		// parallel to forward; both use the same offsets, which matches LinesCount.
		for (float offset = 0f; offset <= m_totalSize; offset += m_cellSize)
		{
			VectorLine vectorLine = m_lines[lineIndex];
			List<Vector3> list = new List<Vector3>();
			list.Add(corner + base.transform.forward * offset);
			list.Add(corner + base.transform.forward * offset + base.transform.right * m_totalSize);
			vectorLine.points3 = list;
			lineIndex++;
		}
		for (float offset = 0f; offset <= m_totalSize; offset += m_cellSize)
		{
			VectorLine vectorLine = m_lines[lineIndex];
			List<Vector3> list = new List<Vector3>();
			list.Add(corner + base.transform.right * offset);
			list.Add(corner + base.transform.right * offset + base.transform.forward * m_totalSize);
			vectorLine.points3 = list;
			lineIndex++;
		}
	}

	private void ChangeColor(Color32 color)
	{
		for (int i = 0; i < LinesCount; i++)
		{
			m_lines[i].color = color;
		}
	}

	private void ChangeAlpha(byte alpha)
	{
		for (int i = 0; i < LinesCount; i++)
		{
			m_lines[i].color = new Color32(m_lines[i].color.r, m_lines[i].color.g, m_lines[i].color.b, alpha);
		}
	}
}
