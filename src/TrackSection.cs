/*
 * Wraps one piece of a spline-built track and owns the objects generated for it: a road mesh, an
 * enter trigger, optional left and right borders, and spawned modifiers. BeginGenerate creates or
 * reuses the mesh and links it to the previous section's mesh, creating that neighbour's mesh if
 * needed, so most other methods assume it has already run. PostComputeVerticesPass1 rebuilds the
 * trigger and borders once the mesh vertices exist. Pass 2 triangulates and maps the borders, and
 * EndGenerate finalizes every part that exists. Settings such as LOD use, the refresh flag and the
 * trigger handler are stored here and forwarded whenever the matching object exists.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackSection : MonoBehaviour
{
    public delegate void OnDestroyAction(TrackSection section);

    [SerializeField]
    private TrackSectionMesh m_meshPrefab;

    [SerializeField]
    private TrackSectionTrigger m_triggerPrefab;

    [SerializeField]
    private TrackSectionBorder m_borderPrefab;

    [SerializeField]
    private TrackModifierBoostPad m_boostPadPrefab;

    private TrackSectionMesh m_meshInstance;

    private TrackSectionTrigger m_triggerInstance;

    private TrackSectionBorder m_leftBorder;

    private TrackSectionBorder m_rightBorder;

    private TrackSectionTrigger.OnSectionTriggerEnterAction m_triggerEnterDelegate;

    /// <summary>
    /// Captured from the mesh when it is first created, before any editor material is applied, so
    /// RestoreOriginalMaterial can put it back.
    /// </summary>
    private Material m_originalMaterial;

    /// <summary>
    /// Last non-null material passed to GenerateEditorUV; RestoreEditorMaterial reapplies it.
    /// </summary>
    private Material m_editorMaterial;

    /// <summary>
    /// Kept here so that a mesh created later in BeginGenerate receives the value set earlier
    /// through UseLODs.
    /// </summary>
    private bool m_useLOD;

    private TrackSection m_previousSection;

    private TrackSection m_nextSection;

    /// <summary>
    /// Filled by SpawnModifiers with one modifier per distinct coordinate; stays null until then.
    /// </summary>
    private TrackModifier[] m_modifiers;

    private bool m_isPendingEditorRefresh;

    /// <summary>
    /// Recomputed in each PostComputeVerticesPass1. The next section reads it to decide whether to
    /// link its own border to this one.
    /// </summary>
    [SerializeField]
    private bool m_useLeftBorder = true;

    [SerializeField]
    private bool m_useRightBorder = true;

    public Bezier TrackSpline { get; set; }

    public int SectionIndex { get; set; }

    public TrackSectionMesh SectionMesh
    {
        get
        {
            return m_meshInstance;
        }
    }

    public TrackSectionBorder SectionLeftBorder
    {
        get
        {
            return m_leftBorder;
        }
    }

    public TrackSectionBorder SectionRightBorder
    {
        get
        {
            return m_rightBorder;
        }
    }

    public Material EditorMaterial
    {
        get
        {
            return m_editorMaterial;
        }
    }

    public Material CurrentMaterial
    {
        get
        {
            // Unity's implicit bool test also treats a destroyed mesh as absent, so this gives
            // null instead of touching it.
            return m_meshInstance ? m_meshInstance.LOD0Material : null;
        }
    }

    public float Length
    {
        get
        {
            // Zero before BeginGenerate has created the mesh, so such a section adds nothing in
            // LocalToGlobalDistance.
            return m_meshInstance ? m_meshInstance.Length : 0f;
        }
    }

    public List<TrackSectionMesh.VertexGenerationInfo> VerticesGenerationInfo
    {
        get
        {
            return m_meshInstance ? m_meshInstance.VerticesGenerationInfo : null;
        }
        set
        {
            m_meshInstance.VerticesGenerationInfo = value;
        }
    }

    public List<TrackSectionMesh.VertexGenerationInfo> RawVerticesGenerationInfo
    {
        get
        {
            return m_meshInstance ? m_meshInstance.RawVerticesGenerationInfo : null;
        }
        set
        {
            m_meshInstance.RawVerticesGenerationInfo = value;
        }
    }

    public int NumTransversalSubdivisions
    {
        get
        {
            return m_meshInstance ? m_meshInstance.LOD0NumTransversalSubdivisions : 0;
        }
    }

    public bool HasHeightmapChanged { get; set; }

    public bool IsPendingEditorRefresh
    {
        set
        {
            // Forwarded only on change; the stored value is also handed to a mesh created later in
            // BeginGenerate.
            if (m_isPendingEditorRefresh != value)
            {
                m_isPendingEditorRefresh = value;
                if (m_meshInstance)
                {
                    m_meshInstance.IsPendingEditorRefresh = value;
                }
            }
        }
    }

    public TrackSection PreviousSection
    {
        get
        {
            return m_previousSection;
        }
        set
        {
            // Only this mesh's back link is updated here, and only if the mesh exists;
            // BeginGenerate sets both directions of the link when it runs.
            if (m_previousSection != value)
            {
                m_previousSection = value;
                if (m_meshInstance != null)
                {
                    m_meshInstance.PrevSection = m_previousSection ? m_previousSection.m_meshInstance : null;
                }
            }
        }
    }

    public TrackSection NextSection
    {
        get
        {
            return m_nextSection;
        }
        set
        {
            // Sets only this mesh's forward link; the reverse link is set when the next section
            // runs BeginGenerate.
            if (m_nextSection != value)
            {
                m_nextSection = value;
                if (m_meshInstance != null)
                {
                    m_meshInstance.NextSection = m_nextSection ? m_nextSection.m_meshInstance : null;
                }
            }
        }
    }

    public bool UseLODs
    {
        set
        {
            if (m_useLOD != value)
            {
                m_useLOD = value;
                if (m_meshInstance != null)
                {
                    m_meshInstance.UseLODs = value;
                }
            }
        }
    }

    public TrackSectionTrigger.OnSectionTriggerEnterAction TriggerDelegate
    {
        set
        {
            // The old handler is removed from the current trigger before the swap, so no stale
            // handler is left on it. A trigger created later in PostComputeVerticesPass1 is
            // subscribed with the stored value.
            if (m_triggerEnterDelegate != null && m_triggerInstance != null)
            {
                m_triggerInstance.OnSectionTriggerEnter -= m_triggerEnterDelegate;
            }

            m_triggerEnterDelegate = value;

            if (m_triggerEnterDelegate != null && m_triggerInstance != null)
            {
                m_triggerInstance.OnSectionTriggerEnter += m_triggerEnterDelegate;
            }
        }
    }

    public OnDestroyAction OnDestroyEvent { get; set; }

    private void Start()
    {
        // Every section starts with this flag set; only callers clear it.
        HasHeightmapChanged = true;
    }

    private void OnDestroy()
    {
        // Lets an owner drop its reference to this section; nothing happens if no callback was
        // set.
        if (OnDestroyEvent != null)
        {
            OnDestroyEvent(this);
        }
    }

    public bool BeginGenerate()
    {
        // The spline and both of these prefabs are required. The border prefab is not checked here
        // and is used only in PostComputeVerticesPass1.
        if (TrackSpline == null || m_meshPrefab == null || m_triggerPrefab == null)
        {
            Debug.LogError("Invalid member in TrackSection instance.");
            return false;
        }

        // The mesh is created once and reused on later regenerations. The refresh flag and the
        // original material are captured only at creation.
        if (m_meshInstance == null)
        {
            m_meshInstance = Instantiate(m_meshPrefab);
            m_meshInstance.IsPendingEditorRefresh = m_isPendingEditorRefresh;
            m_originalMaterial = m_meshInstance.OriginalMaterial;
        }

        // These are reapplied on every call so that a changed spline, index or LOD setting reaches
        // the reused mesh.
        m_meshInstance.transform.parent = transform;
        m_meshInstance.TrackSpline = TrackSpline;
        m_meshInstance.SectionIndex = SectionIndex;
        m_meshInstance.UseLODs = m_useLOD;

        // Create and stitch previous section mesh if necessary
        if (PreviousSection != null)
        {
            // If the previous section has not generated yet, its mesh is created here so the two
            // can be stitched now, and it is given this section's original material. When that
            // section later runs BeginGenerate, it reuses this mesh and parents it.
            if (PreviousSection.m_meshInstance == null)
            {
                PreviousSection.m_meshInstance = Instantiate(m_meshPrefab);
                PreviousSection.m_originalMaterial = m_originalMaterial;
            }

            m_meshInstance.PrevSection = PreviousSection.m_meshInstance;
            PreviousSection.m_meshInstance.NextSection = m_meshInstance;
        }

        // The caller gets the mesh's result; the checks above are the only other path to false.
        return m_meshInstance.BeginGenerate();
    }

    public void EndGenerate(bool clearProcedural, Track track)
    {
        // Requires the mesh from BeginGenerate. The trigger and borders are optional because they
        // exist only after PostComputeVerticesPass1.
        m_meshInstance.EndGenerate(clearProcedural);

        if (m_triggerInstance != null)
        {
            m_triggerInstance.EndGenerate();
        }

        if (m_leftBorder != null)
        {
            m_leftBorder.EndGenerate(clearProcedural);
        }

        if (m_rightBorder != null)
        {
            m_rightBorder.EndGenerate(clearProcedural);
        }
    }

    public void PreComputeVertices(bool outputInRawInfo)
    {
        m_meshInstance.ComputeVerticesGenerationInfo(outputInRawInfo);
    }

    public void RefreshSplineTimes()
    {
        if (m_meshInstance != null)
        {
            m_meshInstance.RefreshSplineTimes();
        }
    }

    public void GenerateVertices()
    {
        m_meshInstance.GenerateVertices();
    }

    public void StitchToPreviousSection()
    {
        if (m_meshInstance != null)
        {
            m_meshInstance.StitchToPreviousSection();
        }
    }

    public void GenerateEditorUV(Material material)
    {
        // A null material keeps the current one and only regenerates the UVs in Half wrap mode; a
        // non-null one is also stored as the editor material.
        if (material != null)
        {
            m_meshInstance.LOD0Material = material;
            m_editorMaterial = material;
        }
        m_meshInstance.GenerateUV(TrackSectionGeometry.EUVWrapMode.Half);
    }

    public void RestoreOriginalMaterial()
    {
        // Does nothing until BeginGenerate has captured a material.
        if (m_originalMaterial != null)
        {
            m_meshInstance.LOD0Material = m_originalMaterial;
        }
    }

    public void RestoreEditorMaterial()
    {
        // If no editor material is stored yet, this only regenerates Half-mode UVs and leaves the
        // material as it is.
        GenerateEditorUV(m_editorMaterial);
    }

    public void SetMaterial(Material material)
    {
        m_meshInstance.LOD0Material = material;
    }

    public void SetVisible(bool visible)
    {
        // Hides only the road mesh object. The trigger, borders and modifiers are parented to the
        // section, not to the mesh, and keep their state.
        m_meshInstance.gameObject.SetActive(visible);
    }

    public void ClearInGameOnlyData()
    {
        // Removes the play-only parts (trigger, borders, modifiers) and keeps the road mesh.
        if (m_triggerInstance != null)
        {
            Destroy(m_triggerInstance.gameObject);
        }

        if (m_useLeftBorder)
        {
            Destroy(m_leftBorder.gameObject);
        }

        if (m_useRightBorder)
        {
            Destroy(m_rightBorder.gameObject);
        }

        if (m_modifiers != null)
        {
            for (int i = 0; i < m_modifiers.Length; ++i)
            {
                Destroy(m_modifiers[i].gameObject);
                m_modifiers[i] = null;
            }
        }
    }

    public void PostComputeVerticesPass1()
    {
        // Normals and Mirror-mode UVs are built from the vertices computed earlier, so this pass
        // has to follow vertex generation.
        m_meshInstance.GenerateNormals();
        m_meshInstance.GenerateUV(TrackSectionGeometry.EUVWrapMode.Mirror);

        bool success = true;

        // Create trigger now that mesh has been generated; a trigger from an earlier pass goes,
        // with the handler it holds.
        if (m_triggerInstance != null)
        {
            Destroy(m_triggerInstance.gameObject);
        }
        m_triggerInstance = Instantiate(m_triggerPrefab);
        m_triggerInstance.transform.parent = transform;
        m_triggerInstance.SectionMesh = m_meshInstance;
        m_triggerInstance.SectionIndex = SectionIndex;
        // Subscribing here carries the handler set through TriggerDelegate over to each new
        // trigger.
        m_triggerInstance.OnSectionTriggerEnter += m_triggerEnterDelegate;
        // Each BeginGenerate result is folded into success, so a single failure stops vertex
        // generation for both borders.
        success &= m_triggerInstance.BeginGenerate();

        // Create borders now that mesh has been generated
        m_useLeftBorder = true;
        m_useRightBorder = true;
        // Both flags are reset above so that a section regenerated with new curvature can get its
        // borders back. Borders are dropped only when the curvature at both the start point
        // (SectionIndex) and the end point (SectionIndex + 1) has a magnitude of exactly 180.
        if (Mathf.Abs(TrackSpline.GetCurvature(SectionIndex)) == 180f &&
            Mathf.Abs(TrackSpline.GetCurvature(SectionIndex + 1)) == 180f)
        {
            m_useLeftBorder = false;
            m_useRightBorder = false;
        }

        if (m_useLeftBorder)
        {
            // An existing border is reused; the next section may already have created it while
            // linking.
            if (m_leftBorder == null)
            {
                m_leftBorder = Instantiate(m_borderPrefab);
            }

            m_leftBorder.transform.parent = transform;
            m_leftBorder.SectionMesh = m_meshInstance;
            m_leftBorder.SectionIndex = SectionIndex;
            m_leftBorder.TrackSide = TrackSectionMesh.ETrackSide.Left;

            // Cleared first so a stale link does not survive when the previous section has no left
            // border.
            m_leftBorder.PrevBorder = null;
            if (PreviousSection != null && PreviousSection.m_useLeftBorder)
            {
                // The previous section may not have reached this pass yet, so its border is
                // created here for linking and later reused by that section.
                if (PreviousSection.m_leftBorder == null)
                {
                    PreviousSection.m_leftBorder = Instantiate(m_borderPrefab);
                }

                m_leftBorder.PrevBorder = PreviousSection.m_leftBorder;
                PreviousSection.m_leftBorder.NextBorder = m_leftBorder;
            }

            success &= m_leftBorder.BeginGenerate();
        }

        if (m_useRightBorder)
        {
            if (m_rightBorder == null)
            {
                m_rightBorder = Instantiate(m_borderPrefab);
            }

            m_rightBorder.transform.parent = transform;
            m_rightBorder.SectionMesh = m_meshInstance;
            m_rightBorder.SectionIndex = SectionIndex;
            m_rightBorder.TrackSide = TrackSectionMesh.ETrackSide.Right;

            m_rightBorder.PrevBorder = null;
            if (PreviousSection != null && PreviousSection.m_useRightBorder)
            {
                if (PreviousSection.m_rightBorder == null)
                {
                    PreviousSection.m_rightBorder = Instantiate(m_borderPrefab);
                }

                m_rightBorder.PrevBorder = PreviousSection.m_rightBorder;
                PreviousSection.m_rightBorder.NextBorder = m_rightBorder;
            }

            success &= m_rightBorder.BeginGenerate();
        }

        if (success)
        {
            if (m_useLeftBorder)
            {
                m_leftBorder.GenerateVertices();
            }

            if (m_useRightBorder)
            {
                m_rightBorder.GenerateVertices();
            }
        }
    }

    public void PostComputeVerticesPass2()
    {
        // Pass 1 must have produced this border's vertices, since triangles and UVs are built from
        // them. GenerateUV also reads the previous border's UVs, so the previous section must
        // finish this pass first.
        if (m_useLeftBorder)
        {
            m_leftBorder.FinalizeVisual();
        }

        if (m_useRightBorder)
        {
            m_rightBorder.FinalizeVisual();
        }
    }

    public void ExtractProceduralData(ref TrackProceduralData trackData)
    {
        m_meshInstance.ExtractProceduralData(ref trackData);

        // Borders are reported only while enabled, so a border kept from a pass where it was used
        // is skipped once it is disabled.
        if (m_useLeftBorder && m_leftBorder != null)
        {
            m_leftBorder.ExtractProceduralData(ref trackData);
        }

        if (m_useRightBorder && m_rightBorder != null)
        {
            m_rightBorder.ExtractProceduralData(ref trackData);
        }
    }

    public void BeginDecorate()
    {
        m_meshInstance.BeginDecorate();
    }

    public void EndDecorate()
    {
        m_meshInstance.EndDecorate();
    }

    public bool Intersects(Renderer geom)
    {
        return m_meshInstance.Intersects(geom);
    }

    /// <summary>
    /// The first argument is this section's first control point index, SectionIndex * (points per
    /// curve - 1). With 4 points per curve, section 2 starts at index 6.
    /// </summary>
    public float LocalToGlobalT(float t)
    {
        return TrackSpline.LocalToGlobalT(SectionIndex * (TrackSpline.ControlPointsPerCurveCount - 1), t);
    }

    public float LocalToGlobalDistance(float dist)
    {
        // Walks back through PreviousSection links, adding each earlier section's length, and
        // stops at index 0 or at a missing link. Example: at section 2 with previous lengths 15
        // and 10, a dist of 3 gives 28.
        float precedingLength = 0f;

        TrackSection section = this;
        while (section.PreviousSection != null && section.SectionIndex > 0)
        {
            precedingLength += section.PreviousSection.Length;
            section = section.PreviousSection;
        }

        return precedingLength + dist;
    }

    public bool WritingHeightmap
    {
        get
        {
            return m_meshInstance != null && m_meshInstance.WritingHeightmap;
        }
    }

    public void WriteToHeightmap(ref Heightmap heightmap, bool deepYield, bool useMesh)
    {
        if (m_meshInstance != null)
        {
            // The coroutine runs on this component so that StopAllCoroutines in
            // TerminateHeightmapWriting can stop it.
            StartCoroutine(m_meshInstance.WriteToHeightmap(heightmap, deepYield, useMesh));
        }
    }

    public void TerminateHeightmapWriting()
    {
        // Stops every coroutine on this component, not just the heightmap write, before ending the
        // mesh's threads.
        StopAllCoroutines();
        if (m_meshInstance != null)
        {
            m_meshInstance.TerminatePendingThreads(true, false);
        }
    }

    public void TerminateBorderValidation()
    {
        // Same thread termination as TerminateHeightmapWriting but with the two flags swapped, and
        // without stopping coroutines.
        if (m_meshInstance != null)
        {
            m_meshInstance.TerminatePendingThreads(false, true);
        }
    }

    public void SpawnModifiers(Track track, float sectionStartDistance, TrackModifier.ModifierSaveData[] modifiersData, TrackModifier.TrackModifierEntry[] modifierPrefabs)
    {
        // Null data returns without changing m_modifiers, so any earlier modifiers stay.
        if (modifiersData == null)
        {
            return;
        }

        // The first pass counts distinct coordinates with a linear search, and duplicates share
        // one slot. Example: coordinates A, B, A give two slots.
        List<Vector2> tracker = new List<Vector2>(modifiersData.Length);
        int numModifiers = 0;
        for (int i = 0; i < modifiersData.Length; ++i)
        {
            bool alreadySeen = false;
            for (int j = 0; j < tracker.Count; ++j)
            {
                if (modifiersData[i].m_coordinates == tracker[j])
                {
                    alreadySeen = true;
                    break;
                }
            }

            if (alreadySeen == false)
            {
                ++numModifiers;
                tracker.Add(modifiersData[i].m_coordinates);
            }
        }
        // Emptied so the second pass can track again which coordinates it has handled.
        tracker.Clear();

        m_modifiers = new TrackModifier[numModifiers];

        int currentModifierIndex = 0;
        int currentRealIndex = 0;
        // Only the first entry for a coordinate is considered, and it uses the first prefab whose
        // type matches. Later entries with the same coordinate are skipped even if the first entry
        // found no prefab.
        for (; currentModifierIndex < modifiersData.Length; ++currentModifierIndex)
        {
            bool alreadySeen = false;
            for (int i = 0; i < tracker.Count; ++i)
            {
                if (modifiersData[currentModifierIndex].m_coordinates == tracker[i])
                {
                    alreadySeen = true;
                    break;
                }
            }

            if (alreadySeen == false)
            {
                for (int i = 0; i < modifierPrefabs.Length; ++i)
                {
                    if (modifierPrefabs[i].m_type == modifiersData[currentModifierIndex].m_type)
                    {
                        m_modifiers[currentRealIndex] = Instantiate<TrackModifier>(modifierPrefabs[i].m_prefab);
                        m_modifiers[currentRealIndex].transform.parent = transform;
                        m_modifiers[currentRealIndex].SectionCoordinates = modifiersData[currentModifierIndex].m_coordinates;
                        // The modifier's mesh is built from the track, this section's starting
                        // distance and its current length.
                        m_modifiers[currentRealIndex].ComputeMesh(track, sectionStartDistance, Length);

                        tracker.Add(modifiersData[currentModifierIndex].m_coordinates);
                        ++currentRealIndex;
                        break;
                    }
                }
                // If no prefab matches the type, no slot is filled; the array is cut down to the
                // spawned modifiers below.
                tracker.Add(modifiersData[currentModifierIndex].m_coordinates);
            }
        }
        System.Array.Resize(ref m_modifiers, currentRealIndex);
    }

    public void ApplyModifiers(TrackProceduralData.TrackData trackData, ShipBehavior ship)
    {
        // Does nothing without a ship or before SpawnModifiers has run.
        if (ship == null || m_modifiers == null)
        {
            return;
        }

        for (int i = 0; i < m_modifiers.Length; ++i)
        {
            // Every slot holds a spawned modifier, so none needs a null test.
            m_modifiers[i].Apply(trackData, ship);
        }
    }

    public void InvalidateModifiersTracking()
    {
        if (m_modifiers == null)
        {
            return;
        }

        // Forwards to each spawned modifier; does nothing before SpawnModifiers has filled the
        // array.
        for (int i = 0; i < m_modifiers.Length; ++i)
        {
            m_modifiers[i].InvalidateTracking();
        }
    }

    public void CleanupModifiersTracking()
    {
        if (m_modifiers == null)
        {
            return;
        }

        for (int i = 0; i < m_modifiers.Length; ++i)
        {
            m_modifiers[i].CleanupTracking();
        }
    }
}
