// Stand-in for the scanner maker's correction library, which no registry serves (see README.md):
// only the members that MultiPointEditor calls.
using System;

namespace RAYLASE.SPICE3
{
    /// <summary>
    /// The limits of a scan head: deflection in radians, lens travel in µm.
    /// </summary>
    public class OpticalParameters
    {
        public double MaxAngleX { get; set; } = 22.5 * Math.PI / 180;
        public double MaxAngleY { get; set; } = 22.5 * Math.PI / 180;
        public double MaxLensTravel { get; set; } = 11000;
    }
}
