/*
 * Pairs a set of track-selection conditions with ornament lists and a spawning rule. Apply tries
 * the conditions in order. The first whose Evaluate returns true fills the caller's section list
 * and adds its ornaments, filtered by decoration pass, to the shared list or to the left and right
 * lists. SpawnOrnaments then runs the rule's coroutine on the decorator, polling until the rule
 * clears IsSpawning, and adds the number kept to a running total that blocks further spawning once
 * m_maxNumber is reached. Reset clears that total and the state of the rule and of every
 * condition.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrackDecorationRuleGroup : MonoBehaviour {

    public bool IsSpawning { get; set; }
    public List<ITrackOrnament> SpawnedOrnaments { get; private set; }

    /// <summary>
    /// Rule to use for spawning ornaments
    /// </summary>
    [SerializeField, Tooltip("Rule to use for spawning ornaments")]
    private ITrackOrnamentSpawningRule m_spawningRule;

    /// <summary>
    /// Maximum number of objects to spawn using this rule. 0 means no maximum.
    /// </summary>
    [SerializeField, Range(-1, 10), Tooltip("Maximum number of objects to spawn using this rule. 0 means no maximum.")]
    private int m_maxNumber = -1;

    /// <summary>
    /// Checked once per SpawnOrnaments call: with 0.3, a call proceeds only when Random.value ≥
    /// 0.3, and a skipped call places none of its ornaments.
    /// </summary>
    [SerializeField, Range(0, 1), Tooltip("The probability an object should be ignored if a valid spot is found for this rule")]
    private float m_ignoreProbability;

    /// <summary>
    /// Passed to the rule, whose AddSpawnInfo drops entries on a side whose border is null.
    /// </summary>
    [SerializeField, Tooltip("Flag indicating if this rule group is for sections with border only")]
    private bool m_skipIfNoBorder;

    /// <summary>
    /// OR combination of conditions used to determine which part of the track should be affected
    /// </summary>
    [System.Serializable]
    struct SCondition
    {
        /// <summary>
        /// Condition to determine which type of track section should be affected
        /// </summary>
        [Tooltip("Condition to determine which type of track section should be affected")]
        public ITrackDecorationCondition m_condition;

        [Tooltip("Flag indicating whether a different set of ornaments should be used for left and right side - if false, m_ornaments will be used, otherwise m_leftSideOrnaments and m_rightSideOrnaments will be used")]
        public bool m_differentiateTrackSides;

        [Tooltip("Ornaments associated with this condition, if m_differentiateTrackSides == false - if several, one of them will be randomly picked for every spawn")]
        public List<ITrackOrnament> m_ornaments;

        [Tooltip("Ornaments associated with this condition for the left track side, if m_differentiateTrackSides == true - if several, one of them will be randomly picked for every spawn")]
        public List<ITrackOrnament> m_leftSideOrnaments;

        [Tooltip("Ornaments associated with this condition for the right track side, if m_differentiateTrackSides == true - if several, one of them will be randomly picked for every spawn")]
        public List<ITrackOrnament> m_rightSideOrnaments;
    }

    [SerializeField, Tooltip("OR combination of conditions used to determine which part of the track should be affected")]
    private List<SCondition> m_conditions;

    /// <summary>
    /// Grows only when m_maxNumber is non-negative, since a negative maximum needs no tally.
    /// </summary>
    private int m_currentNumber;

    public void Reset()
    {
        // The rule and the condition in every entry must be assigned, or this throws.
        m_spawningRule.Reset();
        foreach (SCondition curCondition in m_conditions)
        {
            curCondition.m_condition.Reset();
        }

        m_currentNumber = 0;
    }

    public bool Apply(TrackDecorator decorator, Track track, int startSectionIndex, EnvironmentManager environmentManager, ref List<TrackSection> sections, ref List<ITrackOrnament> ornaments, ref List<ITrackOrnament> leftSideOrnaments, ref List<ITrackOrnament> rightSideOrnaments, int decorationPasses)
    {
        bool success = false;

        // check conditions
        foreach (SCondition condition in m_conditions)
        {
            // Evaluate appends the matching sections straight into the caller's list.
            if (condition.m_condition.Evaluate(track, startSectionIndex, ref sections))
            {
                if (condition.m_differentiateTrackSides)
                {
                    leftSideOrnaments.AddRange(FilterOrnaments(condition.m_leftSideOrnaments, decorationPasses));
                    rightSideOrnaments.AddRange(FilterOrnaments(condition.m_rightSideOrnaments, decorationPasses));
                    // Tests the whole output lists, so entries already present before this call
                    // also count toward success.
                    success = leftSideOrnaments.Count > 0 || rightSideOrnaments.Count > 0;
                }
                else
                {
                    ornaments.AddRange(FilterOrnaments(condition.m_ornaments, decorationPasses));
                    success = ornaments.Count > 0;
                }
                // Only the first matching condition contributes, which makes the list an OR of
                // conditions.
                break;
            }
        }

        return success;
    }

    public IEnumerator SpawnOrnaments(TrackDecorator decorator, Track track, List<ITrackOrnament> ornaments, List<ITrackOrnament> leftSideOrnaments, List<ITrackOrnament> rightSideOrnaments, List<TrackSection> validSections, EnvironmentManager environmentManager, List<ITrackOrnament> spawnedOrnaments)
    {
        IsSpawning = true;
        // m_maxNumber 0 never spawns. The rule receives m_maxNumber itself, not what remains, so
        // with 2 already spawned and a maximum of 3, one call can still place 3 more and bring the
        // tally to 5.
        if (m_maxNumber < 0 || m_currentNumber < m_maxNumber)
        {
            if (Random.value >= m_ignoreProbability)
            {
                decorator.StartCoroutine(m_spawningRule.SpawnOrnaments(decorator, track, ornaments, leftSideOrnaments, rightSideOrnaments, validSections, environmentManager, m_skipIfNoBorder, m_maxNumber, spawnedOrnaments));

                // Waits frame by frame because the rule's coroutine was started on the decorator,
                // not chained here.
                while (m_spawningRule.IsSpawning)
                {
                    yield return null;
                }
                if (m_maxNumber >= 0)
                {
                    m_currentNumber += m_spawningRule.NumSpawned;
                }
            }
        }

        IsSpawning = false;
    }

    /// <summary>
    /// Only clears the two flags so that anything polling them stops waiting; no coroutine is
    /// stopped here.
    /// </summary>
    public void TerminateSpawning()
    {
        IsSpawning = false;
        m_spawningRule.IsSpawning = false;
    }
	
	/// <summary>
	/// Bit 1 keeps ornaments placed with neither colliders nor geometry, and bit 2 keeps those
	/// placed with either. Both bits keep all of them, and 0 or a negative value returns an empty
	/// list; for example, passes = 2 keeps only the collider and geometry ornaments.
	/// </summary>
	List<ITrackOrnament> FilterOrnaments(List<ITrackOrnament> ornaments, int decorationPasses)
    {
        List<ITrackOrnament> filteredOrnaments = new List<ITrackOrnament>(ornaments.Count);

        // check decoration pass
        if (decorationPasses > 0)
        {
            if ((decorationPasses & 1) > 0 && (decorationPasses & 2) > 0)
            {
                filteredOrnaments.AddRange(ornaments);
            }
            else
            {
                for (int i = 0; i < ornaments.Count; i++)
                {
                    if (((decorationPasses & 1) > 0 && !ornaments[i].PlaceWithColliders && !ornaments[i].PlaceWithGeometry) || ((decorationPasses & 2) > 0 && (ornaments[i].PlaceWithColliders || ornaments[i].PlaceWithGeometry)))
                    {
                        filteredOrnaments.Add(ornaments[i]);
                    }
                }
            }
        }

        return filteredOrnaments;
    }
}
