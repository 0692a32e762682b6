// Stand-in for UnityEngine.EventSystems.EventSystem (the engine can't be had here): the current
// selection, with OnDeselect/OnSelect sent to the handlers of the old and new selected objects, and
// RaycastAll reporting the object the host says the pointer is over (see PointerHost). Pointer events
// come from PointerHost; the pad's and the keyboard's moves, submit and cancel come from the input
// module on the same object (Rewired.Integration.UnityUI.RewiredStandaloneInputModule).
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_eventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        // The last EventSystem enabled that is still enabled.
        public static EventSystem current
        {
            get { return s_eventSystems.Count > 0 ? s_eventSystems[s_eventSystems.Count - 1] : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_CurrentSelected; }
        }

        // True while a selection change is sending its events.
        public bool alreadySelecting
        {
            get { return m_SelectionGuard; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_eventSystems.Remove(this);
            s_eventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            s_eventSystems.Remove(this);
            base.OnDisable();
        }

        //--------------------------------------------------------------------------------------------------------------
        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        // OnDeselect to the old selection's handlers, then OnSelect to the new one's, with the data given
        // (null is handed on as null). Selecting the selected object again sends nothing.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected)
                    return;
                HandlerDispatch.Execute<IDeselectHandler>(m_CurrentSelected, handler => handler.OnDeselect(pointer));
                m_CurrentSelected = selected;
                HandlerDispatch.Execute<ISelectHandler>(m_CurrentSelected, handler => handler.OnSelect(pointer));
            }
            finally
            {
                m_SelectionGuard = false;
            }
        }

        //--------------------------------------------------------------------------------------------------------------
        // The objects under the pointer: the one the host last pointed at, if a raycast could hit it.
        public void RaycastAll(PointerEventData eventDataCurrentPosition, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GameObject over = PointerHost.PointerOver;
            if (over != null)
                raycastResults.Add(new RaycastResult { gameObject = over });
        }
    }
}
