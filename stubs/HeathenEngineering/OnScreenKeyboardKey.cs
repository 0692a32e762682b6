// Stand-in for the HeathenEngineering on-screen keyboard's key (the plug-in can't be had here): what a
// key types, or which control key it is; a click presses it on its keyboard.
using UnityEngine;
using UnityEngine.EventSystems;

namespace HeathenEngineering.OSK.v2
{
    public class OnScreenKeyboardKey : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private KeyClass m_type;
        [SerializeField] private string m_value = string.Empty;

        public KeyClass Type
        {
            get { return m_type; }
        }

        public string Value
        {
            get { return m_value; }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            OnScreenKeyboard keyboard = GetComponentInParent<OnScreenKeyboard>();
            if (keyboard != null)
                keyboard.Press(this);
        }
    }
}
