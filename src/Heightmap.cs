/*
 * Stores a grid of track-surface heights over a rectangle centred on the world origin and turns it
 * into a smoothed terrain height field. Samples are written with AddPosition and read back with
 * GetHeight, IsOccupied and GetClosestInoccupiedPos. Each of these maps a world (x, z) point to a
 * cell by its offset from the lower-left corner. ProcessHeightmap runs a worker thread that
 * spreads the sampled heights outward by Manhattan distance, blends them toward a fill height and
 * optionally box-blurs them. CopyTo copies the cells into another heightmap on a second thread.
 * Both are coroutines that set IsBusy and poll a running flag each frame until their thread ends,
 * so the cells should not be written elsewhere meanwhile.
 */
using System;
using System.Collections;
using System.Threading;
using UnityEngine;

public class Heightmap
{
    /// <summary>
    /// One grid cell: the nearest track sample written to it, plus scratch fields used only while
    /// ProcessHeightmap_Job runs.
    /// </summary>
    private struct SHeightmapCell
    {
        public bool m_isSet;
        public Vector2 m_gridPos;
        public float m_height;
        /// <summary>
        /// Ground-plane distance from the stored sample to the cell corner; float.MaxValue means no
        /// sample yet, and 0 after DefaultTo means no AddPosition can ever replace it.
        /// </summary>
        public float m_sampleDistance;
        /// <summary>
        /// Snapshot of m_height taken during processing, so the four-neighbour lowering reads
        /// heights recorded before a cell was adjusted in that pass.
        /// </summary>
        public float m_originalHeight;

        /// <summary>
        /// m_manhattanDistance holds the step count to the nearest set cell, and m_heightTmp holds
        /// the box-blur result before it is applied.
        /// </summary>
        public bool m_isSetTmp;
        public int m_manhattanDistance;
        public float m_heightTmp;

        public void Initialize(Vector2 gridPos)
        {
            m_isSet = false;
            m_gridPos = gridPos;
            m_height = 0.0f;
            m_sampleDistance = float.MaxValue;
        }

        /// <summary>
        /// Unlike Initialize, this keeps m_gridPos, which stays fixed for the cell's lifetime.
        /// </summary>
        public void Clear()
        {
            m_isSet = false;
            m_height = 0.0f;
            m_sampleDistance = float.MaxValue;
        }

        public void DefaultTo(float height)
        {
            m_isSet = true;
            m_height = height;
            m_sampleDistance = 0.0f;
        }

        public void Set(bool isSet, float height, float sampleDistance)
        {
            m_isSet = isSet;
            m_height = height;
            m_sampleDistance = sampleDistance;
        }

        /// <summary>
        /// Copies only the sample fields and grid position; the processing fields start at their
        /// defaults in the copy.
        /// </summary>
        public SHeightmapCell Copy()
        {
            SHeightmapCell copyInstance = new SHeightmapCell();
            copyInstance.m_isSet = m_isSet;
            copyInstance.m_gridPos = m_gridPos;
            copyInstance.m_sampleDistance = m_sampleDistance;
            copyInstance.m_height = m_height;
            return copyInstance;
        }
    }

    private SHeightmapCell[,] m_cells;
    private Thread m_processThread;
    private bool m_isProcessThreadRunning;

    private int m_jobDilateSize;	
    private float m_jobFillHeight;
    private int m_jobBlurDepth;
    
    private Thread m_copyThread;
    private bool m_isCopyThreadRunning;

    /// <summary>
    /// Destination of CopyTo; it is replaced by a new heightmap when the given one is null or a
    /// different size, so callers read CopyResult afterwards.
    /// </summary>
    private Heightmap m_jobDstHeightmap;

    public bool IsBusy { get; set; }
    public bool DeepYield { get; set; }	
    private float Width { get; set; }
    private float Height { get; set; }
    private int NumCellsX { get; set; }
    private int NumCellsY { get; set; }
    private float YOffset { get; set; }
    public Heightmap CopyResult { get { return m_jobDstHeightmap; } }

