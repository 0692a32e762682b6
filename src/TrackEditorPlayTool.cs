/*
 * Binds the play and quick-test buttons to launching the edited track, checking the track's
 * validity first. On an invalid track, play shows a Yes/No warning and plays anyway on Yes, while
 * quick test shows an Ok warning and does not play. Play passes true to TrackEditor.Play and quick
 * test passes false.
 */
using System;
using UnityEngine;
using Rewired;
using UnityEngine.Events;

public class TrackEditorPlayTool : TrackEditorTool
{
	public TrackEditorPlayTool()
	:	base()
	{
	}
	
	protected override String GetToolName() { return "PlayTool"; }

	protected override void DoUpdate()
	{
	}

	protected override void RegisterInputs()
	{
		base.RegisterInputs();
		RegisterButtonInput(RewiredActions.Editor_PlayTrack, InputActionEventType.ButtonJustPressed, OnPlay);
		RegisterButtonInput(RewiredActions.Editor_PlayTrack_QuickTest, InputActionEventType.ButtonJustPressed, OnQuickTest);
	}

	protected override void UnregisterInputs()
	{
		base.UnregisterInputs();
		UnregisterButtonInput(OnPlay);
		UnregisterButtonInput(OnQuickTest);
	}

	private void OnPlay(InputActionEventData inputData)
	{
		// Play is ignored while the track editor object is inactive in the hierarchy; quick test
		// has no such guard.
		if (!TrackEditor.gameObject.activeInHierarchy)
			return;

		if (!TrackEditor.IsTrackValid())
		{
			TrackEditor.ShowFirstInvalidSection();
			// new UnityAction(OnPlay) binds to the parameterless overload, because UnityAction
			// takes no arguments, so Yes skips the validity check and plays directly.
			UiManager.Instance.ShowMessageBox(Player,
				"Some invalid turns or intersections have been detected and the track may not be playable. Play anyway?",
				MessageBox.EButtonMode.YesNo,
				MessageBox.EMessageType.Warning,
				new UnityAction(OnPlay),
				new UnityAction(OnCancel));
		}
		else
		{
			TrackEditor.Play(true);
		}
	}

	private void OnQuickTest(InputActionEventData inputData)
	{
		if (!TrackEditor.IsTrackValid())
		{
			TrackEditor.ShowFirstInvalidSection();
			UiManager.Instance.ShowMessageBox(Player,
				"Some invalid turns or intersections need to be fixed before the track can be played.",
				MessageBox.EButtonMode.Ok,
				MessageBox.EMessageType.Warning,
				new UnityAction(OnCancel));
		}
		else
		{
			TrackEditor.Play(false);
		}
	}

	private void OnCancel()
	{
	}
	private void OnPlay()
	{
		TrackEditor.Play(true);
	}
}
