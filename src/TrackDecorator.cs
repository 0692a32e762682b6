/*
 * Spawns track ornaments as children of this object by running configured rule groups over track
 * sections, and saves or restores them. Decorate is a coroutine that handles each rule set whose
 * pass shares a bit with the requested mask. It walks the sections, and the first matching rule
 * group claims a run of sections. Consecutive claims by the same group are merged, and ornaments
 * are spawned for each finished run. It then removes ornaments overlapped by collider-placed ones,
 * checks those against terrain, and can static-batch the meshes. TerminateDecoration stops all of
 * this work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

public class TrackDecorator : SaveDataContainer<TrackDecorator.TrackSaveData>
{
    #region Serialized Variables
    [SerializeField]
    [Tooltip("List of rules to use for spawning ornaments")]
    private List<SRuleGroupCombination> m_ruleSet = new List<SRuleGroupCombination>();
    [SerializeField]
    private string m_ornamentsResourcesPath = string.Empty;
    #endregion

    #region Internal Types
    [Serializable]
    public class TrackSaveData : SaveableObject
    {
        /// <summary>
        /// Filled by BuildSaveData with one entry per child ornament placed with colliders or
        /// geometry. Children without either flag are not saved.
        /// </summary>
        public ITrackOrnament.OrnamentSaveData[] m_trackOrnaments;

        #region SaveableObject implementation
        public override int GetCurrentVersionNumber()
        {
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// Bit flags tested against the int mask given to StartDecorate or BeginDecorate. All (3)
    /// selects both light and heavy rule sets, and a set marked None never passes the test because
    /// masking with 0 gives 0.
    /// </summary>
    public enum EDecorationPass
    {
        None = 0,
        LightOrnaments = 1,
        HeavyOrnaments = 2,
        All = LightOrnaments | HeavyOrnaments,
    }

    /// <summary>
    /// One rule set: the pass it belongs to and the rule groups tried in list order on each
    /// section. A null or empty group list makes Decorate log a warning instead of running it.
    /// </summary>
    [Serializable]
    private struct SRuleGroupCombination
    {
        public EDecorationPass m_decorationPass;

        public List<TrackDecorationRuleGroup> m_ruleGroups;
    }
    #endregion

    #region Public Properties
    public bool IsDecorating
    {
        get;
        set;
    }

    /// <summary>
    /// When true, Decorate yields one frame after every step of its section walk, spreading the
    /// matching over more frames.
    /// </summary>
    public bool DeepYield
    {
        get;
        set;
    }

    public bool NeedRefresh
    {
        get;
        set;
    }

    public float DecorationProgress { get { return m_decorationProgress; } } 
    #endregion

    #region Protected Variables
    private Track m_track;
    private EnvironmentManager m_environmentManager;
    /// <summary>
    /// Bit mask of EDecorationPass values. Only rule sets whose pass shares a bit with it are
    /// applied.
    /// </summary>
    private int m_decorationPasses;
    private float m_decorationProgress;
    #endregion

    #region SaveDataContainer implementation
    public override int GetFileCompatibilityVersion()
    {
        return 4;
    }

    /// <summary>
    /// Counts the qualifying children first so the array is sized exactly, then fills it in a
    /// second pass. Both passes must use the same filter, or the array would be left with empty
    /// slots or be overrun.
    /// </summary>
    public override void BuildSaveData(ref TrackSaveData saveData)
    {
        int nbOrnaments = 0;
        foreach (Transform child in transform)
        {
            ITrackOrnament ornament = child.GetComponent<ITrackOrnament>();
            if (ornament != null)
            {
                if (ornament.PlaceWithColliders || ornament.PlaceWithGeometry)
                {
                    ++nbOrnaments;
                }
            }
        }
        saveData.m_trackOrnaments = new ITrackOrnament.OrnamentSaveData[nbOrnaments];

        int currentNb = 0;
        foreach (Transform child in transform)
        {
            ITrackOrnament ornament = child.GetComponent<ITrackOrnament>();
            if (ornament != null)
            {
                if (ornament.PlaceWithColliders || ornament.PlaceWithGeometry)
                {
                    ITrackOrnament.OrnamentSaveData ornamentData = new ITrackOrnament.OrnamentSaveData();
                    // Position and rotation are stored in world space and scale in local space.
                    ornamentData.m_position = child.position;
                    ornamentData.m_angles = child.rotation.eulerAngles;
                    ornamentData.m_scale = child.localScale;
                    ornamentData.m_prefabPath = ornament.PrefabPath;
                    saveData.m_trackOrnaments[currentNb] = ornamentData;

                    ++currentNb;
                }
            }
        }
    }

    /// <summary>
    /// Instantiates each saved ornament at its saved pose and parents it here. A null saveData does
    /// nothing, and existing children are not cleared first.
    /// </summary>
    public override void SetFromSaveData(TrackSaveData saveData)
    {
        if (saveData != null)
        {
            for (int iOrnament = 0; iOrnament < saveData.m_trackOrnaments.Length; ++iOrnament)
            {
                ITrackOrnament.OrnamentSaveData ornamentData = saveData.m_trackOrnaments[iOrnament];
                GameObject trackOrnamentObject = GameObject.Instantiate(Resources.Load(m_ornamentsResourcesPath + ornamentData.m_prefabPath, typeof(GameObject))) as GameObject;
                trackOrnamentObject.transform.position = ornamentData.m_position;
                trackOrnamentObject.transform.rotation = Quaternion.Euler(ornamentData.m_angles);
                trackOrnamentObject.transform.localScale = ornamentData.m_scale;
                // Assigning parent keeps the world position and rotation just set, so the ornament
                // stays where it was saved.
                trackOrnamentObject.transform.parent = transform;
            }
        }
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Stores the context that Decorate reads, then runs Decorate on this component. Because it
    /// runs here, StopAllCoroutines in TerminateDecoration can stop it.
    /// </summary>
    public void StartDecorate(Track track, EnvironmentManager environmentManager, int decorationPasses,
        bool useBatching, List<TrackSection> trackSections = null)
    {
        m_track = track;
        m_environmentManager = environmentManager;
        m_decorationPasses = decorationPasses;
        StartCoroutine(Decorate(useBatching, trackSections));
    }

    /// <summary>
    /// Sets the same context as StartDecorate but only opens the track for the given sections,
    /// without spawning anything. Pair it with EndDecorate on the same list.
    /// </summary>
    public void BeginDecorate(List<TrackSection> trackSections, Track track,
        EnvironmentManager environmentManager, int decorationPasses)
    {
        m_track = track;
        m_environmentManager = environmentManager;
        m_decorationPasses = decorationPasses;

        m_track.BeginDecorate(trackSections);
    }

    public void EndDecorate(List<TrackSection> trackSections)
    {
        m_track.EndDecorate(trackSections);
    }

    /// <summary>
    /// Needs m_track, m_environmentManager and m_decorationPasses set beforehand by StartDecorate
    /// or BeginDecorate. A null section list means every section of the track.
    /// </summary>
    public IEnumerator Decorate(bool useBatching, List<TrackSection> trackSections = null)
    {
        IsDecorating = true;
        m_decorationProgress = 0.0f;

        if (trackSections == null)
        {
            trackSections = m_track.Sections;
        }

        // Spawn a set of decoration objects based on the track
        int numProgressSteps = 0;
        // Counts one step per section per group in every active rule set. For example, 20 sections
        // and 3 groups give 60 steps, so each rejected group attempt adds 0.9 / 60 = 0.015 to
        // progress.
        for (int iRuleSet = 0; iRuleSet < m_ruleSet.Count; ++iRuleSet)
        {
            SRuleGroupCombination ruleSet = m_ruleSet[iRuleSet];
            if ((m_decorationPasses & (int)ruleSet.m_decorationPass) > 0 &&
                ruleSet.m_ruleGroups != null && ruleSet.m_ruleGroups.Count > 0)
            {
                numProgressSteps += trackSections.Count * ruleSet.m_ruleGroups.Count;
            }
        }

        m_track.BeginDecorate(trackSections);

        // validSections is the run of sections being merged. The last* lists and
        // lastPassedRuleGroup hold the ornaments and group that started that run, which are
        // spawned once the run ends.
        List<TrackSection> validSections = new List<TrackSection>();
        List<ITrackOrnament> lastOrnaments = new List<ITrackOrnament>();
        List<ITrackOrnament> lastLeftSideOrnaments = new List<ITrackOrnament>();
        List<ITrackOrnament> lastRightSideOrnaments = new List<ITrackOrnament>();
        TrackDecorationRuleGroup lastPassedRuleGroup = null;
        // Mesh objects of spawned ornaments, used by the overlap check and by static batching.
        List<GameObject> batchList = new List<GameObject>();
        for (int iRuleSet = 0; iRuleSet < m_ruleSet.Count; ++iRuleSet)
        {
            SRuleGroupCombination ruleSet = m_ruleSet[iRuleSet];
            if ((m_decorationPasses & (int)ruleSet.m_decorationPass) > 0 &&
                ruleSet.m_ruleGroups != null && ruleSet.m_ruleGroups.Count > 0)
            {
                for (int iGroup = 0; iGroup < ruleSet.m_ruleGroups.Count; ++iGroup)
                {
                    // Every group of this set is reset before its section walk.
                    ruleSet.m_ruleGroups[iGroup].Reset();
                }

                // Each rule set starts from an empty run, so nothing pending from an earlier set
                // is merged into this one.
                validSections.Clear();
                lastOrnaments.Clear();
                lastLeftSideOrnaments.Clear();
                lastRightSideOrnaments.Clear();
                batchList.Clear();
                lastPassedRuleGroup = null;

                {
                    int i = 0;
                    while (i < trackSections.Count)
                    {
                        // Kept to detect a match that would not move the walk forward.
                        int startIndex = i;
                        TrackSection section = trackSections[i];

                        bool matched = false;
                        // Groups are tried in list order, and the first whose Apply returns true
                        // claims the section. Apply fills the section list and the ornament lists
                        // for that claim.
                        for (int iGroup = 0; iGroup < ruleSet.m_ruleGroups.Count; ++iGroup)
                        {
                            TrackDecorationRuleGroup ruleGroup = ruleSet.m_ruleGroups[iGroup];
                            List<TrackSection> sections = new List<TrackSection>();
                            List<ITrackOrnament> tmpOrnaments = new List<ITrackOrnament>();
                            List<ITrackOrnament> tmpLeftSideOrnaments = new List<ITrackOrnament>();
                            List<ITrackOrnament> tmpRightSideOrnaments = new List<ITrackOrnament>();
                            List<ITrackOrnament> tmpSpawnedOrnaments = new List<ITrackOrnament>();
                            if (ruleGroup.Apply(this, m_track, section.SectionIndex, m_environmentManager, ref sections,
                                                ref tmpOrnaments, ref tmpLeftSideOrnaments, ref tmpRightSideOrnaments, m_decorationPasses))
                            {
                                // A new run starts when there is none yet, when a different group
                                // matched, or when the claim does not start right after the run's
                                // last index. For example, a run ending at index 4 continues only
                                // if the same group's claim starts at 5.
                                if (validSections.Count == 0 ||
                                    sections[0].SectionIndex != validSections[validSections.Count - 1].SectionIndex + 1 ||
                                    lastPassedRuleGroup != ruleGroup)
                                {
                                    // The previous run is spawned and waited on through IsSpawning
                                    // before its lists are replaced.
                                    if (validSections.Count > 0)
                                    {
                                        StartCoroutine(lastPassedRuleGroup.SpawnOrnaments(this, m_track,
                                            lastOrnaments, lastLeftSideOrnaments, lastRightSideOrnaments,
                                            validSections, m_environmentManager, tmpSpawnedOrnaments));

                                        while (lastPassedRuleGroup.IsSpawning)
                                        {
                                            yield return null;
                                        }

                                        validSections.Clear();
                                    }

                                    // The pending run keeps the ornament lists from its first
                                    // claim. When a later claim by the same group is merged, only
                                    // its sections are added and its lists are dropped.
                                    lastOrnaments = tmpOrnaments;
                                    lastLeftSideOrnaments = tmpLeftSideOrnaments;
                                    lastRightSideOrnaments = tmpRightSideOrnaments;
                                    lastPassedRuleGroup = ruleGroup;

                                    //Compile spawned ornaments into list
                                    for (int j = 0; j < tmpSpawnedOrnaments.Count; j++)
                                    {
                                        // tmpSpawnedOrnaments is the list handed to SpawnOrnaments
                                        // for the previous run. When there was no previous run it
                                        // stays empty.
                                        batchList.AddRange(tmpSpawnedOrnaments[j].GetComponentsInChildren<MeshFilter>().Select(mesh => mesh.gameObject));
                                    }
                                }

                                // Merge sections results.
                                validSections.AddRange(sections);

                                matched = true;
                                break;
                            }

                            // Reached only when this group rejected the section, because a match
                            // breaks out before this line.
                            m_decorationProgress += 0.9f / numProgressSteps;
                        }

                        if (!matched)
                        {
                            ++i;
                        }
                        else
                        {
                            // On a match the walk jumps past the last section of the merged run,
                            // for example from start 7 to 10 when the run ends at 9. If that index
                            // is not past startIndex, the walk for this set stops, since otherwise
                            // the same sections would be tried again without end.
                            i = validSections[validSections.Count - 1].SectionIndex + 1;
                            if (i <= startIndex)
                            {
                                break;
                            }
                        }

                        if (DeepYield)
                        {
                            yield return null;
                        }
                    }
                }

                // Progress is pinned to 0.9 once the walk ends, however many groups were rejected.
                m_decorationProgress = 0.9f;

                // The last pending run is spawned here, because the walk only spawns a run when a
                // later one replaces it.
                if (validSections.Count > 0)
                {
                    List<ITrackOrnament> tmpSpawnedOrnaments = new List<ITrackOrnament>();
                    StartCoroutine(lastPassedRuleGroup.SpawnOrnaments(this, m_track, lastOrnaments,
                        lastLeftSideOrnaments, lastRightSideOrnaments, validSections, m_environmentManager, tmpSpawnedOrnaments));

                    while (lastPassedRuleGroup.IsSpawning)
                    {
                        yield return null;
                    }

                    //Compile spawned ornaments into list
                    for (int i = 0; i < tmpSpawnedOrnaments.Count; i++)
                    {
                        batchList.AddRange(tmpSpawnedOrnaments[i].GetComponentsInChildren<MeshFilter>().Select(mesh => mesh.gameObject));
                    }
                }

                // Remove unnecessary ornaments
                List<GameObject> toRemove = new List<GameObject>(batchList.Count);
                // batchList holds mesh objects, so the owning ornament is looked up on each mesh's
                // parent. An ornament with several meshes is therefore tested once per mesh.
                for (int i = 0; i < batchList.Count; ++i)
                {
                    ITrackOrnament placedOrnament = batchList[i].transform.parent.gameObject.GetComponent<ITrackOrnament>();
                    // Only collider-placed ornaments act as testers, and a tester already marked
                    // for removal is skipped. The ornaments a tester overlaps are removed, never
                    // the tester itself.
                    if (placedOrnament != null && placedOrnament.PlaceWithColliders && !toRemove.Contains(placedOrnament.gameObject))
                    {
                        for (int j = 0; j < batchList.Count; j++)
                        {
                            // The other side uses GetComponentInChildren on the parent, so it can
                            // also find an ornament below that parent.
                            ITrackOrnament otherOrnament = batchList[j].transform.parent.gameObject.GetComponentInChildren<ITrackOrnament>();
                            if (otherOrnament != placedOrnament && otherOrnament != null)
                            {
                                StartCoroutine(placedOrnament.Intersects(otherOrnament));

                                while (placedOrnament.IsComputingIntersection)
                                {
                                    yield return null;
                                }

                                if (placedOrnament.LastOrnamentIntersects)
                                {
                                    toRemove.Add(otherOrnament.gameObject);
                                }
                            }
                        }

                        // Each tester is also checked against the terrain decorator, once for
                        // every mesh entry it owns.
                        m_environmentManager.TerrainDecorator.CheckIntersectionWithOrnament(placedOrnament);
                    }

                    // The last 0.1 of progress is split evenly over the batchList entries, so 50
                    // meshes add 0.002 each.
                    m_decorationProgress += (1.0f - 0.9f) / batchList.Count;
                }

                // Marked ornaments are taken out of batchList before batching and then destroyed.
                for (int i = 0; i < toRemove.Count; i++)
                {
                    batchList.Remove(toRemove[i]);
                    Destroy(toRemove[i]);
                }

                //Combine meshes into one object
                if (useBatching)
                {
                    // Combines this rule set's remaining mesh objects with this object as the
                    // static batching root. This runs once per rule set, on that set's meshes
                    // only.
                    StaticBatchingUtility.Combine(batchList.ToArray(), this.gameObject);
                }
            }
            else
            {
                Debug.LogWarning("A track decoration rule is not setup properly.");
            }
        }

        // Progress is forced to 1 and the track is closed with the same section list it was opened
        // with.
        m_decorationProgress = 1.0f;
        m_track.EndDecorate(trackSections);
        IsDecorating = false;
    }

    /// <summary>
    /// Children are collected first and destroyed afterwards, so the hierarchy is not changed while
    /// it is being enumerated. Destroy takes effect at the end of the frame.
    /// </summary>
    public void Clear()
    {
        List<GameObject> toDelete = new List<GameObject>();
        foreach (Transform child in transform)
        {
            toDelete.Add(child.gameObject);
        }

        toDelete.ForEach(child => Destroy(child));
    }

    /// <summary>
    /// Activates or deactivates every direct child, whether or not it holds an ornament.
    /// </summary>
    public void ShowOrnaments(bool show)
    {
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Stops every coroutine started on this component, including the ornament coroutines started
    /// through the decorator. It then clears the busy flags on the track and its sections, ends a
    /// decoration it stopped, and tells every rule group to stop spawning.
    /// </summary>
    public void TerminateDecoration()
    {
        StopAllCoroutines();

        if (m_track != null)
        {
            if (m_track.Sections != null)
            {
                for (int i = 0; i < m_track.Sections.Count; i++)
                {
                    m_track.Sections[i].TerminateHeightmapWriting();
                }
            }

            // These flags are cleared by hand because the stopped coroutines can no longer reset
            // them. Without this, code that waits on track.IsComputingIntersection would wait
            // forever.
            m_track.IsExtracting = false;
            m_track.IsComputingIntersection = false;
        }

        // A decoration stopped half way still closes the track it opened.
        if (IsDecorating)
        {
            m_track.EndDecorate();
            IsDecorating = false;
        }

        for (int i = 0; i < m_ruleSet.Count; i++)
        {
            for (int j = 0; j < m_ruleSet[i].m_ruleGroups.Count; j++)
            {
                m_ruleSet[i].m_ruleGroups[j].TerminateSpawning();
            }
        }
    }
    #endregion
}
