// Stand-in for Rewired.Dev.ActionIdFieldInfoAttribute (the plug-in can't be had here): marks an
// action id constant in RewiredConsts.cs with its category and friendly name.
using System;

namespace Rewired.Dev
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ActionIdFieldInfoAttribute : Attribute
    {
        public string categoryName;
        public string friendlyName;
    }
}
