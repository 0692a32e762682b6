/*
 * Owns the player's profile component and reads or writes it through one save file object under a
 * configurable name. Start creates the profile with SavePlayerProfile as its flush callback, so a
 * Flush on the profile saves it. Save and load both register the profile only for the length of
 * the call. A failed save is turned into a logged message that includes the file path.
 */
using UnityEngine;

public class PlayerProfileManager : MonoBehaviour
{
    [SerializeField] private string m_playerProfileName;
    [SerializeField] private int m_defaultCameraIndex;

    // Cannot be accessed from the Unity inspector
    private SaveFileObject m_playerProfileSaveFile = new SaveFileObject("Profile", "sav", string.Empty);
    /// <summary>
    /// Set in Start. SavePlayerProfile and LoadPlayerProfile both register it, so they rely on
    /// Start having run first.
    /// </summary>
    private PlayerProfile m_playerProfile;

    public PlayerProfile PlayerProfile { get { return m_playerProfile; } }

    private void Start()
    {
        m_playerProfile = PlayerProfile.Instantiate(SavePlayerProfile, m_defaultCameraIndex);
        m_playerProfile.transform.parent = transform;
    }
    
    public void SavePlayerProfile()
    {
        m_playerProfileSaveFile.RegisterSerializable(m_playerProfile);
        SaveFileObject.EResultCode result = m_playerProfileSaveFile.Save(m_playerProfileName);
        // Unregisters right away, so between calls the file object holds no serializable.
        m_playerProfileSaveFile.ClearSerializables();

        if (result == SaveFileObject.EResultCode.Success)
            Debug.Log("Player profile saved.");
        else
            HandleError(result);
    }

    /// <summary>
    /// Returns the result code without logging it, leaving the caller to react. For example,
    /// SceneDirector saves a new profile on Error_FileNotFound.
    /// </summary>
    public SaveFileObject.EResultCode LoadPlayerProfile()
    {
        m_playerProfileSaveFile.RegisterSerializable(m_playerProfile);
        SaveFileObject.EResultCode result = m_playerProfileSaveFile.Load(m_playerProfileName);
        m_playerProfileSaveFile.ClearSerializables();
        return result;
    }

    private void HandleError(SaveFileObject.EResultCode errorCode)
    {
        string msg = "An unknown error occurred while saving. Your profile could not be saved or may have been corrupted.";
        // The path in the messages is folder, profile name, a dot and the extension. Any code not
        // matched below keeps the generic message.
        string filePath = m_playerProfileSaveFile.SaveFolderFullPath + m_playerProfileName + "." + m_playerProfileSaveFile.SaveFileExtension;

        switch (errorCode)
        {
            case SaveFileObject.EResultCode.Error_InvalidPath:
            case SaveFileObject.EResultCode.Error_FileNotFound:
                msg = string.Format("The file path could not be found: {0}", filePath);
                break;

            case SaveFileObject.EResultCode.Error_UnauthorizedAccess:
                msg = string.Format("Could not save due to unauthorized access to the path {0}", filePath);
                break;
        }
        Debug.Log(msg);
    }
}
