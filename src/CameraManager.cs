/*
 * Creates one camera of each kind from its prefab in Start, keys them by ECameraType and routes
 * switches so that one type at a time is current. Ships, TrackManager and CurrentShip must be set
 * before Start. A switch deactivates the old camera, moves the gameplay camera's CameraPressed
 * handler, then activates the new camera on CurrentShip. Cinematic mode chains random picks from
 * m_cinematicCameraRandomPool, with each switch passing the picker as its completion callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CameraManager : MonoBehaviour
{
	public enum ECameraType
	{
		Intro,
		Gameplay,
		Follow,
		Fixe,
		Close,
		OnBoard,
		Helicopter,
		Marketing
	}

	[SerializeField]
	private CameraGameplay m_cameraGameplayPrefab;

	[SerializeField]
	private CameraFollow m_cameraFollowPrefab;

	[SerializeField]
	private CameraFixe m_cameraFixePrefab;

	[SerializeField]
	private CameraOnBoard m_cameraOnBoardPrefab;

	[SerializeField]
	private CameraClose m_cameraClosePrefab;

	[SerializeField]
	private CameraHelicopter m_cameraHelicopterPrefab;

	[SerializeField]
	private CameraIntro m_cameraIntroPrefab;

    [SerializeField]
    private CameraMarketing m_cameraMarketingPrefab;

	[SerializeField]
	private ECameraType[] m_cinematicCameraRandomPool;

	/// <summary>
	/// Filled only in Start. The Marketing entry exists only if EnableMarketingMode was true at
	/// that point, and the indexer throws for a missing key.
	/// </summary>
	private Dictionary<ECameraType, ICameraCustom> m_cameras = new Dictionary<ECameraType, ICameraCustom>();
	/// <summary>
	/// Starts as Gameplay, so the first switch deactivates and unhooks the gameplay camera;
	/// removing a handler that was never added does nothing.
	/// </summary>
	private ECameraType m_cameraType = ECameraType.Gameplay;

    private Rect m_viewportRect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
    public Rect ViewportRect
    {
        private get { return m_viewportRect; }
        set { m_viewportRect = value; }
    }

    public TrackManager TrackManager { private get; set; }

    public ShipBehavior[] Ships { private get; set; }
	public ShipBehavior CurrentShip { private get; set; }
	public int CameraIndex { private get; set; }

	public Camera CurrentCamera
	{
		get { return m_cameras[m_cameraType].Camera; }
	}

	public int GameplayCameraIndex
	{
		get { return (m_cameras[ECameraType.Gameplay] as CameraGameplay).CurrentIndex; }
		set { (m_cameras[ECameraType.Gameplay] as CameraGameplay).SetCamera(value); }
	}

    public Camera GameplayCamera
    {
        get { return m_cameras[ECameraType.Gameplay].Camera; }
    }

    public bool EnableMarketingMode { private get; set; }

    private void Start()
	{
		if(Ships == null || TrackManager == null)
		{
			Debug.LogError("Invalid member in camera manager.");
			return;
		}

		var follow = Instantiate<CameraFollow>(m_cameraFollowPrefab);
		follow.gameObject.SetActive(false);
		follow.transform.parent = transform;
		follow.TrackManager = TrackManager;
		m_cameras[ECameraType.Follow] = follow;

		var fixe = Instantiate<CameraFixe>(m_cameraFixePrefab);
		fixe.gameObject.SetActive(false);
		fixe.transform.parent = transform;
		fixe.TrackManager = TrackManager;
		fixe.Ships = Ships;
		m_cameras[ECameraType.Fixe] = fixe;

		var chopper = Instantiate<CameraHelicopter>(m_cameraHelicopterPrefab);
		chopper.transform.parent = transform;
		m_cameras[ECameraType.Helicopter] = chopper;

		var onboard = Instantiate<CameraOnBoard>(m_cameraOnBoardPrefab);
		onboard.transform.parent = transform;
		onboard.OnBoardTransform = CurrentShip.ShipAnimator.OnBoardCameraTransform;
		m_cameras[ECameraType.OnBoard] = onboard;

		var close = Instantiate<CameraClose>(m_cameraClosePrefab);
		close.transform.parent = transform;
		m_cameras[ECameraType.Close] = close;

		var gameplay = Instantiate<CameraGameplay>(m_cameraGameplayPrefab);
		m_cameras[ECameraType.Gameplay] = gameplay;

		var intro = Instantiate<CameraIntro>(m_cameraIntroPrefab);
		intro.transform.parent = transform;
		m_cameras[ECameraType.Intro] = intro;

        if(EnableMarketingMode)
        {
            var marketing = Instantiate<CameraMarketing>(m_cameraMarketingPrefab);
            marketing.transform.parent = transform;
            marketing.CameraManager = this;
            m_cameras[ECameraType.Marketing] = marketing;
        }

		foreach(var c in m_cameras.Values)
		{
            // All created cameras get the same rectangle. m_viewportRect is read only here, so
            // setting ViewportRect after Start has no effect on them.
            c.Camera.rect = m_viewportRect;
        }
	}

	public void SwitchToIntro(Action onComplete)
	{
		SwitchToCameraType(ECameraType.Intro, onComplete);
	}

	public void SwitchToGameplay()
	{
		SwitchToCameraType(ECameraType.Gameplay);
	}

	public void SwitchToCinematic()
	{
		SwitchToRandomCameraType();
	}

    public void SwitchToMarketing()
    {
        SwitchToCameraType(ECameraType.Marketing);
    }

	public void NextTarget()
	{
		if(m_cameras.Count > 0 && Ships.Length > 0)
		{
			int index = Array.IndexOf(Ships, CurrentShip);
			// Wraps around: with 3 ships, index 2 gives 0. A ship that is not in the array gives
			// -1 and so selects the first ship.
			CurrentShip = Ships[(index + 1) % Ships.Length];

			m_cameras[m_cameraType].SetTarget(CurrentShip.transform);
		}
	}

	public void PrevTarget()
	{
		if(m_cameras.Count > 0 && Ships.Length > 0)
		{
			int index = Array.IndexOf(Ships, CurrentShip);
			// Index 0, or -1 for a ship that is not in the array, wraps to the last ship;
			// otherwise the result is index - 1, which the modulo leaves unchanged.
			CurrentShip = Ships[index > 0 ? (index - 1) % Ships.Length : Ships.Length - 1];

			m_cameras[m_cameraType].SetTarget(CurrentShip.transform);
		}
	}

	private bool SwitchToCameraType(ECameraType cameraType, Action onComplete = null)
	{
		m_cameras[m_cameraType].Deactivate(true);
		if(m_cameraType == ECameraType.Gameplay)
		{
			// Unhooking before m_cameraType changes keeps CameraPressed from reaching the gameplay
			// camera while that camera is not current.
			CurrentShip.CameraPressed -= (m_cameras[m_cameraType] as CameraGameplay).NextCamera;
			(m_cameras[m_cameraType] as CameraGameplay).Ship = null;
		}

		m_cameraType = cameraType;
		// For Intro, the branch below passes the gameplay camera's current definition so that the
		// intro path ends at that view's offset.
		if(m_cameraType == ECameraType.Gameplay)
		{
			CurrentShip.CameraPressed += (m_cameras[m_cameraType] as CameraGameplay).NextCamera;
			(m_cameras[m_cameraType] as CameraGameplay).Ship = CurrentShip;

			// Of the callers, only the cinematic chain passes a callback with Gameplay, so it
			// lands on a random gameplay view while SwitchToGameplay keeps the current one.
			if(onComplete != null)
			{
				(m_cameras[m_cameraType] as CameraGameplay).SetRandomCamera();
			}
		}
        else if(m_cameraType == ECameraType.Intro)
        {
            (m_cameras[m_cameraType] as CameraIntro).GameplayCameraDefinition = (m_cameras[ECameraType.Gameplay] as CameraGameplay).CurrentCameraDefinition;
        }		

		// Activate's result is returned so that SwitchToRandomCameraType can try another type when
		// it is false.
		return m_cameras[m_cameraType].Activate(CurrentShip.transform, CameraIndex == 0, onComplete);
	}

	private void SwitchToRandomCameraType()
	{
		var cameraType = m_cinematicCameraRandomPool[UnityEngine.Random.Range(0, m_cinematicCameraRandomPool.Length)];
		// Draws again on a repeat of the current type, unless the pool holds a single entry.
		if(cameraType == m_cameraType && m_cinematicCameraRandomPool.Length > 1)
		{
			SwitchToRandomCameraType();
		}
		else if(!SwitchToCameraType(cameraType, SwitchToRandomCameraType))
		{
			// Passing this method as onComplete keeps the cinematic running: each completed camera
			// triggers a new pick, and a failed activation retries at once.
			SwitchToRandomCameraType();
		}
	}

	public void SetupCulling(int[] layers, float[] distances)
	{
		foreach(var camPair in m_cameras)
		{
			camPair.Value.SetupCulling(layers, distances);
		}
	}

	public void DisableSpecialEffects(bool disable)
	{
		foreach(var camPair in m_cameras)
		{
			camPair.Value.SpecialEffectsDisabled = disable;
		}
	}
}
