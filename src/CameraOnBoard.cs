/*
 * Parents the camera to one randomly picked on-board mount with no offset, and fails when there is
 * none.
 */
using UnityEngine;

public class CameraOnBoard : ICameraCustom
{
	public Transform[] OnBoardTransform { private get; set; }

	protected override bool Init()
	{
		if(OnBoardTransform.Length > 0)
		{
			transform.SetParent(OnBoardTransform[UnityEngine.Random.Range(0, OnBoardTransform.Length)], false);
			return true;
		}
		return false;
	}
}
