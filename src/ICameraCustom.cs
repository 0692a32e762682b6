/*
 * Base for camera behaviours that run on a child Camera for a while and then report completion.
 * Activate sets the target and a random duration, stores the callback, shows the object and
 * returns the subclass's Init. Each frame, only the loop chosen by m_updateType calls AutoUpdate
 * and then UpdateTimer. Deactivate runs Exit, clears state and hides the object.
 */
using System;
using UnityEngine;
using UnityStandardAssets.ImageEffects;
using EZCameraShake;

public abstract class ICameraCustom : MonoBehaviour
{
	// Public.

	public Camera Camera						{ get { return m_camera; } }
	public bool SpecialEffectsDisabled			{ protected get { return m_specialEffectsDisabled; } set { DisableSpecialEffects(value); } }
	
	// Protected.
	
	protected Transform Target					{ get { return m_target; } }
	protected float DefaultFOV					{ get { return m_defaultFOV; } }
	
	/// <summary>
	/// Returns 0 when the duration is 0, to avoid dividing by it. It can exceed 1 because the timer
	/// keeps running.
	/// </summary>
	protected float Completion					{ get { return m_duration != 0.0f ? (m_timer / m_duration) : 0.0f; } }
	protected float Duration					{ get { return m_duration; } }
	
	protected float DeltaTime
	{
		get
		{
			if(m_updateType == EUpdateType.FixedUpdate)
				return Time.fixedDeltaTime;
			
			return Time.deltaTime;
		}
	}
	
	// Private + Serialized.
	
	public enum EUpdateType
	{
		Update,
		FixedUpdate,
		LateUpdate
	}
	
	[SerializeField] private EUpdateType m_updateType = default(EUpdateType);
	[SerializeField, Range(0.0f, 60.0f)] private float m_durationMin = 0.0f;
	[SerializeField, Range(0.0f, 60.0f)] private float m_durationMax;
	
	private float m_defaultFOV = 60.0f;
	private Transform m_target;
	private Camera m_camera;
	private float m_timer;
	private float m_duration;
	private bool m_specialEffectsDisabled;
	private event Action Complete;

	// Virtual functions.
	
	protected virtual bool Init() { return true; }
	protected virtual void AutoUpdate(float dt) {}
	protected virtual bool IsComplete() { return true; }
	protected virtual void Exit() {}
	
	// Native.
	
	private void Awake()
	{
		m_camera = GetComponentInChildren<Camera>();
		if(m_camera == null)
		{
			Debug.LogError("Camera not found.");
			return;
		}
		
		m_defaultFOV = m_camera.fieldOfView;
		
		// Starts hidden without calling Exit, since no Init has run yet.
		Deactivate(false);
	}
	
	private void Update()
	{
		if(m_updateType == EUpdateType.Update)
		{
			AutoUpdate(Time.deltaTime);
			UpdateTimer(Time.deltaTime);
		}
	}
	
	private void FixedUpdate()
	{
		if(m_updateType == EUpdateType.FixedUpdate)
		{
			AutoUpdate(Time.fixedDeltaTime);
			UpdateTimer(Time.fixedDeltaTime);
		}
	}
	
	private void LateUpdate()
	{
		if(m_updateType == EUpdateType.LateUpdate)
		{
			AutoUpdate(Time.deltaTime);
			UpdateTimer(Time.deltaTime);
		}
	}
	
	// Activation.

	private void OnDestroy()
	{
		Deactivate();
	}
	
	public bool Activate(Transform target, bool enableAudioListener, Action onComplete = null)
	{
		SetTarget(target);
		Complete = null;
		
		if(onComplete != null)
			Complete = onComplete;

		gameObject.SetActive(true);
		
		AudioListener listener = m_camera.GetComponent<AudioListener>();
		if(listener != null)
			listener.enabled = enableAudioListener;
		
		// Runs after the target is set and the object is active, because subclasses read Target in
		// Init.
		return Init();
	}
	
	public void Deactivate(bool doExit = true)
	{
		// Skipped when the object is not active in the hierarchy, so a repeated call does not run
		// Exit again.
		if(gameObject.activeInHierarchy)
		{
			if(doExit)
				Exit();
			
			m_target = null;
			Complete = null;

			gameObject.SetActive(false);
		}
	}
	
	public void SetTarget(Transform target)
	{
		m_target = target;
		m_timer = 0.0f;
		// Each new target restarts the timer with a fresh duration between the min and max.
		m_duration = UnityEngine.Random.Range(m_durationMin, m_durationMax);
		
		if(m_target != null)
		{
			DepthOfField field = m_camera.GetComponent<DepthOfField>();
			if(field != null)
				field.focalTransform = m_target.transform;
		}
	}

	// Timer.

	private void UpdateTimer(float dt)
	{
		if(IsComplete())
		{
			// A duration of 0 or less completes as soon as IsComplete agrees. The callback runs on
			// every update for which both conditions hold.
			if((m_timer > m_duration) || (m_duration <= 0.0f))
				if(Complete != null)
					Complete();
		}
		
		m_timer += dt;
	}

	// Custom settings.
	
	public void SetupCulling(int[] layers, float[] distances)
    {
        if(layers.Length != distances.Length)
        {
            Debug.LogError("SetupCulling needs the same length of layers and distances");
            return;
        }

        // The array has one entry per Unity layer, so each layer index must be 0 to 31. Unlisted
        // layers stay 0, which Unity treats as the far clip plane.
        float[] distanceArray = new float[32];
        for(int i = 0; i < layers.Length; i++)
            distanceArray[layers[i]] = distances[i];

        m_camera.layerCullDistances = distanceArray;  
    }
    
    private void DisableSpecialEffects(bool disable)
    {
    	DepthOfField field = m_camera.GetComponent<DepthOfField>();
		if(field != null)
			field.enabled = !disable;
		
		m_specialEffectsDisabled = disable;
    }

	protected void ForceComplete()
	{
		// Invokes the callback now, ignoring the timer and IsComplete.
		if(Complete != null)
			Complete();
	}
}
