using UnityEngine;

/// <summary>
/// The unit labels shown with distances, speeds and times, and the factor from world units to the
/// shown distance unit.
/// </summary>
public class TextUnits : ScriptableObject
{
    [SerializeField] private float m_worldScaleFactor = 1.0f;
    [SerializeField] private string m_distance = "m";
    [SerializeField] private string m_speed = "km/h";
    [SerializeField] private string m_hours = "h";
    [SerializeField] private string m_minutes = "'";
    [SerializeField] private string m_seconds = "\"";

    public float WorldScaleFactor { get { return m_worldScaleFactor; } }
    public string Distance { get { return m_distance; } }
    public string Speed { get { return m_speed; } }
    public string Hours { get { return m_hours; } }
    public string Minutes { get { return m_minutes; } }
    public string Seconds { get { return m_seconds; } }
}
