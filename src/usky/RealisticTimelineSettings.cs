/*
 * Serializable observer position, date and UTC offset. Range only bounds Inspector sliders, so
 * code can still assign values outside them.
 */
using UnityEngine;

namespace usky
{
	[System.Serializable]
	public struct RealisticTimelineSettings
	{
	    [Range(-90.0f, 90.0f)]
		public float latitude;
	    
	    [Range(-180.0f, 180.0f)]
		public float longitude;

	    [Range(1,31), 
            Tooltip("Note: The value of maximum day in month will dynamically clamped according to which month of the year.")]
		public int day;

	    [Range(1,12)]
		public int month;
        
	    [HideInInspector]
		public int year;
	    
	    [Range(-14, 14), 
            Tooltip("UTC / Time Zone")]
        public int GMTOffset;
	}
}
