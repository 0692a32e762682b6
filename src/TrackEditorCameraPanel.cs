using UnityEngine;

/// <summary>
/// Shows which camera mode the gamepad's camera stick is in: one icon for rotating around the
/// target, one for panning.
/// </summary>
public class TrackEditorCameraPanel : MonoBehaviour
{
    [SerializeField] private GameObject m_rotationIcon = null;
    [SerializeField] private GameObject m_translationIcon = null;

    public void SwitchCameraIcon(TrackEditorTool.ECameraMode cameraMode)
    {
        m_rotationIcon.SetActive(cameraMode == TrackEditorTool.ECameraMode.Rotation);
        m_translationIcon.SetActive(cameraMode == TrackEditorTool.ECameraMode.Translation);
    }
}
