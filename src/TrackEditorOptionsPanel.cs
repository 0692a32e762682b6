/*
 * Runs the track editor's options menu, with play, load, save, new and exit buttons. A click opens
 * a message, list or text input box through UiManager, and confirming it calls into TrackEditor.
 * Each click stores its button, so OnCancel can return focus to it when a dialog ends. Saving
 * first asks the decorator to finalize; while it is still decorating, Update shows the progress on
 * the loading screen and saves once decorating stops. RefreshInteractableButtons takes the current
 * tool group and sets which buttons are enabled, their explicit up/down navigation and the default
 * selection.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.IO;

public class TrackEditorOptionsPanel : MenuBase
{
    [SerializeField] private Sprite m_loadIcon = null;
    [SerializeField] private Sprite m_saveIcon = null;
    [SerializeField] private Button m_playButton = null;
    [SerializeField] private Button m_loadButton = null;
    [SerializeField] private Button m_saveButton = null;
    [SerializeField] private Button m_newButton = null;
    [SerializeField] private Button m_exitButton = null;

    /// <summary>
    /// Set when the load list opens; OnValidateLoadTrack reads the chosen entry from it.
    /// </summary>
    private ItemListBox m_itemListBox;
    /// <summary>
    /// Set when the name prompt opens; the save path reads the track name from it, including after
    /// a decoration wait.
    /// </summary>
    private TextInputBox m_textInputBox;
    private string m_selectedTrack = string.Empty;
    /// <summary>
    /// Button that opened the current dialog; OnCancel selects it again. Cleared on disable.
    /// </summary>
    private Button m_lastClickedButton = null;
    /// <summary>
    /// Name typed at the save prompt, offered again as the default text when the player declines to
    /// overwrite.
    /// </summary>
    private string m_lastTextInput = string.Empty;
    /// <summary>
    /// True from the moment a save starts decorating until Update completes that save.
    /// </summary>
    private bool m_waitingForDecoration = false;
    public TrackEditor TrackEditor { get; set; }

    protected override void Start()
    {
        base.Start();

        if (m_playButton == null || m_loadButton == null || m_saveButton == null || m_newButton == null || m_exitButton == null)
        {
            Debug.LogError("Missing member in TrackEditorOptionsPanel");
        }

        SetupOnFocus = true;
    }

    protected override void Update()
    {
        base.Update();

        // While decorating, each frame only updates the progress bar. On the first frame where
        // IsDecorating is false, the track is saved, ornaments are hidden, the loading screen
        // closes and the wait ends.
        if(m_waitingForDecoration)
        {
            if(!TrackEditor.Decorator.IsDecorating)
            {
                SaveTrack(m_textInputBox.Text);
                TrackEditor.Decorator.ShowTrackOrnaments(false);
                LoadingScreen.Hide();
                m_waitingForDecoration = false;
            }
            else
            {
                LoadingScreen.UpdateProgress(TrackEditor.Decorator.FinalizationProgress);
            }
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        SelectDefaultButton();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        m_lastClickedButton = null;
    }

    public void OnClick_Clear()
    {
        m_lastClickedButton = m_newButton;
        UiManager.Instance.ShowMessageBox(Player, "This will erase the whole track. Are you sure?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, ClearTrack, OnCancel);
    }

    public void OnClick_Exit()
    {
        m_lastClickedButton = m_exitButton;
        UiManager.Instance.ShowMessageBox(Player, "Any unsaved change will be lost. Are you sure you want to quit?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, ExitEditor, OnCancel);
    }

    public void OnClick_Play()
    {
        m_lastClickedButton = m_playButton;

        // Only an invalid track is handled here: the first bad section is shown and a warning
        // explains why play is refused.
        if(!TrackEditor.IsTrackValid())
        {
            TrackEditor.ShowFirstInvalidSection();
            UiManager.Instance.ShowMessageBox(Player, "Some invalid turns or intersections need to be fixed before the track can be played.", MessageBox.EButtonMode.Ok, MessageBox.EMessageType.Warning, OnCancel);
        }
    }

    public void OnClick_Load()
    {
        m_lastClickedButton = m_loadButton;

        // Path.GetFileNameWithoutExtension also drops any directory part, so "tracks/oval.json"
        // becomes "oval"; the chosen bare name is later passed to TrackEditor.LoadTrack as is.
        string[] filenames = TrackEditor.ListTrackFiles();

        string[] noExtensionFilenames = filenames
            .Select(Path.GetFileNameWithoutExtension)
            .ToArray()
        ;

        m_itemListBox = UiManager.Instance.ShowItemListBox(Player, "Choose a track to load", m_loadIcon, OnValidateLoadTrack, OnCancel, noExtensionFilenames, "No tracks found!");
    }

    public void OnClick_Save()
    {
        m_lastClickedButton = m_saveButton;
        m_textInputBox = UiManager.Instance.ShowTextInputBox(Player, "Enter a name for your track:", m_saveIcon, OnValidateSaveTrack, OnCancel, string.Empty);
    }

    private void ClearTrack()
    {
        TrackEditor.ClearTrack(false);
    }

    private void ExitEditor()
    {
        TrackEditor.Exit();
    }

    private void LoadTrack()
    {
        // Success shows nothing; any other result code becomes an error message box.
        SaveFileObject.EResultCode result = TrackEditor.LoadTrack(m_selectedTrack);

        if (result != SaveFileObject.EResultCode.Success)
        {
            HandleLoadingError(result, m_selectedTrack);
        }
    }

    private void SaveTrack(string trackName)
    {
        // A successful save shows a confirmation box; any other code is turned into an error
        // message.
        SaveFileObject.EResultCode result = TrackEditor.SaveTrack(m_textInputBox.Text);

        if (result != SaveFileObject.EResultCode.Success)
        {
            HandleSavingError(result, trackName);
        }
        else
        {
            UiManager.Instance.ShowMessageBox(Player, "Save successful!", MessageBox.EButtonMode.Ok, MessageBox.EMessageType.Info, OnCancel);
        }

        // Whatever the result, the decorator is stopped and then started again.
        TrackEditor.Decorator.StopDecoration();
        TrackEditor.Decorator.StartDecoration(3);
    }

    #region Events

    private void OnValidateLoadTrack()
    {
        // An empty selection is refreshed once from the list box; if it is still empty, the
        // confirmation does nothing.
        if (m_itemListBox.SelectedItem == string.Empty)
        {
            m_itemListBox.RefreshSelectedItem();
        }

        if (m_itemListBox.SelectedItem != string.Empty)
        {
            m_selectedTrack = m_itemListBox.SelectedItem;

            // An empty track is replaced without asking; otherwise the player must first confirm
            // losing unsaved changes.
            if (TrackEditor.IsTrackEmpty())
            {
                LoadTrack();
            }
            else
            {
                UiManager.Instance.ShowMessageBox(Player, "Any unsaved changes to your current track will be lost. Are you sure?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, LoadTrack, OnCancel);
            }
        }
    }

    private void OnValidateSaveTrack()
    {
        m_lastTextInput = m_textInputBox.Text;

        // An existing name asks before overwriting; declining reopens the name prompt prefilled
        // with the typed name.
        if (TrackEditor.TrackFileExists(m_lastTextInput))
        {
            UiManager.Instance.ShowMessageBox(Player, "A track file with the same name already exists. Do you want to overwrite it?", MessageBox.EButtonMode.YesNo, MessageBox.EMessageType.Warning, OnOverwriteSave, OnCancelOverwriteSave);
        }
        else
        {
            // Decoration is finalized before writing. If it has already finished, the save happens
            // at once; otherwise Update completes it.
            TrackEditor.Decorator.FinalizeDecoration(true, false, true, (int)TrackEditorDecorator.EDecorationPass.AllForSave);
            if(TrackEditor.Decorator.IsDecorating)
            {
                m_waitingForDecoration = true;
                LoadingScreen.Show("GENERATING ENVIRONMENT", true);
            }
            else
            {
                SaveTrack(m_textInputBox.Text);
            }
        }     
    }

    /// <summary>
    /// Follows the same finalize-then-save sequence as a new name, after the overwrite is
    /// confirmed.
    /// </summary>
    private void OnOverwriteSave()
    {
        TrackEditor.Decorator.FinalizeDecoration(true, false, true, (int)TrackEditorDecorator.EDecorationPass.AllForSave);
        if (TrackEditor.Decorator.IsDecorating)
        {
            m_waitingForDecoration = true;
            LoadingScreen.Show("GENERATING ENVIRONMENT", true);
        }
        else
        {
            SaveTrack(m_textInputBox.Text);
        }
    }

    private void OnCancelOverwriteSave()
    {
        m_textInputBox = UiManager.Instance.ShowTextInputBox(Player, "Enter a name for your track:", m_saveIcon, OnValidateSaveTrack, OnCancel, m_lastTextInput);
    }

    /// <summary>
    /// Shared cancel and acknowledgement handler: makes the button that opened the dialog the
    /// default and selects it.
    /// </summary>
    private void OnCancel()
    {
        CurrentDefaultButton = m_lastClickedButton;
        SelectDefaultButton();
    }

    #endregion

    /// <summary>
    /// Starts from a generic message and replaces it for known codes; InvalidPath and FileNotFound
    /// share one text, and unlisted codes keep the generic one.
    /// </summary>
    private void HandleLoadingError(SaveFileObject.EResultCode errorCode, string trackName)
    {
        string message = "An unknown error occurred while loading. Your track could not be loaded.";

        switch(errorCode)
        {
            case SaveFileObject.EResultCode.Error_InvalidPath:
            case SaveFileObject.EResultCode.Error_FileNotFound:
                message = string.Format("The track file could not be found: {0}", TrackEditor.GetTrackFilePath(trackName));
                break;

            case SaveFileObject.EResultCode.Error_UnauthorizedAccess:
                message = string.Format("Could not save due to unauthorized access to the path {0}", TrackEditor.GetTrackFilePath(trackName));
                break;

            case SaveFileObject.EResultCode.Error_FileCorrupted:
                message = string.Format("Track file has been corrupted and cannot be loaded.", TrackEditor.GetTrackFilePath(trackName));
                break;
        }

        UiManager.Instance.ShowMessageBox(Player, message, MessageBox.EButtonMode.Ok, MessageBox.EMessageType.Error, OnCancel);
    }

    /// <summary>
    /// There is no corrupted-file case here, so that code and any unlisted one get the generic
    /// saving message.
    /// </summary>
    private void HandleSavingError(SaveFileObject.EResultCode errorCode, string trackName)
    {
        string message = "An unknown error occurred while saving. Your track could not be saved or may have been corrupted.";

        switch (errorCode)
        {
            case SaveFileObject.EResultCode.Error_InvalidPath:
            case SaveFileObject.EResultCode.Error_FileNotFound:
                message = string.Format("The file path could not be found: {0}", TrackEditor.GetTrackFilePath(trackName));
                break;

            case SaveFileObject.EResultCode.Error_UnauthorizedAccess:
                message = string.Format("Could not save due to unauthorized access to the path {0}", TrackEditor.GetTrackFilePath(trackName));
                break;
        }

        UiManager.Instance.ShowMessageBox(Player, message, MessageBox.EButtonMode.Ok, MessageBox.EMessageType.Error, OnCancel);
    }

    /// <summary>
    /// Play is disabled in both branches. When the group allows play, load, save, new and exit are
    /// all enabled and linked from top to bottom. Otherwise save is disabled, load and new follow
    /// the group's flags, and exit stays enabled.
    /// </summary>
    public void RefreshInteractableButtons(TrackEditorToolGroup currentToolGroup)
    {
        if (currentToolGroup.AllowPlay)
        {
            m_playButton.interactable = false;
            m_loadButton.interactable = true;
            m_saveButton.interactable = true;
            m_newButton.interactable = true;
            m_exitButton.interactable = true;
            // Navigation is a struct, so each assignment copies its current fields; the one
            // variable is reused by changing fields between assignments.
            Navigation navigation = new Navigation();
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = null;
            navigation.selectOnDown = m_loadButton;
            navigation.selectOnUp = null;
            navigation.selectOnDown = m_saveButton;
            m_loadButton.navigation = navigation;
            navigation.selectOnUp = m_loadButton;
            navigation.selectOnDown = m_newButton;
            m_saveButton.navigation = navigation;
            navigation.selectOnUp = m_saveButton;
            navigation.selectOnDown = m_exitButton;
            m_newButton.navigation = navigation;
            navigation.selectOnUp = m_newButton;
            navigation.selectOnDown = null;
            m_exitButton.navigation = navigation;
            BaseDefaultButton = m_loadButton;
            CurrentDefaultButton = m_loadButton;
            m_lastClickedButton = m_loadButton;
        }
        else
        {
            m_playButton.interactable = false;
            m_loadButton.interactable = currentToolGroup.AllowLoad;
            m_saveButton.interactable = false;
            m_newButton.interactable = currentToolGroup.AllowNew;
            m_exitButton.interactable = true;
            // Every button first gets empty up/down links; only enabled buttons are linked
            // afterwards.
            Navigation navigation = new Navigation();
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = null;
            navigation.selectOnDown = null;
            m_loadButton.navigation = navigation;
            m_saveButton.navigation = navigation;
            m_newButton.navigation = navigation;
            m_playButton.navigation = navigation;

            // Links skip disabled buttons. For example, with AllowLoad true and AllowNew false,
            // load goes down to exit and exit goes up to load.
            if (currentToolGroup.AllowLoad)
            {
                navigation.selectOnUp = null;
                navigation.selectOnDown = currentToolGroup.AllowNew ? m_newButton : m_exitButton;
                m_loadButton.navigation = navigation;
            }
            if (currentToolGroup.AllowNew)
            {
                navigation.selectOnUp = currentToolGroup.AllowLoad ? m_loadButton : null;
                navigation.selectOnDown = m_exitButton;
                m_newButton.navigation = navigation;
            }

            navigation.selectOnUp = currentToolGroup.AllowNew ? m_newButton : currentToolGroup.AllowLoad ? m_loadButton : null;
            navigation.selectOnDown = null;
            m_exitButton.navigation = navigation;

            // Load becomes the default when allowed; otherwise exit, which is always enabled in
            // this branch.
            BaseDefaultButton = currentToolGroup.AllowLoad ? m_loadButton : m_exitButton;
            CurrentDefaultButton = currentToolGroup.AllowLoad ? m_loadButton : m_exitButton;
            m_lastClickedButton = currentToolGroup.AllowLoad ? m_loadButton : m_exitButton;
        }
    }
}
