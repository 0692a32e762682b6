/*
 * Coordinates the track editor's on-screen panels. It forwards the input player to the legend,
 * preset browser and options panels. It also keeps stacks of tooltip strings and legend item
 * lists, so a tool can push its own and restore the previous one on pop. Legend changes only set a
 * flag, and the legend panel is redrawn in the next Update from the top of the stack, so several
 * pushes and pops in one frame cause a single refresh. The remaining methods relay opening,
 * closing, suspending and configuring to the preset browser, options, help and camera panels, and
 * create tool buttons under the tool buttons panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TrackEditorMainCanvas : MonoBehaviour
{
    [SerializeField] private GameObject m_editorPanel = null;
    [SerializeField] private TrackEditorLegendBlock m_legendPanel = null;
    [SerializeField] private GameObject m_toolButtonsPanel = null;
    [SerializeField] private TrackEditorPresetBrowser m_presetBrowser = null;
    [SerializeField] private TrackEditorOptionsPanel m_optionsPanel = null;
    [SerializeField] private TrackEditorCameraPanel m_cameraPanel = null;
    [SerializeField] private GameObject m_helpPanel = null;
    [SerializeField] private Text m_tooltipText = null;

    private Rewired.Player m_player = null;
    /// <summary>
    /// The top string is the one shown; popping reveals the previous tooltip, or clears the text
    /// when nothing remains.
    /// </summary>
    private Stack<string> m_tooltipTexts = new Stack<string>();
    /// <summary>
    /// Each entry is the complete item list of one legend; only the top list is displayed.
    /// </summary>
    private Stack<List<TrackEditorLegendBlock.SLegendItemData>> m_legends = new Stack<List<TrackEditorLegendBlock.SLegendItemData>>();
    /// <summary>
    /// Set by PushLegend and by any PopLegend that removes a legend; cleared once Update has passed
    /// the top list to the legend panel.
    /// </summary>
    private bool m_needRefresh = false;

    public Rewired.Player Player
    {
        private get { return m_player; }
        // A non-null player is forwarded to all three sub-panels immediately; null is stored but
        // not forwarded.
        set { m_player = value; if (m_player != null) { m_legendPanel.Player = m_player; m_presetBrowser.Player = m_player; m_optionsPanel.Player = m_player; } }
    }

    public bool IsPresetBrowserActive { get { return m_presetBrowser.gameObject.activeSelf; } }
    /// <summary>
    /// Set in RefreshInteractableButtons: true only when the current tool group does not allow
    /// Play.
    /// </summary>
    private bool IsPresetBrowserFocusable { get; set; }

    private void Start()
    {
        // If any required reference is missing, the error is logged and the stored player is not
        // forwarded here.
        if (m_editorPanel == null || m_tooltipText == null || m_legendPanel == null || m_presetBrowser == null || m_optionsPanel == null || m_cameraPanel == null || m_helpPanel == null)
        {
            Debug.LogError("Invalid member in TrackEditorMainCanvas");
            return;
        }

        // Forwards whatever player is stored, including null, so the sub-panels match this canvas
        // at start-up.
        m_legendPanel.Player = m_player;
        m_presetBrowser.Player = m_player;
        m_optionsPanel.Player = m_player;
    }

    private void Update()
    {
        if (m_needRefresh)
        {
            // With an empty stack an empty list is passed, which leaves the legend panel with no
            // items.
            m_legendPanel.RefreshItems(m_legends.Count > 0 ? m_legends.Peek() : new List<TrackEditorLegendBlock.SLegendItemData>());
            m_needRefresh = false;
        }
    }

    public void RefreshInteractableButtons(TrackEditorToolGroup currentToolGroup)
    {
        m_optionsPanel.RefreshInteractableButtons(currentToolGroup);
        IsPresetBrowserFocusable = !currentToolGroup.AllowPlay;
    }

    public void PushTooltipText(string text)
    {
        m_tooltipTexts.Push(text);
        m_tooltipText.text = text;
    }

    public void PopTooltipText()
    {
        // Popping an empty stack is tolerated, and the tooltip then shows an empty string.
        if (m_tooltipTexts.Count > 0)
        {
            m_tooltipTexts.Pop();
        }
        m_tooltipText.text = m_tooltipTexts.Count > 0 ? m_tooltipTexts.Peek() : string.Empty;
    }

    public void PushLegend(List<TrackEditorLegendBlock.SLegendItemData> items)
    {
        m_legends.Push(items);
        m_needRefresh = true;
    }

    public void PopLegend()
    {
        // Refresh is requested only when a legend was actually removed.
        if (m_legends.Count > 0)
        {
            m_legends.Pop();
            m_needRefresh = true;
        }
    }

    /// <summary>
    /// All callbacks and the editing context are assigned before SetActive, so the browser already
    /// holds them when it becomes active.
    /// </summary>
    public void TogglePresetBrowser(bool enable, TrackEditorPresetTool tool, TrackEditorSpline trackSpline, TrackEditorPresetBrowser.OnCloseAction closeAction, TrackEditorPresetBrowser.OnEndInteractionAction endInteraction, TrackEditorPresetBrowser.OnPresetAction onPreviewPreset, TrackEditorPresetBrowser.OnPresetAction onAppendPreset, TrackEditorPresetBrowser.OnUndoAction onUndo, TrackEditorSelectable endPoint, bool useSubSpline)
    {
        m_presetBrowser.OnClose = closeAction;
        m_presetBrowser.OnEndInteraction = endInteraction;
        m_presetBrowser.OnPreviewPreset = onPreviewPreset;
        m_presetBrowser.OnAppendPreset = onAppendPreset;
        m_presetBrowser.OnUndo = onUndo;
        m_presetBrowser.TrackSpline = trackSpline;
        m_presetBrowser.EndPoint = endPoint;
        m_presetBrowser.UseSubSpline = useSubSpline;
        m_presetBrowser.Tool = tool;
        m_presetBrowser.gameObject.SetActive(enable);
    }

    public void DisablePresetBrowser()
    {
        m_presetBrowser.gameObject.SetActive(false);
    }

    public void SuspendPresetBrowser(bool suspend)
    {
        // Suspension changes only while the browser is active; calls made while it is hidden are
        // ignored.
        if (m_presetBrowser.gameObject.activeSelf)
        {
            m_presetBrowser.Suspended = suspend;
        }
    }

    public void SetupPresetBrowserInputs()
    {
        m_presetBrowser.RegisterInputs();
    }

    public void ResetPresetBrowserInputs()
    {
        m_presetBrowser.UnregisterInputs();
    }

    public void ToggleOptions(bool enable, TrackEditor trackEditor)
    {
        m_optionsPanel.TrackEditor = trackEditor;
        m_optionsPanel.gameObject.SetActive(enable);
    }

    public void ToggleHelp(bool enable)
    {
        m_helpPanel.gameObject.SetActive(enable);
    }

    public void SwitchCameraIcon(TrackEditorTool.ECameraMode cameraMode)
    {
        m_cameraPanel.SwitchCameraIcon(cameraMode);
    }

    /// <summary>
    /// Creates a button from the prefab, places it under the tool buttons panel, and adds its
    /// Toggle to that panel's ToggleGroup so the tool toggles act as a group.
    /// </summary>
    public TrackEditorToolButton InstantiateToolButton(TrackEditorToolButton toolButtonPrefab)
    {
        TrackEditorToolButton newButton = Instantiate(toolButtonPrefab);
        newButton.GetComponent<RectTransform>().SetParent(m_toolButtonsPanel.transform);
        newButton.GetComponent<Toggle>().group = m_toolButtonsPanel.GetComponent<ToggleGroup>();
        // SetParent keeps the world scale by default, which can leave a non-unit local scale under
        // a scaled canvas; the scale is reset to 1.
        newButton.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
        return newButton;
    }
}