    /// <summary>
    /// World units per cell, e.g. a width of 1200 over 600 cells gives 2.
    /// </summary>
    private float XGranularity { get { return Width / NumCellsX; } }
    private float YGranularity { get { return Height / NumCellsY; } }
    private Vector2 Center { get { return Vector2.zero; } }
    /// <summary>
    /// Lower-left corner of the covered rectangle, since the centre is always the origin; every
    /// cell index is the offset from here divided by the granularity.
    /// </summary>
    private Vector2 StartPoint { get { return new Vector2(Center.x - Width * 0.5f, Center.y - Height * 0.5f); } }

    public Heightmap(
        float width,
        float height,
        int numCellsX,
        int numCellsY,
        float yOffset)
    {
        Width = width;
        Height = height;
        NumCellsX = numCellsX;
        NumCellsY = numCellsY;
        YOffset = yOffset;

        m_cells = new SHeightmapCell[NumCellsX, NumCellsY];
        for (int x = 0; x < NumCellsX; x++)
        {
            for (int y = 0; y < NumCellsY; y++)
            {
                // m_gridPos is the cell's corner relative to StartPoint, e.g. cell (3, 0) at
                // granularity 2 is (6, 0).
                m_cells[x, y].Initialize(new Vector2(x * XGranularity, y * YGranularity));
            }
        }
    }

    private void OnDisable()
    {
        TerminatePendingThreads();
    }

