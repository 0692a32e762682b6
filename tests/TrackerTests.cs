/*
 * Checks a tracker and a hover component against a generated closed loop track. Each test first
 * calls BuildTrack, which generates the track by stepping the engine until generation ends, then
 * creates a tracker bound to that manager. Objects are positioned with Place, which asks the
 * manager for the point, direction and normal at a distance and a ratio across the width. They are
 * registered as Probe components that record the collision callbacks they receive. After
 * EngineHost steps, the tests read tracker data and queries to check progress, rank, line
 * crossings, collisions and hover height.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Checks of the tracker and the hover on a generated loop, with a plain tracked object.
public class TrackerTests : EngineTest
{
    /// <summary>
    /// Appends each collision callback to a list in call order, so tests can index the records as
    /// Enter, Stay and Exit. Contact points and contact velocity are dropped.
    /// </summary>
    public class Probe : MonoBehaviour, GameObjectTracker.ITrackingObject
    {
        /// <summary>
        /// Handed to the tracker through GetRadius. The expected 7 from the centre after the border
        /// push (8 minus 1) and the distance of 2 between touching probes both assume this value.
        /// </summary>
        public float Radius = 1.0f;
        public readonly List<(int id, Vector3 normal, GameObjectTracker.ECollisionState state, float friction)> Borders = new List<(int, Vector3, GameObjectTracker.ECollisionState, float)>();
        public readonly List<(int id, Vector3 normal, GameObjectTracker.ECollisionState state)> Objects = new List<(int, Vector3, GameObjectTracker.ECollisionState)>();

        public GameObject GetGameObject() { return gameObject; }
        public float GetRadius() { return Radius; }
        public void OnBorderCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, GameObjectTracker.ECollisionState collisionState, float friction)
        {
            Borders.Add((colliderId, contactNormal, collisionState, friction));
        }
        public void OnObjectCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, Vector3 contactVelocity, GameObjectTracker.ECollisionState collisionState, float friction)
        {
            Objects.Add((colliderId, contactNormal, collisionState));
        }
    }

    private TrackManager m_manager;
    private GameObjectTracker m_tracker;

    // A loop of about 640 units, 16 wide, climbing 40 over its second curve and down over its third.
    private void BuildTrack()
    {
        m_manager = Tracks.TrackManager();
        EngineHost.Step();
        // The spline is edited here and only takes effect when it is assigned back to TrackSpline
        // before generation starts.
        Bezier spline = m_manager.TrackSplineCopy;
        spline.SetInitialCurve(new[] { new Vector3(0, 0, -100), new Vector3(100, 0, -100), new Vector3(100, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(100, 0, 100), new Vector3(0, 40, 100) }, Vector3.up, 0f, 16f);
        spline.AppendCurve(new[] { new Vector3(-100, 40, 100), new Vector3(-100, 0, 0) }, Vector3.up, 0f, 16f);
        spline.Loop = true;
        m_manager.TrackSpline = spline;
        m_manager.StartGenerateTrack(false);
        // Generation runs over several frames. The cap of 2000 steps makes a stalled generation
        // fail the assert below instead of looping forever.
        for (int frames = 0; m_manager.IsGeneratingTrack && frames < 2000; frames++)
            EngineHost.Step();
        Assert.False(m_manager.IsGeneratingTrack);
        // Sets the fixed timestep to the host's frame delta, so each EngineHost step advances
        // fixed-step code by one host frame.
        Time.fixedDeltaTime = EngineHost.FrameDeltaTime;

        m_tracker = new GameObject("Tracker").AddComponent<GameObjectTracker>();
        m_tracker.TrackManager = m_manager;
        // The completion checks divide by 2 * length because of this lap count.
        m_tracker.LapNumber = 2;
    }

    private Probe AddProbe(string name, float distance, float ratio)
    {
        Probe probe = new GameObject(name).AddComponent<Probe>();
        // Always places the probe 1 unit above the surface along the track normal before
        // registering it.
        Place(probe.gameObject, distance, ratio, 1.0f);
        m_tracker.RegisterTrackingObject(probe);
        return probe;
    }

    private void Place(GameObject go, float distance, float ratio, float height)
    {
        Vector3 point = Vector3.zero, direction = Vector3.zero, normal = Vector3.zero;
        int section = 0;
        // The ratio runs across the track width with 0.5 at the centre. For example, 0.975 gives
        // 0.95 of the half width of 8, which is 7.6 from the centre.
        m_manager.FindTrackData(distance, ratio, ref point, ref direction, ref normal, ref section);
        go.transform.position = point + normal * height;
        // Forward follows the track direction and up follows the surface normal, which the hover
        // test relies on.
        go.transform.rotation = Quaternion.LookRotation(direction, normal);
    }

    private TrackProceduralData.TrackData Data(GameObject go)
    {
        TrackProceduralData.TrackData data;
        // Fails the test when the object is not tracked.
        Assert.True(m_tracker.GetTrackingData(go, out data));
        return data;
    }

    [Fact]
    public void ProgressRankAndCrossings()
    {
        BuildTrack();
        float length = m_manager.TrackLength;
        Probe front = AddProbe("Front", length - 20, 0.25f);
        Probe back = AddProbe("Back", length - 30, 0.75f);
        EngineHost.Step();

        Assert.Equal(length - 20, Data(front.gameObject).Distance, 1);
        // Front starts 10 units further along than back, so it ranks first.
        Assert.Equal(1, m_tracker.GetRank(front.gameObject));
        Assert.Equal(2, m_tracker.GetRank(back.gameObject));
        // Front is near the end of the loop but has not crossed the line yet, and completion is
        // still 0.
        Assert.Equal(0.0f, m_tracker.GetCompletion(front.gameObject));

        // Front drives over the start line and 100 units on; back stays behind.
        for (float d = length - 20; d < length + 100; d += 1.5f)
        {
            // Steps of 1.5 move the probe forward a little on each frame. The last value is length
            // + 98.5, which lies inside the 98 to 101 range checked below.
            Place(front.gameObject, d, 0.25f, 1.0f);
            EngineHost.Step();
        }
        Assert.Equal(1, m_tracker.GetLineCrossings(front.gameObject));
        Assert.Equal(0, m_tracker.GetLineCrossings(back.gameObject));
        // Mapping the reported Time back through the manager must reproduce the reported distance
        // to whole units.
        Assert.Equal(m_manager.GetDistance(Data(front.gameObject).Time), Data(front.gameObject).Distance, 0);
        Assert.InRange(m_tracker.GetCompletion(front.gameObject), 98.0f / (2 * length), 101.0f / (2 * length));

        // Back overtakes: past the line and past front.
        for (float d = length - 30; d < length + 110; d += 1.5f)
        {
            // Back ends at length + 109.5, which is 11 units past front's length + 98.5.
            Place(back.gameObject, d, 0.75f, 1.0f);
            EngineHost.Step();
        }
        Assert.Equal(1, m_tracker.GetRank(back.gameObject));
        Assert.Equal(2, m_tracker.GetRank(front.gameObject));

        // Front reverses over the line: the crossing is taken back.
        for (float d = 100; d > -10; d -= 1.5f)
        {
            // Front moves from 100 down to -9.5, so it ends behind the start line.
            Place(front.gameObject, d, 0.25f, 1.0f);
            EngineHost.Step();
        }
        Assert.Equal(0, m_tracker.GetLineCrossings(front.gameObject));
        Assert.Equal(0.0f, m_tracker.GetCompletion(front.gameObject));

        // The AI's look-ahead point lies further on.
        TrackProceduralData.TrackData ahead;
        // Looks 20 units ahead at the centre ratio 0.5 from back's position about 109.5 past the
        // line.
        Assert.True(m_tracker.GetOffsetTrackingData(back.gameObject, 20, 0.5f, out ahead));
        Assert.True(ahead.Distance > Data(back.gameObject).Distance);
    }

    [Fact]
    public void BorderAndObjectCollisions()
    {
        BuildTrack();
        Probe probe = AddProbe("Probe", 100, 0.5f);
        EngineHost.Step();
        // At the centre the probe is well clear of both borders.
        Assert.Empty(probe.Borders);

        // 0.95 of the half width (8) from the centre: 0.4 from the right border, radius 1.
        Place(probe.gameObject, 100, 0.975f, 1.0f);
        EngineHost.Step();
        EngineHost.Step();
        // The probe started at 7.6 from the centre with radius 1, so it overlapped the border by
        // 0.6. The tracker pushes it back until it touches, 7 from the centre.
        TrackProceduralData.TrackData data = Data(probe.gameObject);
        // The first step reports Enter and the second reports Stay.
        Assert.Equal(2, probe.Borders.Count);
        Assert.Equal(GameObjectTracker.ECollisionState.Enter, probe.Borders[0].state);
        Assert.Equal(GameObjectTracker.ECollisionState.Stay, probe.Borders[1].state);
        Assert.Equal(data.ClosestBorder.Id, probe.Borders[0].id);
        Assert.Equal(data.ClosestBorder.Id, probe.Borders[1].id);
        // The friction value comes from the tracker and is not set by this test.
        Assert.Equal(0.15f, probe.Borders[0].friction);
        // The border normal points from the border toward the centre line.
        Assert.True(Vector3.Dot(probe.Borders[0].normal, data.CenterPosition - data.ClosestBorderProjection) > 0);
        // Put back inside, touching the border.
        Assert.Equal(8.0f - 1.0f, Vector3.Dot(probe.transform.position - data.CenterPosition, -probe.Borders[0].normal), 1);

        Place(probe.gameObject, 100, 0.5f, 1.0f);
        EngineHost.Step();
        // Moving back to the centre produces an Exit as the third record.
        Assert.Equal(GameObjectTracker.ECollisionState.Exit, probe.Borders[2].state);

        // A second object overlapping the first: both hear of the other, Enter then Stay.
        Probe other = AddProbe("Other", 101, 0.5f);
        EngineHost.Step();
        Place(other.gameObject, 101, 0.5f, 1.0f);
        EngineHost.Step();
        // Probe receives exactly two records: Enter on the first overlapping step and Stay on the
        // next.
        Assert.Equal(new[] { GameObjectTracker.ECollisionState.Enter, GameObjectTracker.ECollisionState.Stay }, probe.Objects.ConvertAll(o => o.state));
        // The collider id is the instance id of the other object's GameObject.
        Assert.Equal(other.gameObject.GetInstanceID(), probe.Objects[0].id);
        Assert.Equal(probe.gameObject.GetInstanceID(), other.Objects[0].id);
        Assert.Equal(GameObjectTracker.ECollisionState.Enter, other.Objects[0].state);
        // The normal points away from the other object, toward the probe receiving it.
        Assert.True(Vector3.Dot(probe.Objects[0].normal, probe.transform.position - other.transform.position) > 0);
        // Pushed apart until they touch.
        Assert.Equal(2.0f, Vector3.Distance(probe.transform.position, other.transform.position), 2);
    }

    [Fact]
    public void HoverHoldsHeightAlongNormal()
    {
        BuildTrack();
        GameObject ship = new GameObject("Hovering");
        TrackHover hover = ship.AddComponent<TrackHover>();
        Probe probe = ship.AddComponent<Probe>();
        m_tracker.RegisterTrackingObject(probe);
        hover.ObjectTracker = m_tracker;
        hover.Active = true;

        // On the climb, 3 units too high and tilted 20 degrees about its right.
        float distance = 250;
        Place(ship, distance, 0.65f, 4.0f);
        // Pitches the ship 20 degrees about its own right axis. The heading captured next then
        // still holds that tilt.
        ship.transform.rotation = Quaternion.AngleAxis(20, ship.transform.right) * ship.transform.rotation;
        Vector3 heading = ship.transform.forward;
        EngineHost.Step();
        EngineHost.Step();

        TrackProceduralData.TrackData data = Data(ship);
        // On the climb the normal differs from world up by more than 10 degrees, so the checks
        // along TrackNormal are not simply checks along world up.
        Assert.True(Vector3.Angle(data.TrackNormal, Vector3.up) > 10);
        Assert.Equal(hover.HoverHeight, Vector3.Dot(ship.transform.position - data.TrackProjection, data.TrackNormal), 2);
        // With no sideways offset, the ship sits directly above its track projection.
        Assert.Equal(0.0f, Vector3.ProjectOnPlane(ship.transform.position - data.TrackProjection, data.TrackNormal).magnitude, 2);
        Assert.True(Vector3.Angle(ship.transform.up, data.TrackNormal) < 0.1f);
        // The heading is flattened onto the surface plane, and up is realigned with the track
        // normal.
        Assert.True(Vector3.Angle(ship.transform.forward, Vector3.ProjectOnPlane(heading, data.TrackNormal)) < 1f);

        // Grounded it settles onto the surface; ungrounded it is back at its height.
        hover.Ground = true;
        // Sixty steps give the grounded ship time to settle.
        for (int i = 0; i < 60; i++)
            EngineHost.Step();
        Assert.Equal(0.0f, Vector3.Dot(ship.transform.position - Data(ship).TrackProjection, Data(ship).TrackNormal), 2);
        hover.Ground = false;
        // One step without Ground is enough to restore the full hover height.
        EngineHost.Step();
        Assert.Equal(hover.HoverHeight, Vector3.Dot(ship.transform.position - Data(ship).TrackProjection, Data(ship).TrackNormal), 2);

        hover.Jump(1.0f);
        EngineHost.Step();
        // A single step after the jump lifts the ship above its hover height.
        Assert.True(Vector3.Dot(ship.transform.position - Data(ship).TrackProjection, Data(ship).TrackNormal) > hover.HoverHeight);
    }
}
