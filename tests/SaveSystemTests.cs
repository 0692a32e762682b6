/*
 * Tests saving and loading through SaveFileObject, a player profile that keeps best race records,
 * and closest-point searches and edits on QuadraticBezier splines. SaveAndLoad lets a test write
 * with one container and read the same file with another. Version2Spline writes a real spline's
 * data under an older save version, and Version5Spline asks for a newer file than version 4, so
 * loading into them shows how older and newer blocks are handled. The profile test needs an
 * EngineHost.Step after setting the profile name so the manager starts up before LoadPlayerProfile
 * runs.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Result = SaveFileObject.EResultCode;

public class SaveSystemTests : EngineTest
{
    // Save data as an older build of the game wrote it, before widths were saved (version 3).
    [System.Serializable]
    private class Version2SaveData : Bezier.BezierSaveData
    {
        /// <summary>
        /// The only change from the base save data is the version number stored with the block, so
        /// the loader handles it as data written before widths existed.
        /// </summary>
        public override int GetCurrentVersionNumber() { return 2; }
    }

    private class Version2Spline : SaveDataContainer<Version2SaveData>
    {
        /// <summary>
        /// The spline whose data this block writes; it must be set before saving, because
        /// BuildSaveData reads it.
        /// </summary>
        public Bezier Source;
        /// <summary>
        /// Zero puts this block in a file of any version.
        /// </summary>
        public override int GetFileCompatibilityVersion() { return 0; }
        public override void SetFromSaveData(Version2SaveData saveData) { }
        public override void BuildSaveData(ref Version2SaveData saveData)
        {
            // A ref argument must be a variable of exactly the parameter's type, hence the
            // base-typed local; it refers to the same object as saveData, so what the spline sets
            // on that object goes into the block being saved.
            Bezier.BezierSaveData current = saveData;
            Source.BuildSaveData(ref current);
        }
    }

    // A spline block that only files of version 5 and later hold.
    private class Version5Spline : QuadraticBezier
    {
        /// <summary>
        /// Five is above the version 4 used by the tests, so a version 4 file holds no block for
        /// this container and loading leaves its points and Loop as they were.
        /// </summary>
        public override int GetFileCompatibilityVersion() { return 5; }
    }

    /// <summary>
    /// Sets a value in each saved property (a moved point, a width, a curvature, a normal and Loop)
    /// so that a round trip can check every one; the tests expect four curves once it is looped.
    /// </summary>
    private static QuadraticBezier EditedSpline()
    {
        QuadraticBezier spline = new GameObject("spline").AddComponent<QuadraticBezier>();
        spline.AppendCurve();
        spline.AppendCurve();
        spline.SetControlPoint(3, new Vector3(4.0f, 2.0f, 9.0f));
        spline.SetWidth(1, 12.0f);
        spline.SetCurvature(2, 45.0f);
        spline.SetNormal(1, Vector3.forward);
        spline.Loop = true;
        return spline;
    }

    private static Result SaveAndLoad(ISaveDataContainer saved, ISaveDataContainer loaded, int version)
    {
        // One file object is used for both directions, so the read targets exactly the name and
        // folder just written.
        SaveFileObject file = new SaveFileObject("Tracks", "trk", "bytes");
        // The version stamped on the file; containers whose compatibility version is above it are
        // left out of it.
        file.Version = version;
        file.RegisterSerializable(saved);
        // Asserting the save here means a write failure shows up at this point rather than as an
        // odd load result.
        Assert.Equal(Result.Success, file.Save("track"));
        // Clearing first means only the loading container is registered when the file is read
        // back.
        file.ClearSerializables();
        file.RegisterSerializable(loaded);
        return file.Load("track");
    }

    [Fact]
    public void EditedSplineLoadsBackEqual()
    {
        QuadraticBezier spline = EditedSpline();
        QuadraticBezier loaded = new GameObject("loaded").AddComponent<QuadraticBezier>();

        Assert.Equal(Result.Success, SaveAndLoad(spline, loaded, 4));

        Assert.True(loaded.Loop);
        Assert.Equal(4, loaded.CurveCount);
        Assert.Equal(spline.ControlPoints, loaded.ControlPoints);
        Assert.Equal(spline.Normals, loaded.Normals);
        Assert.Equal(12.0f, loaded.GetWidth(1));
        Assert.Equal(45.0f, loaded.GetCurvature(2));
        // Comparing an evaluated point checks that the loaded data gives the same curve shape, not
        // only the same stored arrays.
        Assert.Equal(spline.GetPoint(0.4f), loaded.GetPoint(0.4f));
    }

    [Fact]
    public void OlderSaveDataGetsTheSplineDefaults()
    {
        QuadraticBezier spline = EditedSpline();
        Version2Spline oldBlock = new GameObject("old").AddComponent<Version2Spline>();
        oldBlock.Source = spline;
        QuadraticBezier loaded = new GameObject("loaded").AddComponent<QuadraticBezier>();

        Assert.Equal(Result.Success, SaveAndLoad(oldBlock, loaded, 4));

        // Widths came with version 3: the older block gets 16 everywhere; curvatures are older.
        Assert.Equal(spline.ControlPoints, loaded.ControlPoints);
        // All four curves of the looped spline, indices 0 to 3, get the default 16, although the
        // source had 12 at index 1.
        Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(16.0f, loaded.GetWidth(i)));
        Assert.Equal(45.0f, loaded.GetCurvature(2));

        // A file older than the container's compatibility version holds no block for it.
        Version5Spline later = new GameObject("later").AddComponent<Version5Spline>();
        // The expected points are the ones this single append produced, which shows that nothing
        // from the saved looped spline was read into it.
        later.AppendCurve();
        Assert.Equal(Result.Success, SaveAndLoad(spline, later, 4));
        Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(11, 0, 0), new Vector3(21, 0, 0) }, later.ControlPoints);
        Assert.False(later.Loop);
    }

    [Fact]
    public void ProfileIsCreatedThenKeepsTheBestRecordsPerTrack()
    {
        PlayerProfileManager manager = new GameObject("profiles").AddComponent<PlayerProfileManager>();
        // The profile name is a private field, so it is set by reflection, and before the first
        // step so startup sees it.
        SetField(manager, "m_playerProfileName", "Player");
        EngineHost.Step();

        // The first start finds no file; a flush writes one.
        Assert.Equal(Result.Error_FileNotFound, manager.LoadPlayerProfile());
        // The three ref flags are outputs that report which records a submission improved.
        bool lap = false, race = false, speed = false;
        manager.PlayerProfile.SubmitRaceRecords("oval", 42.5f, 130.0f, 300, ref lap, ref race, ref speed);
        // Worked case: lap 45 is slower than 42.5 so lap stays false, race 120 beats 130 and speed
        // 310 beats 300, so both of those flags are true.
        manager.PlayerProfile.SubmitRaceRecords("oval", 45.0f, 120.0f, 310, ref lap, ref race, ref speed);
        Assert.False(lap);
        Assert.True(race && speed);
        // Another track name keeps its own records apart from "oval".
        manager.PlayerProfile.SubmitRaceRecords("canyon", 60.0f, 200.0f, 250, ref lap, ref race, ref speed);
        manager.PlayerProfile.Flush();
        Assert.True(File.Exists(Path.Combine(DataPath, "Profile", "Player.sav")));

        // A second manager with the same name reads the file the flush wrote, so the records must
        // have reached disk.
        PlayerProfileManager next = new GameObject("next").AddComponent<PlayerProfileManager>();
        SetField(next, "m_playerProfileName", "Player");
        EngineHost.Step();
        Assert.Equal(Result.Success, next.LoadPlayerProfile());

        // 50, 150 and 200 beat none of the stored 42.5, 120 and 310, so every flag comes back
        // false; they are overwritten, not only set. The returned records hold the kept bests.
        PlayerProfile.SRaceRecords oval = next.PlayerProfile.SubmitRaceRecords("oval", 50.0f, 150.0f, 200, ref lap, ref race, ref speed);
        Assert.False(lap || race || speed);
        Assert.Equal(42.5f, oval.BestLapTime);
        Assert.Equal(120.0f, oval.BestRaceTime);
        Assert.Equal(310, oval.MaxSpeed);
        // A lap of 61 does not beat the stored 60, so 60 is kept.
        PlayerProfile.SRaceRecords canyon = next.PlayerProfile.SubmitRaceRecords("canyon", 61.0f, 201.0f, 249, ref lap, ref race, ref speed);
        Assert.Equal(60.0f, canyon.BestLapTime);
    }

    [Fact]
    public void DamagedFileIsReportedAndChangesNothing()
    {
        QuadraticBezier spline = EditedSpline();
        SaveFileObject file = new SaveFileObject("Tracks", "trk", "bytes");
        file.RegisterSerializable(spline);
        Assert.Equal(Result.Success, file.Save("track"));
        // The path is built by plain concatenation, as the test expects SaveFolderFullPath to end
        // with a separator.
        string path = file.SaveFolderFullPath + "track.trk";
        byte[] bytes = File.ReadAllBytes(path);
        // Keeps the first two thirds of the file, for example 300 bytes cut to 200, so reading
        // runs past its end.
        File.WriteAllBytes(path, bytes.Take(bytes.Length * 2 / 3).ToArray());

        QuadraticBezier loaded = new GameObject("loaded").AddComponent<QuadraticBezier>();
        // A copy taken before the failed load, to show that a corrupt file leaves the target
        // unchanged.
        Vector3[] before = loaded.ControlPoints.ToArray();
        file.ClearSerializables();
        file.RegisterSerializable(loaded);

        Assert.Equal(Result.Error_FileCorrupted, file.Load("track"));
        Assert.Equal(before, loaded.ControlPoints);
        Assert.Equal(Result.Error_FileNotFound, file.Load("missing"));
        // A name with a slash is refused as a path before any file is looked for.
        Assert.Equal(Result.Error_InvalidPath, file.Load("a/b"));
    }

    [Fact]
    public void ClosestTimeOnQuadraticCurveIsTheNearestPoint()
    {
        QuadraticBezier spline = new GameObject("spline").AddComponent<QuadraticBezier>();
        // One curve from (0,0,0) through the tangent point (10,0,20) to (20,0,0).
        spline.SetInitialCurve(new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 20), new Vector3(20, 0, 0) });
        // The point is 3 units off the curve's plane, so it can't be hit exactly and the search
        // has to minimise distance.
        Vector3 point = new Vector3(6, 3, 14);

        int refIndex = 0;
        float t = spline.FindClosestTime(point, ref refIndex);

        // A brute-force reference: the smallest distance over 1001 evenly spaced times on curve 0.
        float best = Enumerable.Range(0, 1001).Min(i => Vector3.Distance(point, spline.GetPoint(0, i / 1000.0f)));
        Assert.Equal(0, refIndex);
        // Requires an interior time, so that an answer clamped to an end would fail.
        Assert.InRange(t, 0.01f, 0.99f);
        Assert.Equal(best, Vector3.Distance(point, spline.GetPoint(0, t)), 3);
    }

    [Fact]
    public void ClosestDataOnAMovedOpenSplineIsSearchedAndStaysOnIt()
    {
        QuadraticBezier spline = new GameObject("spline").AddComponent<QuadraticBezier>();
        spline.SetInitialCurve(new[] { new Vector3(0, 0, 0), new Vector3(10, 0, 20), new Vector3(20, 0, 0) });
        spline.AppendCurve(new[] { new Vector3(30, 0, -20), new Vector3(40, 0, 0) }, Vector3.up, 0.0f, 16.0f);
        // Takes the snapshot that the thread-safe distance reads; it comes before the move and
        // before the later edit.
        spline.PrepareThreadSafeData();
        // The spline is lifted 500 units, so every query below uses y = 500 to sit on it in world
        // space.
        spline.transform.position = new Vector3(0, 500, 0);
        Vector3 point = Vector3.zero, direction = Vector3.zero, normal = Vector3.zero;
        float curvature = 0.0f, width = 0.0f;

        // An object's first search through the cache runs.
        GameObject ship = new GameObject("ship");
        ship.transform.position = new Vector3(10, 500, 12);
        // On curve 0 the midpoint is 0.25*(0,0,0) + 0.5*(10,0,20) + 0.25*(20,0,0) = (10,0,10), so
        // the local time is 0.5, and over two curves the whole-spline value is (0 + 0.5) / 2 =
        // 0.25.
        Assert.Equal(0.25f, spline.FindClosestSplineData_Cache(ship, ref point, ref direction, ref normal, ref curvature, ref width), 3);
        Assert.True(Vector3.Distance(new Vector3(10, 500, 10), point) < 0.01f);
        Assert.Equal(0.5f, spline.FindClosestTime_Cache(ship, 0), 3);

        // The global search keeps the sections near the point on the moved spline.
        int index = -1;
        // Curve 1 runs (20,0,0), (30,0,-20), (40,0,0), with its midpoint at (30,0,-10); the
        // whole-spline value is (1 + 0.5) / 2 = 0.75.
        Assert.Equal(0.75f, spline.FindClosestSplineData_Global(new Vector3(30, 500, -12), ref index, ref point, ref direction, ref normal, ref curvature, ref width, 5.0f), 3);
        Assert.Equal(2, index);

        // Past the end, the walk stays on the last curve.
        int section = 1;
        // (50,500,0) lies past the end joint (40,500,0), so the time clamps to 1 and the section
        // index is left at 1.
        Assert.Equal(1.0f, spline.FindClosestTime(new Vector3(50, 500, 0), ref section, 1), 3);
        Assert.Equal(1, section);

        // The worker's distance reads the snapshot, not the points being edited.
        float before = spline.ComputeCurveDistance_ThreadSafe(Vector3.zero, 0, 0.0f, new Vector3(10, 0, 12), 0, -1.0f);
        // The edit comes after the snapshot, so the second distance must still equal the first.
        spline.SetControlPoint(1, new Vector3(10, 0, 60));
        Assert.Equal(before, spline.ComputeCurveDistance_ThreadSafe(Vector3.zero, 0, 0.0f, new Vector3(10, 0, 12), 0, -1.0f));
    }

    [Fact]
    public void SplineEditsKeepEachJointWithItsTangentsAndModes()
    {
        // Dragging joint 0 of a loop drags its tangents: point 1 and the last point.
        QuadraticBezier loop = EditedSpline();
        Vector3[] before = loop.ControlPoints.ToArray();
        loop.SetControlPoint(0, before[0] + Vector3.up, true);
        // Point 6, the joint before the last tangent, has to stay where it was, so only the two
        // tangents around joint 0 follow it.
        Assert.Equal(new[] { before[1] + Vector3.up, before[6], before[7] + Vector3.up },
            new[] { loop.ControlPoints[1], loop.ControlPoints[6], loop.ControlPoints[7] });

        // A spline appended after the last curve starts at the joint they share.
        QuadraticBezier spline = new GameObject("spline").AddComponent<QuadraticBezier>();
        QuadraticBezier tail = new GameObject("tail").AddComponent<QuadraticBezier>();
        tail.SetInitialCurve(new[] { new Vector3(21, 0, 0), new Vector3(31, 0, 5), new Vector3(41, 0, 0) });
        tail.SetWidth(1, 12.0f);
        // Inserting after the one curve: the tail starts at the shared joint (21,0,0), so the
        // result has five points and no doubled joint.
        spline.InsertSpline(1, tail);
        Assert.Equal(new[] { new Vector3(1, 0, 0), new Vector3(11, 0, 0), new Vector3(21, 0, 0), new Vector3(31, 0, 5), new Vector3(41, 0, 0) }, spline.ControlPoints);
        // The tail's width index moves up by the one curve before the insertion point, so its 1
        // becomes 2.
        Assert.Equal(12.0f, spline.GetWidth(2));

        // The preview of an open track has a mode for each joint.
        spline.SetPreviewData(spline.ControlPoints, spline.Normals);
        Assert.Equal(Bezier.ControlPointMode.Aligned, spline.GetControlPointMode(3));
    }
}