    private void CopyTo_Job()
    {
        m_isCopyThreadRunning = true;

        try
        {
            // A missing or differently sized destination is replaced by a fresh heightmap with
            // copied cells; a matching one is overwritten in place.
            if (m_jobDstHeightmap == null || m_jobDstHeightmap.NumCellsX != NumCellsX || m_jobDstHeightmap.NumCellsY != NumCellsY)
            {
                m_jobDstHeightmap = new Heightmap(Width, Height, NumCellsX, NumCellsY, YOffset);			

                for (int x = 0, xCount = NumCellsX; x < xCount; x++)
                {
                    for (int y = 0; y < NumCellsY; y++)
                    {
                        m_jobDstHeightmap.m_cells[x, y] = m_cells[x, y].Copy();
                    }
                }
            }
            else
            {
                m_jobDstHeightmap.Width = Width;
                m_jobDstHeightmap.Height = Height;
                m_jobDstHeightmap.YOffset = YOffset;

                for (int x = 0, xCount = NumCellsX; x < xCount; x++)
                {
                    for (int y = 0; y < NumCellsY; y++)
                    {
                        SHeightmapCell srcCell = m_cells[x, y];
                        m_jobDstHeightmap.m_cells[x, y].Set(srcCell.m_isSet, srcCell.m_height, srcCell.m_sampleDistance);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
        }
        finally
        {
            m_isCopyThreadRunning = false;
        }
    }

    public IEnumerator CopyTo(Heightmap dstHeightmap)
    {
        IsBusy = true;

        // On the first call m_copyThread is null, but the flag is false, so IsAlive is never
        // evaluated.
        while (m_isCopyThreadRunning && m_copyThread.IsAlive)
        {
            // job is already copying to a different heightmap, wait for it to complete first
            yield return null;
        }

        m_jobDstHeightmap = dstHeightmap;
        // Raised before the thread starts so the wait below cannot see a stale false and finish
        // before the job has begun.
        m_isCopyThreadRunning = true;
        m_copyThread = new Thread(CopyTo_Job);
        m_copyThread.Start();

        while (m_isCopyThreadRunning && m_copyThread.IsAlive)
        {
            yield return null;
        }

        IsBusy = false;
    }

    public void Clear()
    {
        for (int x = 0; x < NumCellsX; x++)
        {
            for (int y = 0; y < NumCellsY; y++)
            {
                m_cells[x, y].Clear();
            }
        }
    }

    /// <summary>
    /// Samples outside the rectangle are ignored. As an index example at 2 units per cell and a
    /// width of 1200, pos.x = -599 gives (-599 + 600) / 2 = 0.5, truncated to column 0; pos.z picks
    /// the row the same way.
    /// </summary>
    public void AddPosition(Vector3 pos)
    {
        if (pos.x < Center.x - Width * 0.5f || pos.x >= Center.x + Width * 0.5f ||
            pos.z < Center.y - Height * 0.5f || pos.z >= Center.y + Height * 0.5f)
        {
            return;
        }
        
        int nx = (int)((pos.x - StartPoint.x) / XGranularity);
        int ny = (int)((pos.z - StartPoint.y) / YGranularity);

        SHeightmapCell cell = m_cells[nx, ny];

        // A set cell is replaced only by a sample nearer its corner and lower than its current
        // height, so overlapping track pieces keep the lowest surface.
        // Distances are taken on the ground plane (x, z), to the cell's corner in world space.
        if (!cell.m_isSet || Vector2.Distance(new Vector2(pos.x, pos.z), StartPoint + cell.m_gridPos) < cell.m_sampleDistance && cell.m_height > pos.y + YOffset)
        {
            m_cells[nx, ny].Set(true, pos.y + YOffset, Vector2.Distance(new Vector2(pos.x, pos.z), StartPoint + cell.m_gridPos));
        }
    }

    /// <summary>
    /// Resets the cell containing pos to unset, whatever sample wrote it.
    /// </summary>
    public void RemovePosition(Vector3 pos)
    {
        if (pos.x < Center.x - Width * 0.5f || pos.x >= Center.x + Width * 0.5f ||
            pos.z < Center.y - Height * 0.5f || pos.z >= Center.y + Height * 0.5f)
        {
            return;
        }
        
        int nx = (int)((pos.x - StartPoint.x) / XGranularity);
        int ny = (int)((pos.z - StartPoint.y) / YGranularity);

        m_cells[nx, ny].Clear();
    }

    /// <summary>
    /// pos packs world (x, z) as (x, y). Outside the rectangle this flags isOutside and returns
    /// 10000; an inside cell with no sample returns its stored height, which is 0 after Clear.
    /// </summary>
    public float GetHeight(Vector2 pos, ref bool isOutside)
    {
        isOutside = false;

        if (pos.x < Center.x - Width * 0.5f || pos.x >= Center.x + Width * 0.5f ||
            pos.y < Center.y - Height * 0.5f || pos.y >= Center.y + Height * 0.5f)
        {
            isOutside = true;
            return 10000.0f;
        }

        int nx = (int)((pos.x - StartPoint.x) / XGranularity);
        int ny = (int)((pos.y - StartPoint.y) / YGranularity);

        return m_cells[nx, ny].m_height;
    }

    /// <summary>
    /// Points outside the rectangle count as free.
    /// </summary>
    public bool IsOccupied(Vector2 pos)
    {
        if (pos.x < Center.x - Width * 0.5f || pos.x >= Center.x + Width * 0.5f ||
            pos.y < Center.y - Height * 0.5f || pos.y >= Center.y + Height * 0.5f)
        {
            return false;
        }

        int nx = (int)((pos.x - StartPoint.x) / XGranularity);
        int ny = (int)((pos.y - StartPoint.y) / YGranularity);

        return m_cells[nx, ny].m_isSet;
    }

    /// <summary>
    /// Grows a square around pos's cell one cell at a time up to maxDist and moves pos to the
    /// centre of the first unset cell found; pos is left unchanged when none is found or pos starts
    /// outside.
    /// </summary>
    public bool GetClosestInoccupiedPos(ref Vector2 pos, int maxDist, bool useDir, Vector2 dir)
    {
        if (pos.x < Center.x - Width * 0.5f || pos.x >= Center.x + Width * 0.5f ||
            pos.y < Center.y - Height * 0.5f || pos.y >= Center.y + Height * 0.5f)
        {
            return false;
        }

        int nx = (int)((pos.x - StartPoint.x) / XGranularity);
        int ny = (int)((pos.y - StartPoint.y) / YGranularity);

        bool isValid = false;

        // The squares are clipped to the grid, so a pos near a border searches only inside it.
        for (int i = 0; i <= maxDist && !isValid; i++)
        {
            // Each pass rescans the whole square, not just its new ring, and the first hit stops
            // all three loops. The result is the first free cell in x-then-y order at the smallest
            // radius holding one.
            for (int x = Mathf.Max(nx - i, 0); x <= Mathf.Min(nx + i, NumCellsX - 1) && !isValid; x++)
            {
                for (int y = Mathf.Max(ny - i, 0); y <= Mathf.Min(ny + i, NumCellsY - 1) && !isValid; y++)
                {
                    if (!m_cells[x, y].m_isSet)
                    {
                        if (useDir)
                        {
                            Vector2 origin = m_cells[x, y].m_gridPos;
                            Vector2 dest = m_cells[nx, ny].m_gridPos;
                            // With useDir, the candidate must lie within roughly 26 degrees of dir
                            // as seen from pos's cell, taking dir as unit length. Pos's own cell
                            // gives a zero vector, which normalizes to zero, so it never
                            // qualifies.
                            if (Vector2.Dot((origin - dest).normalized, dir) <= 0.9f)
                            {
                                continue;
                            }
                        }

                        isValid = true;
                        // Cell centre in world space, e.g. column 300 at granularity 2 with a
                        // start of -600 gives 600 - 600 + 1 = 1.
                        pos.x = m_cells[x, y].m_gridPos.x + StartPoint.x + XGranularity * 0.5f;
                        pos.y = m_cells[x, y].m_gridPos.y + StartPoint.y + YGranularity * 0.5f;
                    }
                }
            }
        }

        return isValid;
    }

    public void ProcessHeightmap_Job()
    {
        m_isProcessThreadRunning = true;

        try
        {
            // Gives every unset cell the distance to, and the height of, a nearby set cell before
            // any cell is reclassified.
            ComputeManhattanDistances();

            // Cells within m_jobDilateSize of a sample stay set with their spread height, and the
            // rest default to m_jobFillHeight. DefaultTo also marks those cells set, so after this
            // pass IsOccupied is true across the whole grid.
            for (int x = 0; x < NumCellsX; x++)
            {
                for (int y = 0; y < NumCellsY; y++)
                {
                    m_cells[x, y].m_isSet = m_cells[x, y].m_manhattanDistance <= m_jobDilateSize;
                    m_cells[x, y].m_originalHeight = m_cells[x, y].m_height;
                    if (!m_cells[x, y].m_isSet)
                    {
                        m_cells[x, y].DefaultTo(m_jobFillHeight);
                    }
                }
            }

            // The border m_jobDilateSize cells wide is skipped so the neighbour reads at x ± and y
            // ± m_jobDilateSize stay inside the array; border cells keep the first pass's result.
            for (int x = m_jobDilateSize; x < NumCellsX - m_jobDilateSize; x++)
            {
                for (int y = m_jobDilateSize; y < NumCellsY - m_jobDilateSize; y++)
                {
                    m_cells[x, y].m_isSet = m_cells[x, y].m_manhattanDistance <= m_jobDilateSize;
                    m_cells[x, y].m_originalHeight = m_cells[x, y].m_height;
                    if (m_cells[x, y].m_isSet)
                    {
                        // A near cell is lowered to the smallest snapshot height among its own
                        // height and the four cells m_jobDilateSize away on each axis.
                        if (m_cells[x - m_jobDilateSize, y].m_isSet && m_cells[x - m_jobDilateSize, y].m_originalHeight < m_cells[x, y].m_height)
                        {
                            m_cells[x, y].m_height = m_cells[x - m_jobDilateSize, y].m_originalHeight;
                        }
                        if (m_cells[x + m_jobDilateSize, y].m_isSet && m_cells[x + m_jobDilateSize, y].m_originalHeight < m_cells[x, y].m_height)
                        {
                            m_cells[x, y].m_height = m_cells[x + m_jobDilateSize, y].m_originalHeight;
                        }
                        if (m_cells[x, y - m_jobDilateSize].m_isSet && m_cells[x, y - m_jobDilateSize].m_originalHeight < m_cells[x, y].m_height)
                        {
                            m_cells[x, y].m_height = m_cells[x, y - m_jobDilateSize].m_originalHeight;
                        }
                        if (m_cells[x, y + m_jobDilateSize].m_isSet && m_cells[x, y + m_jobDilateSize].m_originalHeight < m_cells[x, y].m_height)
                        {
                            m_cells[x, y].m_height = m_cells[x, y + m_jobDilateSize].m_originalHeight;
                        }

                        // Blends toward the fill height by smoothstep of closeness to the track.
                        // With a dilate size of 10, distance 0 keeps the height, distance 5 gives
                        // smoothstep(0.5) = 0.5 and lands halfway, and distance 10 reaches the
                        // fill height.
                        m_cells[x, y].m_height = m_cells[x, y].m_height + (m_jobFillHeight - m_cells[x, y].m_height) * (1.0f - Mathf.SmoothStep(0.0f, 1.0f, (m_jobDilateSize - m_cells[x, y].m_manhattanDistance) / (float)m_jobDilateSize));
                    }
                    else
                    {
                        m_cells[x, y].DefaultTo(m_jobFillHeight);
                    }
                }
            }

            // Horizontal runs first, so the vertical pass blurs the already blurred rows.
            if (m_jobBlurDepth > 0)
            {
                BoxBlurHorizontal(m_jobBlurDepth);
                BoxBlurVertical(m_jobBlurDepth);
            }
        }
        catch (Exception exception)
        {
            Debug.LogError(exception.Message);
        }
        finally
        {
            // Cleared even after an exception, so the coroutine polling it stops waiting.
            m_isProcessThreadRunning = false;
        }
    }

    /// <summary>
    /// Coroutine that waits for any earlier processing job, stores the parameters for the thread,
    /// then yields one frame at a time until the job ends; IsBusy stays true from the call until
    /// then.
    /// </summary>
    public IEnumerator ProcessHeightmap(int dilateSize, float fillHeight, int blurDepth)
    {
        IsBusy = true;

        while (m_isProcessThreadRunning && m_processThread.IsAlive)
        {
            // job is already processing, we must wait for it to resolve first
            yield return null;
        }

        m_jobDilateSize = dilateSize;
        m_jobFillHeight = fillHeight;
        m_jobBlurDepth = blurDepth;
        m_isProcessThreadRunning = true;
        m_processThread = new Thread(ProcessHeightmap_Job);
        m_processThread.Start();

        while (m_isProcessThreadRunning && m_processThread.IsAlive)
        {
            yield return null;
        }

        IsBusy = false;
    }

    /// <summary>
    /// Blocks the caller until running jobs finish; threads are joined, not stopped early.
    /// </summary>
    public void TerminatePendingThreads()
    {
        if (m_isProcessThreadRunning && m_processThread.IsAlive)
        {
            m_processThread.Join();
            m_processThread = null;
        }

        if (m_isCopyThreadRunning && m_copyThread.IsAlive)
        {
            m_copyThread.Join();
            m_copyThread = null;
        }
    }

    /// <summary>
    /// Sliding-window mean along x for each row. The window spans offset = blurDepth / 2 cells on
    /// each side, so blurDepth 4 and 5 both average 5 cells.
    /// </summary>
    private void BoxBlurHorizontal(int blurDepth)
    {
        int offset = blurDepth / 2;
        int m, row, ny, i;

        for (ny = 0, m = 0; ny < NumCellsY; ny++, m += NumCellsX)
        {
            // Fewer samples fit in the window near the edges, so edge cells average fewer values.
            int windowCount = 0;
            float windowSum = 0.0f;

            // The sweep starts at -offset so the window is filled before the first output cell:
            // with offset 2, x = 0 averages cells 0 to 2, a count of 3.
            for (int x = -offset; x < NumCellsX; x++)
            {
                i = x - offset - 1;

                if (i >= 0)
                {
                    // m is the row's flat start ny * NumCellsX, so this arithmetic recovers row =
                    // ny and column = i, reading cell (i, ny).
                    row = (m + i) / NumCellsX;
                    windowSum -= m_cells[m + i - row * NumCellsX, row].m_height;
                    windowCount--;
                }

                i = x + offset;

                if (i < NumCellsX)
                {
                    row = (m + i) / NumCellsX;
                    windowSum += m_cells[m + i - row * NumCellsX, row].m_height;
                    windowCount++;
                }

                if (x >= 0)
                {
                    row = (m + x) / NumCellsX;
                    m_cells[m + x - row * NumCellsX, row].m_heightTmp = windowSum / windowCount;
                }
            }
        }

        // Applied after the whole sweep so every window averages unblurred heights. A cell only
        // ever takes a lower value, so blurring can lower the surface but never raise it.
        for (int x = 0; x < NumCellsX; x++)
        {
            for (int y = 0; y < NumCellsY; y++)
            {
                if (m_cells[x, y].m_heightTmp < m_cells[x, y].m_height)
                    m_cells[x, y].m_height = m_cells[x, y].m_heightTmp;
            }
        }
    }

    /// <summary>
    /// Same sliding window down each column. m1 is the flat index y * NumCellsX + nx of the output
    /// cell, and the leaving and entering offsets step it to rows y - offset - 1 and y + offset.
    /// </summary>
    public void BoxBlurVertical(int blurDepth)
    {
        int offset = blurDepth / 2;
        int i, nx, ny, leavingOffset = -(offset + 1) * NumCellsX, enteringOffset = offset * NumCellsX;

        for (nx = 0; nx < NumCellsX; nx++)
        {
            int windowCount = 0;
            float windowSum = 0.0f;
            int m1 = -offset * NumCellsX + nx;	// find first value for y=-offset

            for (int y = -offset; y < NumCellsY; y++)
            {
                i = y - offset - 1;

                if (i >= 0)
                {
                    ny = (m1 + leavingOffset) / NumCellsX;
                    windowSum -= m_cells[m1 + leavingOffset - ny * NumCellsX, ny].m_height;
                    windowCount--;
                }

                i = y + offset;

                if (i < NumCellsY)
                {
                    ny = (m1 + enteringOffset) / NumCellsX;
                    windowSum += m_cells[m1 + enteringOffset - ny * NumCellsX, ny].m_height;
                    windowCount++;
                }

                if (y >= 0)
                {
                    ny = m1 / NumCellsX;
                    m_cells[m1 - ny * NumCellsX, ny].m_heightTmp = windowSum / windowCount;
                }

                m1 += NumCellsX;
            }
        }

        for (int x = 0; x < NumCellsX; x++)
        {
            for (int y = 0; y < NumCellsY; y++)
            {
                if (m_cells[x, y].m_heightTmp < m_cells[x, y].m_height)
                    m_cells[x, y].m_height = m_cells[x, y].m_heightTmp;
            }
        }
    }

    /// <summary>
    /// Two-pass distance transform: the forward sweep takes distances from the x - 1 and y - 1
    /// neighbours, and the backward sweep from the x + 1 and y + 1 ones. Together they give each
    /// cell its 4-neighbour step count to the nearest set cell. Each unset cell also copies the
    /// height of the neighbour it took its distance from.
    /// </summary>
    private void ComputeManhattanDistances()
    {
        for (int x = 0; x < NumCellsX; x++)
        {
            for (int y = 0; y < NumCellsY; y++)
            {
                if (m_cells[x, y].m_isSet)
                {
                    m_cells[x, y].m_manhattanDistance = 0;
                    continue;
                }

                // Starts above any distance reachable inside the grid, so cells with no set cell
                // anywhere keep this value.
                m_cells[x, y].m_manhattanDistance = NumCellsX + NumCellsY;
                if (x > 0)
                {
                    m_cells[x, y].m_manhattanDistance = Mathf.Min(m_cells[x, y].m_manhattanDistance, m_cells[x - 1, y].m_manhattanDistance + 1);
                    // On a tie the neighbour checked later wins, since the height is overwritten
                    // whenever the distance matches.
                    if (m_cells[x, y].m_manhattanDistance == m_cells[x - 1, y].m_manhattanDistance + 1)
                    {
                        m_cells[x, y].m_height = m_cells[x - 1, y].m_height;
                    }
                }
                if (y > 0)
                {
                    m_cells[x, y].m_manhattanDistance = Mathf.Min(m_cells[x, y].m_manhattanDistance, m_cells[x, y - 1].m_manhattanDistance + 1);
                    if (m_cells[x, y].m_manhattanDistance == m_cells[x, y - 1].m_manhattanDistance + 1)
                    {
                        m_cells[x, y].m_height = m_cells[x, y - 1].m_height;
                    }
                }
            }
        }

        // Set cells stay at 0 here because no neighbour's distance plus one can equal 0, so their
        // heights are never overwritten.
        for (int x = NumCellsX - 1; x >= 0; x--)
        {
            for (int y = NumCellsY - 1; y >= 0; y--)
            {
                if (x + 1 < NumCellsX)
                {
                    m_cells[x, y].m_manhattanDistance = Mathf.Min(m_cells[x, y].m_manhattanDistance, m_cells[x + 1, y].m_manhattanDistance + 1);
                    if (m_cells[x, y].m_manhattanDistance == m_cells[x + 1, y].m_manhattanDistance + 1)
                    {
                        m_cells[x, y].m_height = m_cells[x + 1, y].m_height;
                    }
                }
                if (y + 1 < NumCellsY)
                {
                    m_cells[x, y].m_manhattanDistance = Mathf.Min(m_cells[x, y].m_manhattanDistance, m_cells[x, y + 1].m_manhattanDistance + 1);
                    if (m_cells[x, y].m_manhattanDistance == m_cells[x, y + 1].m_manhattanDistance + 1)
                    {
                        m_cells[x, y].m_height = m_cells[x, y + 1].m_height;
                    }
                }
            }
        }
    }

    /// <summary>
    /// In debug builds only, renders each cell as a pixel and saves the image as a PNG. Set cells
    /// are shaded by height with blue ten times stronger, e.g. height 50 gives (0.05, 0.05, 0.5),
    /// while unset cells are black.
    /// </summary>
    public void WriteToDebugTexture()
    {
        if (Debug.isDebugBuild)
        {
            Texture2D tex = new Texture2D(NumCellsX, NumCellsY);
            foreach (var cell in m_cells)
            {
                if (cell.m_isSet)
                {
                    tex.SetPixel((int)(cell.m_gridPos.x / XGranularity), (int)(cell.m_gridPos.y / YGranularity), new Color(cell.m_height * 0.001f, cell.m_height * 0.001f, cell.m_height * 0.01f));
                }
                else
                {
                    tex.SetPixel((int)(cell.m_gridPos.x / XGranularity), (int)(cell.m_gridPos.y / YGranularity), Color.black);
                }
            }
            byte[] bytes = tex.EncodeToPNG();
            // FileMode.Create overwrites any earlier image at this fixed path.
            var file = System.IO.File.Open(@"C:/Users/DevUser/Dev/Heightmap.png", System.IO.FileMode.Create);
            var binary = new System.IO.BinaryWriter(file);
            binary.Write(bytes);
            file.Close();
        }
    }
}
