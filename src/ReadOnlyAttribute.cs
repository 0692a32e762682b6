using UnityEngine;

/// <summary>
/// Marks a serialized field that the inspector shows without letting it be edited.
/// </summary>
public class ReadOnlyAttribute : PropertyAttribute
{
}
