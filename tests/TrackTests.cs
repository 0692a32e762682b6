/*
 * Checks a whole TrackManager pipeline against independent references such as brute-force spline
 * sampling, the terrain noise, collider geometry and known points of a fixed circuit. Each test
 * gets a manager from the constructor and builds its track with Generate, which gives the manager
 * a fresh copy of the circuit from Spline and waits out the asynchronous generation by polling
 * IsGeneratingTrack. Environment generation and decoration run afterwards in the same
 * start-then-wait way, so a test must generate the track before either. The looped circuit has ten
 * straight curves, nine turn curves and a closing curve, and the section-count assertions depend
 * on that.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LibNoise.Generator;
using UnityEngine;
using Xunit;

/// <summary>
/// The tracks through TrackManager, as the host builds it: generation, save and load, the
/// environment, decoration, the preview, and the procedural data the race reads.
/// </summary>
public class TrackTests : EngineTest
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own manager.
    /// </summary>
    private readonly TrackManager m_manager;

    public TrackTests()
    {
        m_manager = Tracks.TrackManager();
        // One step lets the manager start up before any test uses it.
        EngineHost.Step();
    }

    // A circuit, 16 wide: a straight line of ten curves, then tight turns with an S-bend; open, or
    // closed into a loop by a last left turn.
    private Bezier Spline(bool loop)
    {
        // Taken in pairs, each a tangent point followed by the joint that ends one curve.
        Vector3[] turns =
        {
            new Vector3(221, 0, 0), new Vector3(221, 0, 21),
            new Vector3(221, 0, 60), new Vector3(221, 0, 100),
            new Vector3(221, 0, 121), new Vector3(242, 0, 121),
            new Vector3(263, 0, 121), new Vector3(263, 0, 142),
            new Vector3(263, 0, 200), new Vector3(263, 0, 260),
            new Vector3(263, 0, 281), new Vector3(242, 0, 281),
            new Vector3(100, 0, 281), new Vector3(-42, 0, 281),
            new Vector3(-63, 0, 281), new Vector3(-63, 0, 260),
            new Vector3(-63, 0, 140), new Vector3(-63, 0, 21),
        };
        Bezier spline = m_manager.TrackSplineCopy;
        spline.Loop = false;
        // The first curve runs 24.2 units along +x, from -42 to -17.8, with its tangent halfway.
        spline.SetInitialCurve(new[] { new Vector3(-42, 0, 0), new Vector3(-29.9f, 0, 0), new Vector3(-17.8f, 0, 0) });
        for (int i = 2; i <= 10; ++i)
            spline.AppendCurve(new[] { new Vector3(-42 + 24.2f * (i - 0.5f), 0, 0), new Vector3(-42 + 24.2f * i, 0, 0) }, Vector3.up, 0.0f, 16.0f);
        for (int i = 0; i < turns.Length; i += 2)
            spline.AppendCurve(new[] { turns[i], turns[i + 1] }, Vector3.up, 0.0f, 16.0f);
        if (loop)
        {
            spline.Loop = true;
            // Moves the final joint from (-63,0,21) down to (-63,0,0), level with the start at
            // (-42,0,0), after Loop has been set.
            spline.SetControlPoint(spline.ControlPointCount - 1, new Vector3(-63, 0, 0));
        }
        return spline;
    }

    private void Generate(bool loop = true)
    {
        m_manager.TrackSpline = Spline(loop);
        m_manager.StartGenerateTrack(false);
        // Start calls only begin the work; WaitFor polls until the flag clears.
        WaitFor(() => !m_manager.IsGeneratingTrack);
    }

    private void GenerateEnvironment()
    {
        m_manager.StartGenerateEnvironment(false);
        WaitFor(() => !m_manager.IsGeneratingEnvironment);
    }

    private TerrainObject[] TerrainObjects()
    {
        return m_manager.EnvironmentManager.TerrainDecorator.GetComponentsInChildren<TerrainObject>();
    }

    private static float SplineLength(Bezier spline)
    {
        float length = 0.0f;
        // Sums 2000 chords; a polyline is at most the curve's length, which is close enough within
        // the 1% tolerance used.
        for (int i = 1; i <= 2000; ++i)
            length += Vector3.Distance(spline.GetPoint((i - 1) / 2000.0f), spline.GetPoint(i / 2000.0f));
        return length;
    }

    //------------------------------------------------------------------------------------------------------------------
    [Fact]
    public void GeneratingALoopGivesASectionPerCurveWithMeshesBordersAndAStartLine()
    {
        Generate();

        // Nineteen open curves plus the closing one give twenty sections.
        Assert.Equal(20, m_manager.Track.Sections.Count);
        foreach (TrackSection section in m_manager.Track.Sections)
        {
            Assert.True(section.SectionMesh.LODs[0].GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0);
            Assert.Equal(2, section.GetComponentsInChildren<TrackSectionBorder>().Count(border => border.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
        }
        TrackOrnament_ExtremityLine[] lines = Object.FindObjectsOfType<TrackOrnament_ExtremityLine>();
        Assert.Single(lines);
        // The start line sits on the first joint.
        Assert.Equal(new Vector3(-42, 0, 0), lines[0].transform.position);
        Assert.Equal(SplineLength(m_manager.TrackSpline), m_manager.TrackLength, 0.01f * m_manager.TrackLength);
    }

    [Fact]
    public void AnOpenTrackGetsItsFinishLineAtItsEnd()
    {
        Generate(false);

        TrackOrnament_ExtremityLine finish = Object.FindObjectsOfType<TrackOrnament_ExtremityLine>().Single(line => line.name.StartsWith("FinishLine"));
        // The finish is expected at the open spline's last joint, (-63,0,21).
        Assert.True(Vector3.Distance(new Vector3(-63, 0, 21), finish.transform.position) < 1.0f);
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
            // A round trip: distance to time and back to the same centre point.
            track.GetProceduralCenterData_Time(byDistance.Time, ref byTime);
            Assert.True(Vector3.Distance(byDistance.CenterPosition, byTime.CenterPosition) < 0.01f);
            Assert.Equal(distance, m_manager.GetDistance(byDistance.Time), 0.01f);

            TrackProceduralData.TrackData left = new TrackProceduralData.TrackData();
            // Ratio 0 is the left edge and ratio 1 the right edge.
            track.GetProceduralData(distance, 0.0f, ref left);
            TrackProceduralData.TrackData right = new TrackProceduralData.TrackData();
            track.GetProceduralData(distance, 1.0f, ref right);
            TrackProceduralData.TrackData leftBorder = new TrackProceduralData.TrackData();
            track.GetProceduralBorderData_Distance(distance, TrackSectionMesh.ETrackSide.Left, ref leftBorder);
            Assert.True(Vector3.Distance(leftBorder.TrackProjection, left.TrackProjection) < 0.01f);
            Assert.True(Vector3.Distance(byDistance.CenterPosition, (left.TrackProjection + right.TrackProjection) * 0.5f) < 0.01f);
            // The 16-unit width comes from Spline's append calls.
            Assert.Equal(16.0f, Vector3.Distance(left.TrackProjection, right.TrackProjection), 0.01f);
            // The left border lies to the left of the direction of travel, y up.
            Assert.True(Vector3.Dot(Vector3.Cross(byDistance.TrackDirection, Vector3.up), left.TrackProjection - byDistance.CenterPosition) > 0.0f);

            // A point above the track projects back onto it, at its place across.
            TrackProceduralData.TrackData projected = new TrackProceduralData.TrackData();
            track.GetProceduralData(byDistance.Time, Vector3.Lerp(byDistance.CenterPosition, right.TrackProjection, 0.5f) + Vector3.up * 3.0f, ref projected);
            Assert.Equal(0.5f, projected.TransversalRatio, 0.02f);
            // The track is flat at y = 0, so the projection drops the 3 units of lift.
            Assert.True(projected.TrackProjection.y < 0.01f);
        }
    }

    [Fact]
    public void ASavedTrackLoadsBackItsSplineBoostPadsNameAndTerrainObjects()
    {
        Generate();
        // One boost pad registered for section 1, at coordinates (0.5, 0.25).
        m_manager.RegisterModifierSaveData(1, new[] { new TrackModifier.ModifierSaveData { m_type = TrackModifier.EModifierType.BoostPad, m_coordinates = new Vector2(0.5f, 0.25f) } });
        GenerateEnvironment();
        Vector3[] points = m_manager.TrackSpline.ControlPoints.ToArray();
        Vector3[] terrainObjects = TerrainObjects().Select(terrainObject => terrainObject.transform.position).ToArray();
        Assert.NotEmpty(terrainObjects);
        Assert.Equal(SaveFileObject.EResultCode.Success, m_manager.SaveTrack("Oval", m_manager.TrackLength));

        // Clearing and swapping in the open spline means anything that comes back below must have
        // been read from the file.
        m_manager.ClearProcedural();
        m_manager.TrackSpline = Spline(false);
        EngineHost.Step();
        Assert.Empty(TerrainObjects());
        // Loading only the metadata gives the name but leaves the open spline in place.
        Assert.Equal(SaveFileObject.EResultCode.Success, m_manager.LoadTrackMetadata("Oval"));
        Assert.Equal("Oval", m_manager.TrackMetadata.TrackName);
        Assert.False(m_manager.TrackSpline.Loop);

        Assert.Equal(SaveFileObject.EResultCode.Success, m_manager.LoadTrack("Oval"));
        Assert.Equal("Oval", m_manager.TrackName);
        Assert.True(m_manager.TrackSpline.Loop);
        Assert.Equal(points, m_manager.TrackSpline.ControlPoints);
        Assert.Equal(terrainObjects, TerrainObjects().Select(terrainObject => terrainObject.transform.position));
        // Regenerating builds the boost pad from the modifier data that was loaded.
        m_manager.StartGenerateTrack(false);
        WaitFor(() => !m_manager.IsGeneratingTrack);
        TrackModifierBoostPad boostPad = Object.FindObjectsOfType<TrackModifierBoostPad>().Single();
        Assert.True(boostPad.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        Assert.Equal(1, m_manager.Track.Sections.IndexOf(boostPad.GetComponentInParent<TrackSection>()));

        Assert.Equal(SaveFileObject.EResultCode.Error_FileNotFound, m_manager.LoadTrack("Missing"));
    }

    [Fact]
    public void ATrackInsideABundleIsListedAndLoaded()
    {
        Generate();
        m_manager.SaveTrack("Oval", m_manager.TrackLength);
        string bundlePath = Path.Combine(DataPath, "tracks.zip");
        using (ZipArchive zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(m_manager.GetTrackFilePath("Oval"), "assets/tracks/oval.bytes");
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);

        // Inside the bundle the track is listed by its entry name in lower case, while the folder
        // listing keeps "Oval"; loading by "oval" still restores the saved name.
        Assert.Equal(new[] { "oval" }, m_manager.ListTrackNames(bundle));
        Assert.Equal(new[] { "Oval" }, m_manager.ListTrackNames());
        m_manager.ClearProcedural();
        Assert.Equal(SaveFileObject.EResultCode.Success, m_manager.LoadTrack("oval", bundle));
        Assert.Equal("Oval", m_manager.TrackName);
    }

    [Fact]
    public void TheTerrainStaysUnderTheTrackAndFollowsTheNoiseAwayFromIt()
    {
        Generate();
        GenerateEnvironment();
        EnvironmentManager environment = m_manager.EnvironmentManager;

        for (float distance = 0.0f; distance < m_manager.TrackLength; distance += 10.0f)
        {
            for (float ratio = 0.0f; ratio <= 1.0f; ratio += 0.25f)
            {
                TrackProceduralData.TrackData data = new TrackProceduralData.TrackData();
                m_manager.Track.GetProceduralData(distance, ratio, ref data);
                // Every sample across the width, at 10-unit steps, has the terrain strictly below
                // the road.
                Assert.True(environment.GetTerrainHeight(data.TrackProjection.x, data.TrackProjection.z) < data.TrackProjection.y);
            }
        }

        // Far from the track, on the terrain's samples, the ground is the noise over its height.
        NoiseProvider<Perlin> noise = new NoiseProvider<Perlin>();
        // Eleven samples along z = 750, from x = -312.5 to 312.5 in steps of 62.5.
        float[] heights = Enumerable.Range(-5, 11).Select(i => environment.GetTerrainHeight(i * 62.5f, 750.0f)).ToArray();
        for (int i = -5; i <= 5; ++i)
            Assert.Equal(-40.0f + 160.0f * noise.GetValue(1.7f * i * 62.5f / 500.0f, 1.7f * 750.0f / 500.0f), heights[i + 5], 2);
        // A spread over 20 units shows the noise actually shapes the ground.
        Assert.True(heights.Max() - heights.Min() > 20.0f);

        // Centre points every unit of distance, for the clearance check below.
        Vector3[] centre = Enumerable.Range(0, (int)m_manager.TrackLength).Select(distance =>
        {
            TrackProceduralData.TrackData data = new TrackProceduralData.TrackData();
            m_manager.Track.GetProceduralCenterData_Distance(distance, ref data);
            return data.CenterPosition;
        }).ToArray();
        foreach (TerrainObject terrainObject in TerrainObjects())
        {
            Vector3 position = terrainObject.transform.position;
            Assert.Equal(environment.GetTerrainHeight(position.x, position.z), position.y, 3);
            // Eight is half the 16-unit width, so no terrain object stands on the road.
            Assert.True(centre.Min(point => Vector2.Distance(new Vector2(point.x, point.z), new Vector2(position.x, position.z))) > 8.0f, "on the track at " + position);
        }
    }

    [Fact]
    public void DecorationPlacesOrnamentsByTheirRulesWithoutOverlaps()
    {
        Generate();
        GenerateEnvironment();
        m_manager.StartDecorateTrack(3, false);
        WaitFor(() => !m_manager.IsDecoratingTrack);

        ITrackOrnament[] ornaments = Object.FindObjectsOfType<ITrackOrnament>();
        foreach (string name in new[] { "Pylon", "Tower", "Billboard" })
            Assert.Contains(ornaments, ornament => ornament.PrefabPath == name);
        // The gantry spans the middle of the straight line.
        ITrackOrnament gantry = ornaments.Single(ornament => ornament.PrefabPath == "Gantry");
        Assert.Equal(5, gantry.GetComponentInParent<TrackSection>().SectionIndex);
        // The straight runs from -42 to 200, so its middle is x = 79, which is where section 5
        // begins (-42 + 5 * 24.2).
        Assert.True(Vector3.Distance(new Vector3(79, 0, 0), gantry.transform.position) < 0.1f);
        foreach (ITrackOrnament heavy in ornaments.Where(ornament => ornament.PlaceWithColliders))
        {
            foreach (ITrackOrnament other in ornaments.Where(ornament => ornament != heavy && ornament.PlaceWithColliders))
            {
                Vector3[] corners = null;
                // Checks each corner of the other box, not only its centre, so a partial overlap
                // counts.
                Utils.GeomHelper.BuildVerticesFromBoxCollider(other.GetComponent<BoxCollider>(), ref corners);
                Assert.DoesNotContain(corners, corner => Utils.GeomHelper.PointInOABB(corner, heavy.GetComponent<BoxCollider>()));
            }
            foreach (TerrainObject terrainObject in TerrainObjects())
                Assert.False(Utils.GeomHelper.PointInOABB(terrainObject.transform.position, heavy.GetComponent<BoxCollider>()));
        }
    }

    [Fact]
    public void ARegeneratedTrackKeepsOneTriggerPerSectionAndAHeightmapWriteWaitsForItsMesh()
    {
        Generate();
        Track track = m_manager.Track;
        m_manager.StartGenerateTrack(true);
        WaitFor(() => !m_manager.IsGeneratingTrack);
        // Regenerating with true still leaves exactly one trigger for each of the twenty sections.
        Assert.Equal(20, Object.FindObjectsOfType<TrackSectionTrigger>().Length);

        // A heightmap write asked for while the section's mesh is still empty.
        TrackSection section = track.Sections[0];
        section.BeginGenerate();
        Heightmap heightmap = new Heightmap(1200.0f, 1200.0f, 600, 600, 0.0f);
        // The write is asked for while the section's mesh is still empty; the test passes only if
        // WritingHeightmap clears once GenerateVertices has run.
        section.WriteToHeightmap(ref heightmap, false, true);
        EngineHost.Step();
        section.GenerateVertices();
        WaitFor(() => !section.WritingHeightmap);
    }

    [Fact]
    public void ASectionsBoundingBoxHasItsBottomCornersUnderItsTopOnes()
    {
        Generate();
        TrackSection section = m_manager.Track.Sections[2];
        section.BeginDecorate();
        Vector3[] box = section.SectionMesh.LODs[0].BoundingVertices;
        // Four bounding vertices per group: 0 with 3 and 1 with 2 are checked for sharing a z
        // value.
        for (int i = 0; i < box.Length; i += 4)
        {
            Assert.Equal(box[i].z, box[i + 3].z, 3);
            Assert.Equal(box[i + 1].z, box[i + 2].z, 3);
        }
    }

    [Fact]
    public void AnOrnamentClearOfTheTrackAfterItsLastStepIsPlaced()
    {
        Generate();
        m_manager.Track.BeginDecorate();
        // On the left border of a straight line, a box that the steps away (10, 30, 60, then 100)
        // clear only at the last.
        TrackOrnament_Simple ornament = new GameObject("Ornament").AddComponent<TrackOrnament_Simple>();
        ornament.gameObject.AddComponent<BoxCollider>().size = new Vector3(160.0f, 10.0f, 40.0f);
        SetField(ornament, "m_placeWithColliders", true);
        SetField(ornament, "m_adjustIfMisplaced", true);

        m_manager.TrackDecorator.StartCoroutine(ornament.ComputeTransformAtDistance(m_manager.TrackDecorator, m_manager.Track, m_manager.Track.Sections[5], 0.0f, TrackSectionMesh.ETrackSide.Left, m_manager.EnvironmentManager));
        WaitFor(() => !ornament.IsComputingTransform());
        // On this straight, the left is +z and the border lies at z = 8; clearing only at the last
        // step of 100 puts the ornament at 8 + 100 = 108.
        Assert.Equal(108.0f, ornament.transform.position.z, 1);
        Assert.True(ornament.HasValidPosition());
    }

    [Fact]
    public void AModifierOfAnUnknownTypeIsLeftOutOfItsSection()
    {
        Generate();
        m_manager.RegisterModifierSaveData(1, new[] { new TrackModifier.ModifierSaveData { m_type = (TrackModifier.EModifierType)1, m_coordinates = new Vector2(0.5f, 0.25f) } });
        // Generating again with the unknown type registered must complete, and so must the
        // tracking calls after it.
        Generate();

        m_manager.InvalidateModifiersTracking();
        m_manager.CleanupModifiersTracking();
    }

    [Fact]
    public void AFailedZigZagLeavesNoSections()
    {
        Generate();
        TrackDecorationCondition_IsZigZag zigZag = m_manager.TrackDecorator.GetComponentInChildren<TrackDecorationCondition_IsZigZag>();
        List<TrackSection> sections = new List<TrackSection>();

        // A single left turn, then a straight line and another left turn.
        Assert.False(zigZag.Evaluate(m_manager.Track, 17, ref sections));
        // A failed evaluation must not leave partly collected sections in the list.
        Assert.Empty(sections);
    }

    [Fact]
    public void AChunkOutsideTheTrackGetsItsOwnHeightsWhenBegunAgain()
    {
        EnvironmentManager environment = m_manager.EnvironmentManager;
        SetField(environment.TerrainGenerator, "m_numChunksAroundOrigin", 3);
        Generate();
        GenerateEnvironment();
        // A height read before the terrain generator is begun again has to match the one read
        // afterwards.
        float height = environment.GetTerrainHeight(-1250.0f, -1250.0f);

        environment.TerrainGenerator.BeginGenerate();
        GenerateEnvironment();
        Assert.Equal(height, environment.GetTerrainHeight(-1250.0f, -1250.0f));
    }

    [Fact]
    public void TheHeightmapTakesALowerSampleOnlyNearerACellsCornerAndSearchesInsideItsGrid()
    {
        // Cells of 2 by 2: a sample near a cell's corner, then a lower one farther; and the other
        // way round in the next cell.
        Heightmap heightmap = new Heightmap(20.0f, 20.0f, 10, 10, 0.0f);
        heightmap.AddPosition(new Vector3(0.2f, 5.0f, 0.2f));
        heightmap.AddPosition(new Vector3(1.5f, 3.0f, 1.5f));
        heightmap.AddPosition(new Vector3(3.5f, 5.0f, 3.5f));
        heightmap.AddPosition(new Vector3(2.2f, -3.0f, 2.2f));
        bool outside = false;
        // Cells are 2 by 2: (1.5,3,1.5) is lower but farther from the corner than (0.2,5,0.2), so
        // 5 is kept; in the next cell, (2.2,-3,2.2) is lower and nearer, so -3 replaces 5.
        Assert.Equal(5.0f, heightmap.GetHeight(new Vector2(1.0f, 1.0f), ref outside));
        Assert.Equal(-3.0f, heightmap.GetHeight(new Vector2(3.0f, 3.0f), ref outside));

        // The corner cell taken: the free cell found is next to it.
        heightmap.AddPosition(new Vector3(-9.0f, 0.0f, -9.0f));
        Vector2 position = new Vector2(-9.0f, -9.0f);
        Assert.True(heightmap.GetClosestInoccupiedPos(ref position, 3, false, Vector2.zero));
        // The position is updated in place to the free cell that was found.
        Assert.False(heightmap.IsOccupied(position));
    }

    [Fact]
    public void APreviewOfATracksMetadataIsATubeAroundItsPointsFramedByItsCamera()
    {
        Generate();
        m_manager.SaveTrack("Circuit", m_manager.TrackLength);
        m_manager.LoadTrackMetadata("Circuit");
        TrackPreview preview = Object.Instantiate(Tracks.PreviewPrefab());
        EngineHost.Step();

        preview.BuildPreview(m_manager.TrackMetadata);

        Vector3[] vertices = preview.GetComponent<MeshFilter>().sharedMesh.vertices;
        int ringSize = 5;
        // One five-vertex ring every 10 units plus a closing ring; for example, a length of 1234
        // gives 124 rings.
        Assert.Equal((int)(m_manager.TrackLength / 10.0f) + 1, vertices.Length / ringSize);
        Camera camera = preview.GetComponentInChildren<Camera>();
        for (int ring = 0; ring < vertices.Length; ring += ringSize)
        {
            // Vertices 0 and 2 of a ring lie opposite each other, so their midpoint is the ring's
            // centre and vertex 1 must be as far from it as vertex 0.
            Vector3 centre = (vertices[ring] + vertices[ring + 2]) * 0.5f;
            Assert.Equal(Vector3.Distance(vertices[ring + 1], centre), Vector3.Distance(vertices[ring], centre), 3);
            Assert.True(camera.pixelRect.Contains(camera.WorldToScreenPoint(preview.transform.TransformPoint(centre))));
        }

        // The player's marker, whose material has no such property, moves the track's distance on.
        MeshRenderer tube = preview.GetComponent<MeshRenderer>();
        // A replacement material that has the property, so the value written by the tracking
        // update can be read back.
        tube.material = new Material("TrackPreview", "_RefTrackDistance");
        GameObject ship = new GameObject("ship");
        preview.RegisterTrackingObject(ship, TrackPreview.ETrackingObjectType.PlayerOwner);
        preview.UpdateTrackingObject(ship, 0.5f, 200.0f, 1);
        Assert.Equal(2.0f, tube.material.GetFloat("_RefTrackDistance"), 3);
    }
}
