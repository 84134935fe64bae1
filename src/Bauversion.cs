namespace Galsanix
{
    /// <summary>
    /// Die Bauversion des Spiels.
    /// </summary>
    public static class Bauversion
    {
        /// <summary>
        /// A const, so every referencing assembly compiles its own copy in.
        /// </summary>
        public const string Nummer = "0.53.0";
    }
}
