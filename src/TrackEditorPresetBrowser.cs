/*
 * Turns the preset database into buttons under the list panel: categories first, then one
 * category's presets, and picking a preset drives the spline through TrackSpline. At most one
 * preview lives on the spline at a time. It is rebuilt or refreshed with the shared mirror, scale
 * and twist state whenever a new preset is picked or an input changes that state. Validated
 * presets go on a stack that undo pops. Rewired input delegates are added by RegisterInputs and
 * taken off by UnregisterInputs or OnDestroy. Enabling resets the state, and disabling removes any
 * unvalidated preview.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Lists the preset database's categories, then a category's presets. Choosing a preset appends it
/// to the end of the track as a preview, which can be scaled, twisted and mirrored; choosing it again
/// (or validating) makes it part of the track. Undo takes the last appended preset off again, and
/// back returns from a category to the list of categories. The tool that opened the browser is told
/// through its callbacks.
/// </summary>
public class TrackEditorPresetBrowser : MonoBehaviour
{
    public delegate void OnCloseAction();
    public delegate void OnEndInteractionAction();
    public delegate void OnPresetAction(TrackEditorPreset preset);
    public delegate void OnUndoAction();

    [SerializeField] private TrackEditorPresetDatabase m_presetDatabase = null;
    [SerializeField] private Transform m_listPanel = null;
    [SerializeField] private Button m_itemButtonPrefab = null;
    /// <summary>
    /// With the defaults, scale moves from 1 in steps of 0.25 within 0.5 to 2, so four scale-up
    /// presses reach the maximum.
    /// </summary>
    [SerializeField, Range(0.1f, 1f)] private float m_scaleStep = 0.25f;
    [SerializeField, Range(0.1f, 10f)] private float m_minScale = 0.5f;
    [SerializeField, Range(0.1f, 10f)] private float m_maxScale = 2f;
    [SerializeField, Range(0f, 90f)] private float m_twistStep = 15f;

    private Player m_player;
    private bool m_inputsRegistered;
    private List<Button> m_buttons = new List<Button>();
    // Null while the categories are listed.
    private TrackEditorPresetCategory m_currentCategory;
    // Appended to the track in preview and not validated yet.
    private TrackEditorPreset m_previewPreset;
    /// <summary>
    /// Validated presets, oldest first, since the browser was last enabled; undo pops from the end.
    /// </summary>
    private List<TrackEditorPreset> m_appendedPresets = new List<TrackEditorPreset>();
    private bool m_mirror;
    private float m_scale = 1f;
    /// <summary>
    /// Each new preview resets this to 0, while mirror and scale carry over to the next preset.
    /// </summary>
    private float m_twistAngle;

    public OnCloseAction OnClose { private get; set; }
    public OnEndInteractionAction OnEndInteraction { private get; set; }
    public OnPresetAction OnPreviewPreset { private get; set; }
    public OnPresetAction OnAppendPreset { private get; set; }
    public OnUndoAction OnUndo { private get; set; }
    public TrackEditorSpline TrackSpline { private get; set; }
    public TrackEditorSelectable EndPoint { private get; set; }
    public bool UseSubSpline { private get; set; }
    public TrackEditorPresetTool Tool { private get; set; }

    public Player Player
    {
        set
        {
            // The delegates live on the old player, so they are taken off it first and added to
            // the new one only if they were on before.
            bool wasRegistered = m_inputsRegistered;
            UnregisterInputs();
            m_player = value;
            if (wasRegistered)
            {
                RegisterInputs();
            }
        }
    }

    /// <summary>
    /// Inputs are ignored while suspended (during a camera move).
    /// </summary>
    public bool Suspended { private get; set; }

    /// <summary>
    /// Runs each time the browser opens, so mirror is false before the category names are chosen.
    /// </summary>
    private void OnEnable()
    {
        m_previewPreset = null;
        m_appendedPresets.Clear();
        m_mirror = false;
        m_scale = 1f;
        m_twistAngle = 0f;
        ShowCategories();
    }

    private void OnDisable()
    {
        // Only the unvalidated preview is removed; validated presets stay on the track. Inputs
        // stay registered here.
        RemovePreview();
        ClearButtons();
    }

    private void OnDestroy()
    {
        UnregisterInputs();
    }

    public void RegisterInputs()
    {
        // Guarding on the flag keeps a second call from adding every delegate twice.
        if (m_inputsRegistered || m_player == null)
        {
            return;
        }
        m_player.AddInputEventDelegate(OnScaleUp, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_ScalePresetUp);
        m_player.AddInputEventDelegate(OnScaleDown, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_ScalePresetDown);
        m_player.AddInputEventDelegate(OnTwistLeft, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_TwistPresetLeft);
        m_player.AddInputEventDelegate(OnTwistRight, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_TwistPresetRight);
        m_player.AddInputEventDelegate(OnMirror, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_MirrorPreset);
        m_player.AddInputEventDelegate(OnValidate, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_ValidatePreset);
        m_player.AddInputEventDelegate(OnBack, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.PresetBrowser_Back);
        m_player.AddInputEventDelegate(OnUndoPreset, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Editor_Undo);
        m_inputsRegistered = true;
    }

    public void UnregisterInputs()
    {
        // When the flag is set, m_player is not null: registration needs a player, and the Player
        // setter unregisters before replacing it.
        if (!m_inputsRegistered)
        {
            return;
        }
        m_player.RemoveInputEventDelegate(OnScaleUp);
        m_player.RemoveInputEventDelegate(OnScaleDown);
        m_player.RemoveInputEventDelegate(OnTwistLeft);
        m_player.RemoveInputEventDelegate(OnTwistRight);
        m_player.RemoveInputEventDelegate(OnMirror);
        m_player.RemoveInputEventDelegate(OnValidate);
        m_player.RemoveInputEventDelegate(OnBack);
        m_player.RemoveInputEventDelegate(OnUndoPreset);
        m_inputsRegistered = false;
    }

    //------------------------------------------------------------------------------------------------------------------
    private void ShowCategories()
    {
        m_currentCategory = null;
        ClearButtons();
        TrackEditorPresetCategory[] categories = m_presetDatabase.Categories;
        for (int i = 0; i < categories.Length; ++i)
        {
            // A local copied per iteration makes each lambda capture its own category instead of
            // the shared loop index.
            TrackEditorPresetCategory category = categories[i];
            AddButton(m_mirror ? category.MirrorDisplayName : category.DisplayName, () => ShowPresets(category));
        }
        SelectFirstButton();
    }

    private void ShowPresets(TrackEditorPresetCategory category)
    {
        // Clicks that arrive during a camera move are dropped here; OnMirror already checks the
        // flag before calling this.
        if (Suspended)
        {
            return;
        }
        m_currentCategory = category;
        ClearButtons();
        TrackEditorPreset[] presets = category.Presets;
        for (int i = 0; i < presets.Length; ++i)
        {
            // Copied per iteration for the same reason as the category.
            TrackEditorPreset preset = presets[i];
            AddButton(m_mirror ? preset.MirrorDisplayName : preset.DisplayName, () => OnChoosePreset(preset));
        }
        SelectFirstButton();
    }

    private void AddButton(string text, UnityEngine.Events.UnityAction onClick)
    {
        Button button = Instantiate(m_itemButtonPrefab);
        // Passing false keeps the prefab's local layout under the panel rather than its world
        // position.
        button.GetComponent<RectTransform>().SetParent(m_listPanel, false);
        button.GetComponentInChildren<Text>().text = text;
        button.onClick.AddListener(onClick);
        m_buttons.Add(button);
    }

    private void ClearButtons()
    {
        for (int i = 0; i < m_buttons.Count; ++i)
        {
            // Destroy only takes effect at the end of the frame, but the list is cleared at once,
            // so SelectFirstButton picks a new button.
            Destroy(m_buttons[i].gameObject);
        }
        m_buttons.Clear();
    }

    private void SelectFirstButton()
    {
        // Selecting the first button gives gamepad navigation a starting point after each rebuild.
        if (m_buttons.Count > 0 && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(m_buttons[0].gameObject);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    // A preset chosen once is previewed; chosen again while previewed, it is appended.
    private void OnChoosePreset(TrackEditorPreset preset)
    {
        if (Suspended)
        {
            return;
        }
        // The comparison is by reference, so a second press on the previewed preset commits it,
        // while any other preset replaces the preview.
        if (preset == m_previewPreset)
        {
            Validate();
        }
        else
        {
            Preview(preset);
        }
    }

    private void Preview(TrackEditorPreset preset)
    {
        // Removing first keeps a single preview on the spline.
        RemovePreview();
        // AppendPreset takes no twist, so a new preview starts untwisted, and RefreshPreview
        // applies any twist afterwards.
        m_twistAngle = 0f;
        TrackSpline.AppendPreset(preset, m_mirror, m_scale, true);
        m_previewPreset = preset;
        if (OnPreviewPreset != null)
        {
            OnPreviewPreset(preset);
        }
    }

    private void RemovePreview()
    {
        if (m_previewPreset != null)
        {
            TrackSpline.RemovePreset(m_previewPreset);
            m_previewPreset = null;
        }
    }

    private void RefreshPreview()
    {
        if (m_previewPreset != null)
        {
            // The preview is rebuilt with the current mirror, scale and twist together, so each
            // input changes only its own value.
            TrackSpline.RefreshPreset(m_previewPreset, m_mirror, m_scale, m_twistAngle);
        }
    }

    private void Validate()
    {
        if (m_previewPreset == null)
        {
            return;
        }
        TrackEditorPreset preset = m_previewPreset;
        // Cleared before the callbacks, so a later RemovePreview or disable cannot take the
        // committed preset back off.
        m_previewPreset = null;
        // The preset was appended at the end, so its sections are the last CurveCount ones. For
        // example, with 10 sections and a 3-curve preset, sections 7, 8 and 9 lose their preview
        // flag.
        for (int i = TrackSpline.Sections.Count - preset.Bezier.CurveCount; i < TrackSpline.Sections.Count; ++i)
        {
            (TrackSpline.Sections[i] as TrackEditorSplineSection).Preview = false;
        }
        m_appendedPresets.Add(preset);
        if (OnAppendPreset != null)
        {
            OnAppendPreset(preset);
        }
        if (OnEndInteraction != null)
        {
            OnEndInteraction();
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    private void OnScaleUp(InputActionEventData inputData)
    {
        ChangeScale(m_scaleStep);
    }

    private void OnScaleDown(InputActionEventData inputData)
    {
        ChangeScale(-m_scaleStep);
    }

    private void ChangeScale(float step)
    {
        if (Suspended)
        {
            return;
        }
        // For example, at scale 1.75 a step of 0.25 gives 2, and a further press stays at 2
        // because of the clamp.
        m_scale = Mathf.Clamp(m_scale + step, m_minScale, m_maxScale);
        RefreshPreview();
    }

    private void OnTwistLeft(InputActionEventData inputData)
    {
        Twist(-m_twistStep);
    }

    private void OnTwistRight(InputActionEventData inputData)
    {
        Twist(m_twistStep);
    }

    private void Twist(float step)
    {
        if (Suspended)
        {
            return;
        }
        // With a 15 degree step, twelve presses from 0 reach the 180 degree limit.
        m_twistAngle = Mathf.Clamp(m_twistAngle + step, -180f, 180f);
        RefreshPreview();
    }

    // The lists show the mirrored names while mirrored.
    private void OnMirror(InputActionEventData inputData)
    {
        if (Suspended)
        {
            return;
        }
        // The list on screen is rebuilt, so its names switch to the mirrored ones and selection
        // returns to the first button.
        m_mirror = !m_mirror;
        RefreshPreview();
        if (m_currentCategory != null)
        {
            ShowPresets(m_currentCategory);
        }
        else
        {
            ShowCategories();
        }
    }

    private void OnValidate(InputActionEventData inputData)
    {
        if (!Suspended)
        {
            Validate();
        }
    }

    private void OnBack(InputActionEventData inputData)
    {
        if (Suspended)
        {
            return;
        }
        // Going back from a preset list drops the unvalidated preview; from the category list it
        // asks the tool to close instead.
        if (m_currentCategory != null)
        {
            RemovePreview();
            ShowCategories();
        }
        else if (OnClose != null)
        {
            OnClose();
        }
    }

    // The tool first takes off the point it added after the last preset, then the preset goes.
    private void OnUndoPreset(InputActionEventData inputData)
    {
        if (Suspended)
        {
            return;
        }
        // An unvalidated preview is dropped first, so with nothing validated, undo only removes
        // the preview.
        RemovePreview();
        if (m_appendedPresets.Count > 0)
        {
            TrackEditorPreset preset = m_appendedPresets[m_appendedPresets.Count - 1];
            m_appendedPresets.RemoveAt(m_appendedPresets.Count - 1);
            if (OnUndo != null)
            {
                OnUndo();
            }
            // The preset is removed from the spline only after the tool's OnUndo callback has run.
            TrackSpline.RemovePreset(preset);
        }
    }
}
