using UnityEngine;

/// <summary>
/// Track modifier. A boost pad.
/// </summary>
public class TrackModifierBoostPad : TrackModifier
{
	/// <summary>
	/// Boosts the ship.
	/// </summary>
	/// <param name="ship">Ship.</param>
	public override void DoApply( ShipBehavior ship )
	{
		// The pad triggers the boost; strength and duration are decided by the ship.
		ship.ApplyBoost();
	}
}
