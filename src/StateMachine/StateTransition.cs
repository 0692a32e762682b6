namespace StateMachine
{
    /// <summary>
    /// State transition / Calls validation.
    /// </summary>
    public enum StateTransition
    {
        /// <summary>
        /// Overwrite validation.
        /// </summary>
        Overwrite = 0,
        /// <summary>
        /// Safe validation.
        /// </summary>
        Safe      = 1
    }
}
