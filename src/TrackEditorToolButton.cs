using Rewired;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A tool's toggle in the editor's tool bar: turning it on or off reports the change with the tool
/// prefab it stands for, and the tool group switches tools on the turn-on.
/// </summary>
[RequireComponent(typeof(Toggle))]
public class TrackEditorToolButton : MonoBehaviour
{
    public TrackEditor TrackEditor { private get; set; }

    public Player Player { private get; set; }

    public TrackEditorTool ToolPrefab { private get; set; }

    public System.Action<bool, TrackEditorTool> OnToggleAction { private get; set; }

    private void Awake()
    {
        GetComponent<Toggle>().onValueChanged.AddListener(OnValueChanged);
    }

    private void OnValueChanged(bool isOn)
    {
        if (OnToggleAction != null)
        {
            OnToggleAction(isOn, ToolPrefab);
        }
    }
}
