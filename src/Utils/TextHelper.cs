using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Text formatting of the values the HUD shows.
    /// </summary>
    public static class TextHelper
    {
        /// <summary>
        /// A time in seconds as minutes, seconds and hundredths, each followed by its unit, with the
        /// hours in front from one hour on: 83.456 gives 1'23"45, 3723.5 gives 1h02'03"50. A negative
        /// or not finite time gives invalidText.
        /// </summary>
        public static string FormatTime(float seconds, string hoursUnit, string minutesUnit, string secondsUnit, string invalidText)
        {
            if (seconds < 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
            {
                return invalidText;
            }

            int hundredths = Mathf.FloorToInt(seconds * 100f);
            int hours = hundredths / 360000;
            int minutes = hundredths / 6000 % 60;
            int wholeSeconds = hundredths / 100 % 60;
            string text = string.Format("{0:00}{1}{2:00}", wholeSeconds, secondsUnit, hundredths % 100);
            if (hours > 0)
            {
                return string.Format("{0}{1}{2:00}{3}", hours, hoursUnit, minutes, minutesUnit) + text;
            }
            return string.Format("{0}{1}", minutes, minutesUnit) + text;
        }
    }
}
