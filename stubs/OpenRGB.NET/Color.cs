// Stand-in for OpenRGB.NET (not served): only the colour type the code uses
// (MemoryDeviceConfigService: new Color(r, g, b) and .R/.G/.B), as OpenRGB.NET declares it.
namespace OpenRGB.NET
{
    public readonly record struct Color(byte R, byte G, byte B);
}
