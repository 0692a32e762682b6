// Stand-in for the Rewired plug-in's UI input module (the plug-in can't be had here), put on the
// EventSystem's object. Each frame, for players 0-3 and the system player, it sends the selected object
// its update, then a move when a player's Horizontal or Vertical action passes half way (once per
// push, like a button), then submit when that action has just been pressed. The pointer's
// events come from the host (PointerHost).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Rewired.Integration.UnityUI
{
    public class RewiredStandaloneInputModule : UIBehaviour
    {
        private const float MoveThreshold = 0.5f;

        // The Menu category's actions.
        [SerializeField] private int m_horizontalAction = RewiredActions.Horizontal;
        [SerializeField] private int m_verticalAction = RewiredActions.Vertical;
        [SerializeField] private int m_submitAction = RewiredActions.Submit;

        private readonly Dictionary<int, Vector2> m_lastMoves = new Dictionary<int, Vector2>();

        private void Update()
        {
            EventSystem eventSystem = GetComponent<EventSystem>();
            HandlerDispatch.Execute<IUpdateSelectedHandler>(eventSystem.currentSelectedGameObject, handler => handler.OnUpdateSelected(new BaseEventData(eventSystem)));

            bool submit = false;
            foreach (Player player in ReInput.players.GetPlayers(true))
            {
                Vector2 move = player.GetAxis2D(m_horizontalAction, m_verticalAction);
                Vector2 lastMove;
                m_lastMoves.TryGetValue(player.id, out lastMove);
                m_lastMoves[player.id] = move;

                AxisEventData axisData = new AxisEventData(eventSystem);
                axisData.moveDir = MoveDirection.None;
                if (Mathf.Abs(move.x) >= MoveThreshold && Mathf.Abs(lastMove.x) < MoveThreshold)
                    axisData.moveDir = move.x > 0.0f ? MoveDirection.Right : MoveDirection.Left;
                else if (Mathf.Abs(move.y) >= MoveThreshold && Mathf.Abs(lastMove.y) < MoveThreshold)
                    axisData.moveDir = move.y > 0.0f ? MoveDirection.Up : MoveDirection.Down;
                if (axisData.moveDir != MoveDirection.None)
                    HandlerDispatch.Execute<IMoveHandler>(eventSystem.currentSelectedGameObject, handler => handler.OnMove(axisData));

                submit |= player.GetButtonDown(m_submitAction);
            }

            if (submit)
                HandlerDispatch.Execute<ISubmitHandler>(eventSystem.currentSelectedGameObject, handler => handler.OnSubmit(new BaseEventData(eventSystem)));
        }
    }
}
