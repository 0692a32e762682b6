// Stand-in for UnityEngine.UI.Selectable (the engine can't be had here): a UI element that can be
// selected and pressed, with interactable (also off under a CanvasGroup that isn't interactable),
// Select through the EventSystem, the pointer and selection handlers the engine's subclasses override,
// and a move that hands the selection to its navigation's neighbour: the explicit link, or with
// automatic navigation the nearest active interactable selectable among its siblings (those before it
// up and left, those after it down and right). Nothing is drawn, so there are no transitions.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IMoveHandler
    {
        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation
        {
            get { return m_Navigation; }
            set { m_Navigation = value; }
        }

        // Turning it off drops the selection from this object, as the engine does.
        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public virtual bool IsInteractable()
        {
            return m_Interactable && CanvasGroup.AllowsInteraction(transform);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
                return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        //--------------------------------------------------------------------------------------------------------------
        #region Handlers

        // A left press selects the element if it is interactable and navigable.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: next = FindSelectable(m_Navigation.selectOnLeft, Navigation.Mode.Horizontal, -1); break;
                case MoveDirection.Right: next = FindSelectable(m_Navigation.selectOnRight, Navigation.Mode.Horizontal, 1); break;
                case MoveDirection.Up: next = FindSelectable(m_Navigation.selectOnUp, Navigation.Mode.Vertical, -1); break;
                case MoveDirection.Down: next = FindSelectable(m_Navigation.selectOnDown, Navigation.Mode.Vertical, 1); break;
            }
            if (next != null && next.IsActive() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(next.gameObject, eventData);
        }

        private Selectable FindSelectable(Selectable explicitLink, Navigation.Mode axis, int step)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit)
                return explicitLink;
            if ((m_Navigation.mode & axis) == 0 || transform.parent == null)
                return null;
            System.Collections.Generic.List<Transform> siblings = transform.parent.m_children;
            for (int i = siblings.IndexOf(transform) + step; i >= 0 && i < siblings.Count; i += step)
            {
                Selectable sibling = siblings[i].GetComponent<Selectable>();
                if (sibling != null && sibling.IsActive() && sibling.IsInteractable() && sibling.navigation.mode != Navigation.Mode.None)
                    return sibling;
            }
            return null;
        }

        #endregion
    }
}
