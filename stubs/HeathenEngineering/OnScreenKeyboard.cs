// Stand-in for the HeathenEngineering on-screen keyboard (the plug-in can't be had here): a keyboard
// prefab whose keys are typed by a click or by its player's submit action on the selected key; Return
// hands the typed text to OnValidate, Backspace erases, Shift makes the next letters capitals, and the
// cancel action hands over to OnCancel. The keyboard closes itself after either.
using System;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HeathenEngineering.OSK.v2
{
    public class OnScreenKeyboard : MonoBehaviour
    {
        [SerializeField] private Text m_text;
        [SerializeField] private OnScreenKeyboardKey m_firstKey;
        [SerializeField] private int m_mapCategory;
        [SerializeField] private int m_submitAction;
        [SerializeField] private int m_cancelAction;

        private Player m_player;
        private string m_typed = string.Empty;
        private bool m_shift;

        public Action<string> OnValidate;
        public Action OnCancel;

        public Player Player
        {
            set
            {
                m_player = value;
                m_player.controllers.maps.SetMapsEnabled(true, m_mapCategory);
                m_player.AddInputEventDelegate(OnSubmitAction, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, m_submitAction);
                m_player.AddInputEventDelegate(OnCancelAction, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, m_cancelAction);
                if (m_firstKey != null)
                    EventSystem.current.SetSelectedGameObject(m_firstKey.gameObject);
            }
        }

        internal void Press(OnScreenKeyboardKey key)
        {
            switch (key.Type)
            {
                case KeyClass.String:
                    m_typed += m_shift ? key.Value.ToUpperInvariant() : key.Value;
                    m_shift = false;
                    break;
                case KeyClass.Shift:
                    m_shift = !m_shift;
                    break;
                case KeyClass.Backspace:
                    if (m_typed.Length > 0)
                        m_typed = m_typed.Substring(0, m_typed.Length - 1);
                    break;
                case KeyClass.Return:
                    Close();
                    if (OnValidate != null)
                        OnValidate(m_typed);
                    return;
            }
            if (m_text != null)
                m_text.text = m_typed;
        }

        private void OnSubmitAction(InputActionEventData data)
        {
            GameObject selected = EventSystem.current.currentSelectedGameObject;
            OnScreenKeyboardKey key = selected != null ? selected.GetComponent<OnScreenKeyboardKey>() : null;
            if (key != null && key.GetComponentInParent<OnScreenKeyboard>() == this)
                Press(key);
        }

        private void OnCancelAction(InputActionEventData data)
        {
            Close();
            if (OnCancel != null)
                OnCancel();
        }

        private void Close()
        {
            ReleaseInputs();
            Destroy(gameObject);
        }

        // Destroyed with the box that opened it, it lets go of its player's inputs too.
        private void OnDestroy()
        {
            ReleaseInputs();
        }

        private void ReleaseInputs()
        {
            if (m_player == null)
                return;
            m_player.RemoveInputEventDelegate(OnSubmitAction);
            m_player.RemoveInputEventDelegate(OnCancelAction);
            m_player.controllers.maps.SetMapsEnabled(false, m_mapCategory);
            m_player = null;
        }
    }
}
