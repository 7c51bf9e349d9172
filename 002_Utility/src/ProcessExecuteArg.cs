namespace BelroMex.General
{
    /// <summary>Information fed to the process engines</summary>
    public class ProcessExecuteArg
    {
        /// <summary>
        /// wasFired is false when the wait ended because PollTime elapsed.
        /// </summary>
        public ProcessExecuteArg(ProcessEngine owner, bool wasFired)
        {
            Owner       = owner;
            WasFired    = wasFired;
        }

        /// <summary>The engine that is sending this process arg</summary>
        public ProcessEngine  Owner       { get; private set; }
        /// <summary>Whether wait-mode was interrupted by a fire event</summary>
        public bool     WasFired    { get; private set; }
    }
}
