// Stand-in for UnityEngine.Serialization.FormerlySerializedAsAttribute (the engine can't be had here):
// the old name of a serialized field, used by the engine's editor data only.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
            this.oldName = oldName;
        }

        public string oldName { get; private set; }
    }
}
