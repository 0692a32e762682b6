using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The track jobs through TrackManager, as the host builds it: generation, save and load, the
/// environment, decoration, the preview, and the procedural data the race reads.
/// </summary>
public class TrackTests : EngineTest
{
    private readonly TrackManager m_manager;

    public TrackTests()
    {
        m_manager = Tracks.TrackManager();
        EngineHost.Step();
    }

    // Four curves round the origin, 200 across, 16 wide; open or closed into a loop.
    private Bezier Spline(bool loop)
    {
        Bezier spline = m_manager.TrackSplineCopy;
        spline.SetInitialCurve(new[] { new Vector3(0, 0, -100), new Vector3(100, 0, -100), new Vector3(100, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(100, 0, 100), new Vector3(0, 0, 100) }, Vector3.up, 0.0f, 16.0f);
        spline.AppendCurve(new[] { new Vector3(-100, 0, 100), new Vector3(-100, 0, 0) }, Vector3.up, 0.0f, 16.0f);
        if (loop)
            spline.Loop = true;
        else
            spline.AppendCurve(new[] { new Vector3(-100, 0, -100), new Vector3(-10, 0, -100) }, Vector3.up, 0.0f, 16.0f);
        return spline;
    }

    private static void StepWhile(System.Func<bool> busy)
    {
        for (int frame = 0; frame < 5000 && busy(); ++frame)
            EngineHost.Step();
        Assert.False(busy());
    }

    private void Generate(bool loop = true)
    {
        m_manager.TrackSpline = Spline(loop);
        m_manager.StartGenerateTrack(false);
        StepWhile(() => m_manager.IsGeneratingTrack);
    }

    private static float SplineLength(Bezier spline)
    {
        float length = 0.0f;
        for (int i = 1; i <= 2000; ++i)
            length += Vector3.Distance(spline.GetPoint((i - 1) / 2000.0f), spline.GetPoint(i / 2000.0f));
        return length;
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void GeneratingALoopGivesASectionPerCurveWithMeshesBordersAndAStartLine()
    {
        Generate();

        Assert.Equal(4, m_manager.Track.Sections.Count);
        foreach (TrackSection section in m_manager.Track.Sections)
        {
            Assert.True(section.SectionMesh.LODs[0].GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0);
            Assert.Equal(2, section.GetComponentsInChildren<TrackSectionBorder>().Count(border => border.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
        }
        TrackOrnament_ExtremityLine[] lines = Object.FindObjectsOfType<TrackOrnament_ExtremityLine>();
        Assert.Single(lines);
        Assert.Equal(new Vector3(0, 0, -100), lines[0].transform.position);
        Assert.Equal(SplineLength(m_manager.TrackSpline), m_manager.TrackLength, 0.01f * m_manager.TrackLength);
    }

    [Fact]
    public void AnOpenTrackGetsItsFinishLineAtItsEnd()
    {
        Generate(false);

        TrackOrnament_ExtremityLine finish = Object.FindObjectsOfType<TrackOrnament_ExtremityLine>().Single(line => line.name.StartsWith("FinishLine"));
        Assert.True(Vector3.Distance(new Vector3(-10, 0, -100), finish.transform.position) < 1.0f);
    }

    [Fact]
    public void ProceduralLookupsByTimeAndByDistanceAgreeAndTheRatioSpansTheBorders()
    {
        Generate();
        Track track = m_manager.Track;

        for (float distance = 0.0f; distance < m_manager.TrackLength; distance += 37.0f)
        {
            TrackProceduralData.TrackData byDistance = new TrackProceduralData.TrackData();
            track.GetProceduralCenterData_Distance(distance, ref byDistance);
            TrackProceduralData.TrackData byTime = new TrackProceduralData.TrackData();
            track.GetProceduralCenterData_Time(byDistance.Time, ref byTime);
            Assert.True(Vector3.Distance(byDistance.CenterPosition, byTime.CenterPosition) < 0.01f);
            Assert.Equal(distance, m_manager.GetDistance(byDistance.Time), 0.01f);

            TrackProceduralData.TrackData left = new TrackProceduralData.TrackData();
            track.GetProceduralData(distance, -1.0f, ref left);
            TrackProceduralData.TrackData right = new TrackProceduralData.TrackData();
            track.GetProceduralData(distance, 1.0f, ref right);
            TrackProceduralData.TrackData leftBorder = new TrackProceduralData.TrackData();
            track.GetProceduralBorderData_Distance(distance, TrackSectionMesh.ETrackSide.Left, ref leftBorder);
            Assert.True(Vector3.Distance(leftBorder.TrackProjection, left.TrackProjection) < 0.01f);
            Assert.True(Vector3.Distance(byDistance.CenterPosition, (left.TrackProjection + right.TrackProjection) * 0.5f) < 0.01f);
            Assert.Equal(16.0f, Vector3.Distance(left.TrackProjection, right.TrackProjection), 0.01f);
            // The left border lies to the left of the direction of travel, y up.
            Assert.True(Vector3.Dot(Vector3.Cross(byDistance.TrackDirection, Vector3.up), left.TrackProjection - byDistance.CenterPosition) > 0.0f);

            // A point above the track projects back onto it, at its place across.
            TrackProceduralData.TrackData projected = new TrackProceduralData.TrackData();
            track.GetProceduralData(byDistance.Time, Vector3.Lerp(byDistance.CenterPosition, right.TrackProjection, 0.5f) + Vector3.up * 3.0f, ref projected);
            Assert.Equal(0.5f, projected.TransversalRatio, 0.02f);
            Assert.True(projected.TrackProjection.y < 0.01f);
        }
    }
}
