/*
 * Feeds one local player's Rewired input into the shared ship controls. Assigning PlayerIndex
 * drops delegates on any previously assigned player, looks up the new one and registers one
 * handler per action. Each handler discards the Rewired event data and calls the matching base
 * control method. OnDestroy unregisters the same handlers.
 */
using UnityEngine;
using Rewired;

public class ShipController_Player : IShipController 
{
    Player m_player;

    /// <summary>
    /// Setting this is the only path that calls SetupInputs, so the ship gets no input until it is
    /// assigned. Reassigning clears the old player's delegates first, so handlers are not
    /// registered twice on it.
    /// </summary>
    public int PlayerIndex
    {
        set
        {
            if (m_player != null)
            { 
                m_player.ClearInputEventDelegates();
            }
            m_player = ReInput.players.GetPlayer(value);
            SetupInputs();
        }
    }

    private void OnDestroy()
    {
        // Skipped when Rewired is no longer ready or no player was ever assigned.
        if (ReInput.isReady && m_player != null)
        {
            m_player.RemoveInputEventDelegate(Accel_Start);
            m_player.RemoveInputEventDelegate(Accel_Stop);
            m_player.RemoveInputEventDelegate(Brake_Start);
            m_player.RemoveInputEventDelegate(Brake_Stop);
            m_player.RemoveInputEventDelegate(Turn_Set);
            m_player.RemoveInputEventDelegate(Slide_Set);
            m_player.RemoveInputEventDelegate(Boost_Once);
            m_player.RemoveInputEventDelegate(Camera_Once);
            m_player.RemoveInputEventDelegate(Respawn_Once);
            m_player.RemoveInputEventDelegate(Start_Once);
        }
    }

    private void SetupInputs()
    {
        // Accelerate and brake start on ButtonPressed, which keeps calling the start method while
        // the button is held. They stop once on ButtonJustReleased.
        m_player.AddInputEventDelegate(Accel_Start, UpdateLoopType.Update, InputActionEventType.ButtonPressed, RewiredActions.Gameplay_Accelerate);
        m_player.AddInputEventDelegate(Accel_Stop, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Gameplay_Accelerate);

        m_player.AddInputEventDelegate(Brake_Start, UpdateLoopType.Update, InputActionEventType.ButtonPressed, RewiredActions.Gameplay_Brake);
        m_player.AddInputEventDelegate(Brake_Stop, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Gameplay_Brake);

        // No event type is given for turn and slide. Their handlers forward the signed axis value
        // unchanged.
        m_player.AddInputEventDelegate(Turn_Set, UpdateLoopType.Update, RewiredActions.Gameplay_Turn);
		m_player.AddInputEventDelegate(Slide_Set, UpdateLoopType.Update, RewiredActions.Gameplay_Slide);

        // Boost, camera, respawn and start fire once per press.
        m_player.AddInputEventDelegate(Boost_Once, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Gameplay_Boost);
        m_player.AddInputEventDelegate(Camera_Once, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Gameplay_Camera);
        m_player.AddInputEventDelegate(Respawn_Once, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Gameplay_Respawn);
        m_player.AddInputEventDelegate(Start_Once, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Default_Start);
    }

    /// <summary>
    /// Each wrapper shares its name with a parameterless base method. The delegate type expected by
    /// the Rewired calls selects these overloads, and the argument-free call inside resolves to the
    /// base one.
    /// </summary>
    private void Accel_Start(InputActionEventData inputData)
    {
        Accel_Start();
    }
    private void Accel_Stop(InputActionEventData inputData)
    {
        Accel_Stop();
    }

    private void Brake_Start(InputActionEventData inputData)
    {
        Brake_Start();
    }
    private void Brake_Stop(InputActionEventData inputData)
    {
        Brake_Stop();
    }

    private void Turn_Set(InputActionEventData inputData)
    {
        // base. makes the call go to the float overload in IShipController rather than back into
        // this handler.
        base.Turn_Set(inputData.GetAxis());
    }
    private void Slide_Set(InputActionEventData inputData)
    {
        base.Slide_Set(inputData.GetAxis());
    }

    private void Boost_Once(InputActionEventData inputData)
    {
        Boost_Once();
    }
     private void Start_Once(InputActionEventData inputData)
    {
        Start_Once();
    }
    private void Camera_Once(InputActionEventData inputData)
    {
        Camera_Once();
    }
     private void Respawn_Once(InputActionEventData inputData)
    {
        Respawn_Once();
    }
}
