using System;

/// <summary>
/// Base of every block of save data. The version current when the object was made is stored with
/// it, so data read from an older file reports the version it was written with.
/// </summary>
[Serializable]
public abstract class SaveableObject
{
    private int m_serializedVersionNumber;

    protected SaveableObject()
    {
        m_serializedVersionNumber = GetCurrentVersionNumber();
    }

    public abstract int GetCurrentVersionNumber();

    public int GetSerializedVersionNumber()
    {
        return m_serializedVersionNumber;
    }
}
