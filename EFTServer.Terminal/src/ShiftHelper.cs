namespace EFTServer.Terminal
{
    /// <summary>
    /// static helper functions dealing with reconciliations.
    /// </summary>
    public static class ShiftHelper
    {
        /// <summary>
        /// get the current shift number
        /// </summary>
        /// <param name="configuration">the configuration holding the current shift number</param>
        /// <param name="terminal">the terminal to used in case the config needs to be re-saved</param>
        /// <param name="reset">whether or not the transaction in question should trigger
        /// an increment in shift number that may be proceeding it</param>
        /// <returns>the shift number associated with the current shift</returns>
        public static int GetCurrentShiftNumber(this IConfiguration configuration, ITerminal terminal, bool reset = false)
        {
            // The number is returned unchanged, even 0, until the shift is marked reconciled and
            // the caller's transaction warrants a new shift.
            var shiftNumber = configuration.ShiftNumber;
            if (reset && configuration.ShiftReconciliated)
            {
                ++shiftNumber;
                // Wraps 999 back to 1, keeping the number in the range 1..999. 0 is never produced
                // by incrementing.
                if (shiftNumber > 999)
                {
                    shiftNumber = 1;
                }
                configuration.ShiftNumber = shiftNumber;
                // Clearing the flag makes later calls return the same number until
                // SetShiftReconciliated runs again. The new number is saved at once, so it is not
                // handed out twice.
                configuration.ShiftReconciliated = false;
                configuration.Save(terminal);
            }
            return shiftNumber;
        }

        /// <summary>
        /// set the current shift as having been reconciliated
        /// </summary>
        /// <param name="configuration">the configuration to store the setting in</param>
        /// <param name="terminal">the terminal to used in case the config needs to be re-saved</param>
        public static void SetShiftReconciliated(this IConfiguration configuration, ITerminal terminal)
        {
            // Takes effect only at the next GetCurrentShiftNumber call that warrants incrementing.
            // The number itself is not changed here.
            configuration.ShiftReconciliated = true;
            configuration.Save(terminal);
        }
    }
}
