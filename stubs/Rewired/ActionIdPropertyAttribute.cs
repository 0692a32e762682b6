// Stand-in for Rewired's ActionIdPropertyAttribute (the plug-in can't be had here): shows an int field
// in the inspector as a choice of the action ids in the given constants class. It is in namespace
// Rewired, not Rewired.Dev: the game uses it with only "using Rewired;" (MenuGlyph.cs, MenuNavigation.cs).
using System;
using UnityEngine;

namespace Rewired
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ActionIdPropertyAttribute : PropertyAttribute
    {
        private readonly Type m_type;

        public ActionIdPropertyAttribute(Type type)
        {
            m_type = type;
        }

        public Type Type
        {
            get { return m_type; }
        }
    }
}
