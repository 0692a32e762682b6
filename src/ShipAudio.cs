using UnityEngine;

/// <summary>
/// The ship's sound: the engine follows the speed, accelerator and brake, with drift, boost,
/// collision and energy-alarm cues. The sounds are placeholders; this keeps the state they play
/// from.
/// </summary>
public class ShipAudio : MonoBehaviour
{
    private bool m_isEngineRunning = false;
    private float m_energyAlarm = 0.0f;

    public float SpeedRatio { private get; set; }
    public float AccelRatio { private get; set; }
    public float BrakeRatio { private get; set; }
    public bool IsDrifting { private get; set; }

    public void StartEngineSound()
    {
        m_isEngineRunning = true;
    }

    public void StopEngineSound()
    {
        m_isEngineRunning = false;
    }

    /// <summary>
    /// Called on each beat of the energy alarm, with the alarm's ratio.
    /// </summary>
    public void OnUpdateEnergyAlarm(float ratio)
    {
        m_energyAlarm = ratio;
    }

    public void OnBoost()
    {
    }

    public void OnCollision()
    {
    }
}
