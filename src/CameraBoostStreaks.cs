using UnityEngine;

/// <summary>
/// The gameplay camera's boost effect: speed streaks while a boost lasts, with the camera's radial
/// blur when special effects are allowed.
/// </summary>
public class CameraBoostStreaks : MonoBehaviour
{
	[SerializeField] private ParticleSystem m_streaks;

	public RadialBlur RadialBlur { private get; set; }

	public void StartEffect(bool effectsAllowed)
	{
		m_streaks.Play();
		if(RadialBlur != null)
			RadialBlur.enabled = effectsAllowed;
	}

	public void StopEffect()
	{
		m_streaks.Stop();
		if(RadialBlur != null)
			RadialBlur.enabled = false;
	}
}
