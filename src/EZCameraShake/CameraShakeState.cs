namespace EZCameraShake
{
	/// <summary>
	/// The current state of a shake instance.
	/// </summary>
	public enum CameraShakeState
	{
		/// <summary>
		/// Values are implicit from 0, so inserting a member shifts every later value.
		/// </summary>
		FadingIn,
		FadingOut,
		Sustained,
		Inactive
	}
}
