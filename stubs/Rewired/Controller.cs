// Stand-in for Rewired's Controller (the plug-in can't be had here): a device with its type, id and
// name. The keyboard, the mouse and the plugged joysticks are the only ones; each exists once.
namespace Rewired
{
    public abstract class Controller
    {
        private readonly int m_id;
        private readonly string m_name;
        private readonly ControllerType m_type;

        internal Controller(int id, string name, ControllerType type)
        {
            m_id = id;
            m_name = name;
            m_type = type;
        }

        public int id
        {
            get { return m_id; }
        }

        public string name
        {
            get { return m_name; }
        }

        public ControllerType type
        {
            get { return m_type; }
        }

        public override string ToString()
        {
            return m_name;
        }
    }
}
