namespace DrasaZa
{
    /// <summary>
    /// Common COM result codes
    /// </summary>
    public static class HResult
    {
        /// <summary>
        /// Both are success codes; failure HRESULTs are negative.
        /// </summary>
        public const int S_OK = 0;
        public const int S_FALSE = 1;
    }
}
