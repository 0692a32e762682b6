using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Both methods share the caller's formatter and stream, so each implementer must read back exactly
/// what it wrote, in the same order.
/// </summary>
public interface ISaveDataContainer
{
    /// <summary>
    /// Serializes the state data to the specified stream with the specified serializer.
    /// </summary>
    /// <param name="bf">Bf.</param>
    /// <param name="stream">Stream.</param>
    void Serialize(BinaryFormatter bf, Stream stream);

    /// <summary>
    /// Deserializes the state data from the specified stream with the specified serializer.
    /// </summary>
    /// <param name="bf">Bf.</param>
    /// <param name="stream">Stream.</param>
    /// <param name="fileVersion">File version.</param>
    void Deserialize(BinaryFormatter bf, Stream stream, int fileVersion);
}
