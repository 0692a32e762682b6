/*
 * Sky option enums. DepthSample and OcclusionDownscaleMode values equal the factor in their names.
 */
using UnityEngine;

namespace usky
{
	public enum NightModes { Static = 0, Rotation = 1 }
	public enum OcclusionSamplesMode { x64 = 0, x164 = 1, x244 = 2 }
	public enum DepthSample { X1 = 1, X4 = 4 }
	public enum OcclusionDownscaleMode { x1 = 1, x2 = 2, x4 = 4 }
}
