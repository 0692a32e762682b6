using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class TrackScratch : EngineTest
{
    private readonly ITestOutputHelper m_out;
    public TrackScratch(ITestOutputHelper output) { m_out = output; }

    [Fact]
    public void Generate()
    {
        Application.logMessageReceived += (c, st, t) => { if (t == LogType.Exception) m_out.WriteLine(c + "\n" + st); };
        TrackManager manager = Tracks.TrackManager();
        EngineHost.Step();
        Bezier spline = manager.TrackSplineCopy;
        spline.SetInitialCurve(new[] { new Vector3(0, 0, -100), new Vector3(100, 0, -100), new Vector3(100, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(100, 0, 100), new Vector3(0, 0, 100) }, Vector3.up, 0f, 16f);
        spline.AppendCurve(new[] { new Vector3(-100, 0, 100), new Vector3(-100, 0, 0) }, Vector3.up, 0f, 16f);
        spline.Loop = true;
        manager.TrackSpline = spline;
        manager.StartGenerateTrack(false);
        int frames = 0;
        while (manager.IsGeneratingTrack && frames < 2000) { EngineHost.Step(); frames++; }
        foreach (string l in Log.Take(40)) m_out.WriteLine(l);
        m_out.WriteLine("frames " + frames + " sections " + manager.Track.Sections.Count + " length " + manager.TrackLength);
        Assert.False(manager.IsGeneratingTrack);
        float splineLength = 0; Vector3 prev = spline.GetPoint(0f);
        for (int i = 1; i <= 4000; i++) { Vector3 p = spline.GetPoint(i / 4000f); splineLength += Vector3.Distance(prev, p); prev = p; }
        m_out.WriteLine("spline length " + splineLength);
        foreach (TrackSection s in manager.Track.Sections)
        {
            var geoms = s.GetComponentsInChildren<TrackSectionGeometry>(true);
            var borders = s.GetComponentsInChildren<TrackSectionBorder>(true);
            m_out.WriteLine($"section {s.SectionIndex} len {s.Length} geoms {geoms.Length} v0 {geoms[0].GetComponent<MeshFilter>().sharedMesh?.vertexCount} tris {geoms[0].GetComponent<MeshFilter>().sharedMesh?.triangles.Length} borders {borders.Length} bv {borders.Select(b => b.GetComponent<MeshFilter>().sharedMesh?.vertexCount).FirstOrDefault()} trig {s.GetComponentInChildren<MeshCollider>()?.sharedMesh?.vertexCount}");
        }
        foreach (var line in Object.FindObjectsOfType<TrackOrnament_ExtremityLine>()) m_out.WriteLine("line " + line.name + " at " + line.transform.position + " span " + line.Span);
        var d = new TrackProceduralData.TrackData();
        for (float dist = 0; dist < manager.TrackLength; dist += 50)
        {
            manager.Track.GetProceduralCenterData_Distance(dist, ref d);
            var dt = new TrackProceduralData.TrackData();
            manager.Track.GetProceduralCenterData_Time(d.Time, ref dt);
            var l = new TrackProceduralData.TrackData(); manager.Track.GetProceduralData(dist, -1f, ref l);
            var r = new TrackProceduralData.TrackData(); manager.Track.GetProceduralData(dist, 1f, ref r);
            var pr = new TrackProceduralData.TrackData(); manager.Track.GetProceduralData(d.Time, d.CenterPosition + Vector3.up * 2 + (r.TrackProjection - d.CenterPosition) * 0.5f, ref pr);
            m_out.WriteLine($"dist {dist} t {d.Time:F4} c {d.CenterPosition} tc {dt.CenterPosition} distAtT {manager.GetDistance(d.Time):F2} L {l.TrackProjection} R {r.TrackProjection} w {d.Width} n {d.TrackNormal} proj {pr.TrackProjection} ratio {pr.TransversalRatio:F2} sec {d.SectionIndex} border {pr.ClosestBorder?.Id}");
        }
    }
}
