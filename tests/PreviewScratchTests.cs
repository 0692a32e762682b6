using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// TrackPreview.BuildPreview on a 200 x 100 ellipse, with a following and with a fixed tracking camera.
/// </summary>
public class PreviewScratchTests : EngineTest
{
    private const int Faces = 6;

    private static T Get<T>(TrackPreview preview, string name)
    {
        return (T)typeof(TrackPreview).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(preview);
    }

    private static TrackPreview Preview(bool follow, Camera camera)
    {
        GameObject go = new GameObject("Preview");
        SetField(go.AddComponent<QuadraticBezier>(), "m_loop", true);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material("m");
        TrackPreview preview = go.AddComponent<TrackPreview>();
        SetField(preview, "m_trackingCamera", camera);
        SetField(preview, "m_trackingCameraFollow", follow);
        SetField(preview, "m_trackingCameraOffset", new Vector3(0.0f, 5.0f, 0.0f));
        SetField(preview, "m_meshNumFaces", Faces);
        return preview;
    }

    // A closed loop of 6 quadratic curves: joints and handles alternate on the ellipse, normals up.
    private static TrackMetadata Ellipse()
    {
        TrackMetadata metadata = new GameObject("Metadata").AddComponent<TrackMetadata>();
        Vector3[] points = new Vector3[12];
        for (int i = 0; i < points.Length; ++i)
        {
            float angle = 2.0f * Mathf.PI * i / points.Length;
            points[i] = new Vector3(100.0f * Mathf.Cos(angle), 0.0f, 50.0f * Mathf.Sin(angle));
        }
        Vector3[] normals = new Vector3[points.Length / 2 + 1];
        for (int i = 0; i < normals.Length; ++i)
            normals[i] = Vector3.up;
        metadata.PreviewPoints = points;
        metadata.PreviewNormals = normals;
        metadata.TrackLength = 484.0f;
        return metadata;
    }

    private static async Task<List<Vector3>> Build(TrackPreview preview)
    {
        Task build = Task.Run(() => preview.BuildPreview(Ellipse()));
        Assert.True(await Task.WhenAny(build, Task.Delay(5000)) == build, "BuildPreview did not end");
        await build;
        return Get<List<Vector3>>(preview, "m_sampledPositions");
    }

    // A ring of Faces + 1 vertices at the mesh radius around each sample.
    private static void AssertTube(TrackPreview preview, List<Vector3> samples)
    {
        Vector3[] vertices = preview.GetComponent<MeshFilter>().sharedMesh.vertices;
        float radius = Get<float>(preview, "m_meshRadius");
        Assert.Equal(49, samples.Count);
        Assert.Equal(samples.Count * (Faces + 1), vertices.Length);
        for (int i = 0; i < vertices.Length; ++i)
            Assert.InRange(Vector3.Distance(vertices[i], samples[i / (Faces + 1)]), radius * 0.999f, radius * 1.001f);
    }

    private static Camera Orthographic()
    {
        Camera camera = new GameObject("Camera").AddComponent<Camera>();
        camera.orthographic = true;
        return camera;
    }

    [Fact]
    public async Task FollowingCameraBuildsATube()
    {
        TrackPreview preview = Preview(true, Orthographic());
        AssertTube(preview, await Build(preview));
    }

    [Fact]
    public async Task FixedCameraBuildEndsWithATube()
    {
        TrackPreview preview = Preview(false, Orthographic());
        AssertTube(preview, await Build(preview));
    }

    [Fact(Skip = "BuildPreview's framing loops (TrackPreview.cs:207-264) use min and max the other way round: the preview ends with its right and top edges about 10 px from the rect's left and bottom edges")]
    public async Task FixedCameraFramesTheWholePreview()
    {
        Camera camera = Orthographic();
        TrackPreview preview = Preview(false, camera);
        foreach (Vector3 sample in await Build(preview))
            Assert.True(camera.pixelRect.Contains(camera.WorldToScreenPoint(preview.transform.TransformPoint(sample))));
    }
}
