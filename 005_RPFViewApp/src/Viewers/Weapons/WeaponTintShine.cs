namespace RPFView.App.Viewers.Weapons
{
    /// <summary>
    /// Represents the effective weapon tint shine values
    /// </summary>
    /// <param name="Intensity">Light intensity</param>
    /// <param name="ColourIntensity">Light colour intensity</param>
    internal readonly record struct WeaponTintShine(
        double Intensity,
        double ColourIntensity,
        byte R,
        byte G,
        byte B)
    {
        /// <summary>
        /// The reference value the shine strength is measured against
        /// </summary>
        public const double ReferenceStrength = 0.5;

        /// <summary>
        /// The strength of the overall shine
        /// </summary>
        public double Strength
        {
            get
            {
                // Scales the product of both intensities by 1 / ReferenceStrength, so 0.5 maps to
                // 1. For example, 0.8 and 0.5 give 0.4 / 0.5 = 0.8. R, G and B play no part.
                return Intensity * ColourIntensity / ReferenceStrength;
            }
        }
    }
}
