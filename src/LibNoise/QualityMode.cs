namespace LibNoise
{
    /// <summary>
    /// Quality mode for noise generation.
    /// </summary>
    public enum QualityMode
    {
        /// <summary>
        /// Low quality generation.
        /// </summary>
        Low,
        /// <summary>
        /// Medium quality generation.
        /// </summary>
        Medium,
        /// <summary>
        /// High quality generation.
        /// </summary>
        High
    }
}
