/*
 * Drives a ship reactor's visuals. Awake sizes the container, caches the flame material and base
 * scale, gives the default trail a random tint and hides the boost trail. Each frame, Update eases
 * a flame value toward ThrustRatio times SpeedRatio and maps it onto shader floats, flame length
 * and boost trail time. IsBoosting swaps between flame and trails.
 */
using UnityEngine;

public class ShipReactor : MonoBehaviour {

	[SerializeField] private float m_ReactorScale = 0.1f;
	[SerializeField] private GameObject m_ReactorContainer;
	[SerializeField] private GameObject m_FlameComponent;
	[SerializeField] private GameObject m_TrailDefaultComponent;
	[SerializeField] private GameObject m_TrailBoostComponent;
	[SerializeField] [Range(0.0f, 1.0f)] private float m_FlameSmoothness = 0.1f; 

	private TrailRenderer m_boostTrailRenderer;

	private float m_boostTrailDuration;

	private Material m_FlameMaterial;
	private Vector3 m_FlameScale;

	private float m_FlameLerp;

	private bool m_isBoosting;

	private void Awake()
	{
		m_ReactorContainer.transform.localScale = new Vector3 (m_ReactorScale, m_ReactorScale, m_ReactorScale);

		m_FlameMaterial = m_FlameComponent.GetComponent<Renderer> ().material;
		// Keeps the original scale so Update multiplies from it each frame instead of compounding.
		m_FlameScale = m_FlameComponent.transform.parent.localScale;

		if (m_TrailDefaultComponent) {
			m_TrailDefaultComponent.SetActive (true);
			var trail = m_TrailDefaultComponent.GetComponent<TrailRenderer> ();
			trail.material.SetColor ("_TintColor", Random.ColorHSV (0.0f, 1.0f, 0.5f, 1.0f, 0.8f, 1.0f));
		}

		if (m_TrailBoostComponent) {
			m_TrailBoostComponent.SetActive (false);
			m_boostTrailRenderer = m_TrailBoostComponent.GetComponent<TrailRenderer> ();
			// Saves the full trail time, because Update overwrites the renderer's time every
			// frame.
			m_boostTrailDuration = m_boostTrailRenderer.time;
		}

		m_isBoosting = false;
	}

	private void Update()
	{
		// Eases toward the target. With smoothness 0.1 and a target of 1, the value goes 0, 0.1,
		// 0.19 over successive frames.
		m_FlameLerp = Mathf.Lerp (m_FlameLerp, ThrustRatio * SpeedRatio, m_FlameSmoothness);

		m_FlameMaterial.SetFloat ("_GradientOffset", Mathf.Lerp (0.1f, 0.4f, m_FlameLerp));
		m_FlameMaterial.SetFloat ("_DirtPower", Mathf.Lerp (0.0f, 3.0f, m_FlameLerp));
		// The unclamped lerps keep growing if the target exceeds 1, while the clamped ones stop at
		// their ends.
		m_FlameMaterial.SetFloat ("_DirtSpeed", Mathf.LerpUnclamped (0.9f, 3.0f, m_FlameLerp));

		var scaleFactor = Mathf.LerpUnclamped (0.3f, 0.6f, m_FlameLerp);
		m_FlameComponent.transform.parent.localScale = new Vector3 (m_FlameScale.x, m_FlameScale.y, m_FlameScale.z * scaleFactor);

		// Only speed above 0.8 shows a boost trail: at SpeedRatio 1, Clamp01 gives 0.2, so the
		// time is 0.2 times the saved duration.
		if(m_boostTrailRenderer)
			m_boostTrailRenderer.time = Mathf.Lerp (0.0f, m_boostTrailDuration, Mathf.Clamp01(SpeedRatio - 0.8f));
	}

	public float ThrustRatio { private get; set;  }

	public float SpeedRatio { private get; set; }

	public bool IsBoosting {
		set {
			// Acts only on a change. Without a boost trail, only the gradient offset switches.
			if (m_isBoosting != value) {
				if (value) {
					m_FlameMaterial.SetFloat ("_GradientOffsetY", 0.25f);
					if (m_TrailBoostComponent) {
						if (m_TrailDefaultComponent)
							m_TrailDefaultComponent.SetActive (false);
						m_TrailBoostComponent.SetActive (true);
						m_FlameComponent.SetActive (false);
					}
				} else {
					m_FlameMaterial.SetFloat ("_GradientOffsetY", 0.75f);
					if (m_TrailBoostComponent) {
						if (m_TrailDefaultComponent)
							m_TrailDefaultComponent.SetActive (true);
						m_TrailBoostComponent.SetActive (false);
						m_FlameComponent.SetActive (true);
					}
				}

				m_isBoosting = value;
			}
		}
	}
}
