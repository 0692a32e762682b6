/*
 * Saves registered containers as one binary file in a folder under the app's persistent data path,
 * and loads them back from that file or from a text asset in an asset bundle. Save writes the
 * version, the header block and then each container's block into memory, then writes the bytes to
 * disk in one call. Each load path gets the bytes and passes them to Read. Read first checks that
 * the whole stream parses, then rewinds and hands the blocks out in order. Blocks carry no names,
 * so containers must be registered in the same order as when the file was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

/// <summary>
/// One kind of save file: a folder under the persistent data path and an extension. A file holds
/// the file version, the header block if one is registered, then the block of each registered
/// container in registration order; loading reads them back in the same order.
/// </summary>
public class SaveFileObject
{
    /// <summary>
    /// Any IOException other than a missing file or folder is reported as Error_InvalidPath, both
    /// when saving and when reading.
    /// </summary>
    public enum EResultCode
    {
        Success,
        Error_FileNotFound,
        Error_InvalidPath,
        Error_UnauthorizedAccess,
        Error_FileCorrupted
    }

    private readonly string m_saveFolder;
    private readonly string m_saveFileExtension;
    private readonly string m_bundledFileExtension;
    private ISaveDataContainer m_header;
    /// <summary>
    /// List order is block order in the file; registering the same container twice writes and reads
    /// two blocks for it.
    /// </summary>
    private readonly List<ISaveDataContainer> m_serializables = new List<ISaveDataContainer>();

    public SaveFileObject(string saveFolder, string saveFileExtension, string bundledFileExtension)
    {
        m_saveFolder = saveFolder;
        m_saveFileExtension = saveFileExtension;
        m_bundledFileExtension = bundledFileExtension;
    }

    #region Properties

    //------------------------------------------------------------------------------------------------------------------
    public int Version { private get; set; }

    public string SaveFolderFullPath
    {
        // For a folder "Saves" this gives persistentDataPath/Saves/ with a trailing separator, so
        // GetFilePath can append the name directly.
        get { return Path.Combine(Application.persistentDataPath, m_saveFolder) + Path.DirectorySeparatorChar; }
    }

    public string SaveFileExtension
    {
        get { return m_saveFileExtension; }
    }

    public string BundledFileExtension
    {
        get { return m_bundledFileExtension; }
    }

    #endregion

    #region Registration

    //------------------------------------------------------------------------------------------------------------------
    public void RegisterHeader(ISaveDataContainer header)
    {
        // Replaces any earlier header; passing null has the same effect as ClearHeader.
        m_header = header;
    }

    public void ClearHeader()
    {
        m_header = null;
    }

    public void RegisterSerializable(ISaveDataContainer serializable)
    {
        m_serializables.Add(serializable);
    }

    public void ClearSerializables()
    {
        m_serializables.Clear();
    }

    #endregion

    #region Files

    //------------------------------------------------------------------------------------------------------------------
    public bool FileExists(string fileName)
    {
        // An invalid name returns false without touching the disk.
        return IsValidName(fileName) && File.Exists(GetFilePath(fileName));
    }

    public string[] ListSaveFiles()
    {
        if (!Directory.Exists(SaveFolderFullPath))
            return new string[0];
        // Returns full paths with the extension; the ordinal sort gives an order that does not
        // depend on culture.
        string[] files = Directory.GetFiles(SaveFolderFullPath, "*." + m_saveFileExtension);
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    //------------------------------------------------------------------------------------------------------------------
    public EResultCode Save(string fileName)
    {
        if (!IsValidName(fileName))
            return EResultCode.Error_InvalidPath;

        BinaryFormatter bf = new BinaryFormatter();
        // Every block is built in memory before the disk is touched, so an exception thrown while
        // serializing escapes this method and leaves any existing file as it was.
        MemoryStream stream = new MemoryStream();
        bf.Serialize(stream, Version);
        if (m_header != null)
            m_header.Serialize(bf, stream);
        foreach (ISaveDataContainer serializable in m_serializables)
            serializable.Serialize(bf, stream);

        try
        {
            // Creates the folder on first save; WriteAllBytes replaces an existing file of the
            // same name.
            Directory.CreateDirectory(SaveFolderFullPath);
            File.WriteAllBytes(GetFilePath(fileName), stream.ToArray());
        }
        catch (UnauthorizedAccessException)
        {
            return EResultCode.Error_UnauthorizedAccess;
        }
        catch (IOException)
        {
            return EResultCode.Error_InvalidPath;
        }
        return EResultCode.Success;
    }

    public EResultCode Load(string fileName)
    {
        byte[] data;
        EResultCode result = ReadFile(fileName, out data);
        return result == EResultCode.Success ? Read(data, true) : result;
    }

    public EResultCode LoadHeader(string fileName)
    {
        byte[] data;
        EResultCode result = ReadFile(fileName, out data);
        // Reads only the version and header, leaving the other containers untouched.
        return result == EResultCode.Success ? Read(data, false) : result;
    }

    public EResultCode LoadBundled(string fileName, AssetBundle bundle)
    {
        byte[] data;
        EResultCode result = ReadBundledFile(fileName, bundle, out data);
        return result == EResultCode.Success ? Read(data, true) : result;
    }

    public EResultCode LoadBundledHeader(string fileName, AssetBundle bundle)
    {
        byte[] data;
        EResultCode result = ReadBundledFile(fileName, bundle, out data);
        return result == EResultCode.Success ? Read(data, false) : result;
    }

    #endregion

    #region Private

    //------------------------------------------------------------------------------------------------------------------
    private string GetFilePath(string fileName)
    {
        return SaveFolderFullPath + fileName + "." + m_saveFileExtension;
    }

    private static bool IsValidName(string fileName)
    {
        // Rejects null, empty, and any name holding a character that is not allowed in a file
        // name, such as a path separator.
        return !string.IsNullOrEmpty(fileName) && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    private EResultCode ReadFile(string fileName, out byte[] data)
    {
        data = null;
        if (!IsValidName(fileName))
            return EResultCode.Error_InvalidPath;
        try
        {
            data = File.ReadAllBytes(GetFilePath(fileName));
        }
        catch (FileNotFoundException)
        {
            return EResultCode.Error_FileNotFound;
        }
        catch (DirectoryNotFoundException)
        {
            return EResultCode.Error_FileNotFound;
        }
        catch (UnauthorizedAccessException)
        {
            return EResultCode.Error_UnauthorizedAccess;
        }
        catch (IOException)
        {
            return EResultCode.Error_InvalidPath;
        }
        return EResultCode.Success;
    }

    private EResultCode ReadBundledFile(string fileName, AssetBundle bundle, out byte[] data)
    {
        // For "level1" with the bundled extension "bytes", the asset looked up is "level1.bytes";
        // a missing asset is reported as Error_FileNotFound.
        TextAsset asset = bundle.LoadAsset<TextAsset>(fileName + "." + m_bundledFileExtension);
        data = asset != null ? asset.bytes : null;
        return data != null ? EResultCode.Success : EResultCode.Error_FileNotFound;
    }

    /// <summary>
    /// The whole file is read through once before any container is touched, so a damaged file
    /// leaves them all as they were.
    /// </summary>
    private EResultCode Read(byte[] data, bool readSerializables)
    {
        BinaryFormatter bf = new BinaryFormatter();
        MemoryStream stream = new MemoryStream(data);
        int fileVersion;
        try
        {
            // A first object that is not an int throws InvalidCastException, which is caught as
            // corruption; the loop then parses every remaining object to prove the stream reads to
            // its end.
            fileVersion = (int)bf.Deserialize(stream);
            while (stream.Position < stream.Length)
                bf.Deserialize(stream);
        }
        catch (Exception)
        {
            return EResultCode.Error_FileCorrupted;
        }

        // The second pass rewinds and skips the version object, so the header reads the first
        // block.
        stream.Position = 0;
        bf.Deserialize(stream);
        if (m_header != null)
            m_header.Deserialize(bf, stream, fileVersion);
        if (readSerializables)
        {
            foreach (ISaveDataContainer serializable in m_serializables)
                serializable.Deserialize(bf, stream, fileVersion);
        }
        return EResultCode.Success;
    }

    #endregion
}
