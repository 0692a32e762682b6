/*
 * Plays back a saved ghost. Each physics step it interpolates this object's position and rotation,
 * and the pivot's rotation, between consecutive snapshots, and loops back to the start after the
 * last one. Start loads the file named by TrackName into the GhostData component, spawns the
 * recorded ship model under the pivot with the ghost material, and hides the pivot until
 * StartPlaying. TrackName must be set before Start runs.
 */
using UnityEngine;

[RequireComponent(typeof(GhostData))]
public class GhostPlayer : MonoBehaviour
{
    [SerializeField] Transform m_pivot;
    [SerializeField] Material m_material;
    [SerializeField] ShipDefinitionList m_shipDefinitionList;
    int m_snapshotIndex = 0;
    float m_timer = 0;
    bool m_isPlaying = false;
    bool m_isGhostLoaded = false;
    GhostData m_ghostData;
    /// <summary>
    /// Uses the same folder and extension as the recorder's save file, so a ghost saved under a
    /// track name is found here under that name.
    /// </summary>
    SaveFileObject m_ghostSaveFile = new SaveFileObject("Ghosts", "sav", string.Empty);

    public string TrackName { private get; set; }
    public bool GhostSaveDataLoaded
    {
        get { return m_isGhostLoaded; }
    }

    private void OnDrawGizmos()
    {
        if (m_ghostData == null)
            return;

        int i = 0;
        foreach (var s in m_ghostData.PlayerSnapshots)
        {
            // Magenta marks the two snapshots being interpolated. The modulo pairs the last
            // snapshot with the first.
            Gizmos.color = (i == m_snapshotIndex || i == (m_snapshotIndex + 1) % m_ghostData.PlayerSnapshots.Count)
                ? Color.magenta : Color.yellow;
            Gizmos.DrawSphere(s.position, 0.1f);
            Gizmos.DrawRay(s.position, (Quaternion.Euler(s.eulerAngles) * Vector3.forward));
            ++i;
        }
    }

    void Start()
    {
        if (TrackName == null || m_pivot == null || m_shipDefinitionList == null)
        {
            Debug.LogError("Invalid member in Ghost Player.");
            return;
        }

        m_ghostData = GetComponent<GhostData>();

        // Counts as loaded only when the load reports Success. Any other result leaves no ship
        // model spawned.
        m_isGhostLoaded = LoadGhost(TrackName, ref m_ghostData) == SaveFileObject.EResultCode.Success;
        if (m_isGhostLoaded)
        {
            // Instantiate Ship visual
            var ghostShip = Instantiate(m_shipDefinitionList[m_ghostData.ShipDefinitionIndex].shipAnimatorPrefab,
                m_pivot.transform.position, m_pivot.transform.rotation);
            ghostShip.transform.SetParent(m_pivot.transform);
            ghostShip.Model.material = m_material;
        }
        // Kept hidden until StartPlaying, so the ghost ship is not seen standing at the pivot.
        m_pivot.gameObject.SetActive(false);
    }

    void Update()
    {
        // Debug keyboard inputs
        if (Input.GetKeyDown(KeyCode.F6))
        {
            if (m_isPlaying == true)
                StopPlaying();
            else
                StartPlaying();
        }
    }

    void FixedUpdate()
    {
        if (m_isPlaying == true)
        {
            GhostData.SGhostSnapshot prevSnapshot = m_ghostData.PlayerSnapshots[m_snapshotIndex];
            GhostData.SGhostSnapshot nextSnapshot = m_ghostData.PlayerSnapshots[(m_snapshotIndex + 1) % m_ghostData.PlayerSnapshots.Count];
            // The fraction of the way from prev to next; e.g. prev 1.0s, next 1.1s, timer 1.05s
            // gives 0.5. With a single snapshot both times match, and the ghost stays on it.
            float blend = (nextSnapshot.time > prevSnapshot.time) ? (m_timer - prevSnapshot.time) / (nextSnapshot.time - prevSnapshot.time) : 0f;
            transform.position = Vector3.Lerp(prevSnapshot.position, nextSnapshot.position, blend);
            transform.rotation = Quaternion.Lerp(Quaternion.Euler(prevSnapshot.eulerAngles), Quaternion.Euler(nextSnapshot.eulerAngles), blend);
            m_pivot.rotation = Quaternion.Lerp(Quaternion.Euler(prevSnapshot.pivotEulerAngles), Quaternion.Euler(nextSnapshot.pivotEulerAngles), blend);

            m_timer += Time.fixedDeltaTime;
            // Lerp clamps blend to 0..1. If the timer passes several snapshot times in one step,
            // the ghost holds at the next snapshot while the index advances by one per step.
            if (m_timer >= m_ghostData.PlayerSnapshots[(m_snapshotIndex + 1) % m_ghostData.PlayerSnapshots.Count].time)
                ++m_snapshotIndex;

            // At the last index the next snapshot wraps to the first, recorded at time 0. Its time
            // is not later, so blend is 0 and the check above passes at once. The index then
            // reaches Count, and playback restarts from zero.
            if (m_snapshotIndex >= m_ghostData.PlayerSnapshots.Count)
            {
                m_snapshotIndex = 0;
                m_timer = 0;
            }
        }
    }

    public void StartPlaying()
    {
        // With no snapshots the call does nothing, which keeps FixedUpdate from indexing an empty
        // list.
        if (m_ghostData.PlayerSnapshots.Count > 0)
        {
            m_isPlaying = true;
            m_snapshotIndex = 0;
            m_timer = 0;
            m_pivot.gameObject.SetActive(true);
            Debug.Log("Ghost Player: START");
        }
    }

    public void StopPlaying()
    {
        m_isPlaying = false;
        m_pivot.gameObject.SetActive(false);
        Debug.Log("Ghost Player: STOP");
    }

    public SaveFileObject.EResultCode LoadGhost(string trackName, ref GhostData ghostData)
    {
        // The data is registered only for this load, and then cleared from the save file object.
        m_ghostSaveFile.RegisterSerializable(ghostData);
        var errorCode = m_ghostSaveFile.Load(trackName);
        m_ghostSaveFile.ClearSerializables();
        return errorCode;
    }
}
