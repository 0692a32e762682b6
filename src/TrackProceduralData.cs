// SKELETON: to be written for real.
using System;
using System.Collections.Generic;
using UnityEngine;

public class TrackProceduralData
{
    public class TrackData
    {
        public Vector3 TrackProjection;
        public Vector3 TrackDirection;
        public Vector3 TrackNormal;
        public Vector3 CenterPosition;
        public Vector3 CenterDirection;
        public Vector3 ClosestBorderProjection;
        public float Width;
        public float Time;
        public float TransversalRatio;
        public int SectionIndex;
    }
    public class BorderData { public int Id; public float Friction; }
    public class DataEntry { public Vector3 CurvatureCenter; }

    public List<DataEntry> m_data = new List<DataEntry>();
    public float TrackSamplingRatio { set { } }
    public float TrackLength { get { throw new NotImplementedException(); } }
    public void Clear() { throw new NotImplementedException(); }
    public void EnsureDataCapacity(int count) { throw new NotImplementedException(); }
    public void AddData(int sectionIndex, float time, float width, Vector3 direction, Vector3 center, Vector3[] borderPositions, Vector3[] borderNormals, Vector3[] borderTrackNormals, Vector3 normal, float curvatureAngle, float curvatureRadius, float curvatureOffset, Vector3 curvatureCenter, bool silent) { throw new NotImplementedException(); }
    public void SetBorderData(int sectionIndex, TrackSectionMesh.ETrackSide side, BorderData data) { throw new NotImplementedException(); }
    public void GetData(float t, Vector3 position, bool clampToTrack, ref TrackData data) { throw new NotImplementedException(); }
    public void GetData(float distance, float transversalRatio, ref TrackData data) { throw new NotImplementedException(); }
    public void GetData(float distance, float centerTransversalRatio, float areaWidth, float areaLength, ref List<TrackData> data, ref int numLongitudinalSubdivisions, ref int numTransversalSubdivisions) { throw new NotImplementedException(); }
    public void GetOffsetData(TrackData inData, int indexOffset, float transversalRatio, ref TrackData outData) { throw new NotImplementedException(); }
    public void GetCenterData_Time(float t, ref TrackData data) { throw new NotImplementedException(); }
    public void GetCenterData_Distance(float distance, ref TrackData data) { throw new NotImplementedException(); }
    public void GetBorderData_Time(float t, TrackSectionMesh.ETrackSide side, ref TrackData data) { throw new NotImplementedException(); }
    public void GetBorderData_Distance(float distance, TrackSectionMesh.ETrackSide side, ref TrackData data) { throw new NotImplementedException(); }
    public float GetDistanceAtTime(float t) { throw new NotImplementedException(); }
}
