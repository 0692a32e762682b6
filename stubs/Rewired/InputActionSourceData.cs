// Stand-in for Rewired's InputActionSourceData (the plug-in can't be had here): one controller that
// gives an action its value, as Player.GetCurrentInputSources lists them.
namespace Rewired
{
    public struct InputActionSourceData
    {
        private readonly Controller m_controller;

        internal InputActionSourceData(Controller controller)
        {
            m_controller = controller;
        }

        public Controller controller
        {
            get { return m_controller; }
        }
    }
}
