/*
 * Keeps region names in one place so views and navigation code use identical strings.
 */
using Prism.Regions;

namespace JALRELIX.V2.Core;

public static class RegionNames
{
	public const string ContentRegion = "ContentRegion";
}
