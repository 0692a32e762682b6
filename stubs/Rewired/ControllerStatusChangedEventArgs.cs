// Stand-in for Rewired's ControllerStatusChangedEventArgs (the plug-in can't be had here): what
// ReInput.ControllerConnectedEvent and ControllerPreDisconnectEvent pass.
using System;

namespace Rewired
{
    public sealed class ControllerStatusChangedEventArgs : EventArgs
    {
        private readonly string m_name;
        private readonly int m_controllerId;
        private readonly ControllerType m_controllerType;

        public ControllerStatusChangedEventArgs(string name, int controllerId, ControllerType controllerType)
        {
            m_name = name;
            m_controllerId = controllerId;
            m_controllerType = controllerType;
        }

        public string name
        {
            get { return m_name; }
        }

        public int controllerId
        {
            get { return m_controllerId; }
        }

        public ControllerType controllerType
        {
            get { return m_controllerType; }
        }
    }
}
