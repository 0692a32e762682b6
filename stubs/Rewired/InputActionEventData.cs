// Stand-in for Rewired's InputActionEventData (the plug-in can't be had here): what an input event
// delegate receives; the values are the player's for this frame. A default value (no player) reads 0.
namespace Rewired
{
    public struct InputActionEventData
    {
        private readonly Player m_player;
        private readonly int m_actionId;
        private readonly InputActionEventType m_eventType;

        internal InputActionEventData(Player player, int actionId, InputActionEventType eventType)
        {
            m_player = player;
            m_actionId = actionId;
            m_eventType = eventType;
        }

        public int playerId
        {
            get { return m_player != null ? m_player.id : 0; }
        }

        public int actionId
        {
            get { return m_actionId; }
        }

        public InputActionEventType eventType
        {
            get { return m_eventType; }
        }

        public Player player
        {
            get { return m_player; }
        }

        public float GetAxis()
        {
            return m_player != null ? m_player.GetAxis(m_actionId) : 0.0f;
        }

        public bool GetButton()
        {
            return m_player != null && m_player.GetButton(m_actionId);
        }

        public bool GetButtonDown()
        {
            return m_player != null && m_player.GetButtonDown(m_actionId);
        }

        public bool GetButtonUp()
        {
            return m_player != null && m_player.GetButtonUp(m_actionId);
        }
    }
}
