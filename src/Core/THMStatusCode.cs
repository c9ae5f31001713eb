namespace EvbeZo.Core
{
    /// <summary>
    /// Outcome of a call into the SDK, and of a profiling run reported through CallBack.
    /// </summary>
    public enum THMStatusCode
    {
        THM_OK,
        THM_Internal_Error,
        THM_InvalidOrgID,
        /// <summary>The fingerprint server could not be reached in time.</summary>
        THM_Connection_Error,
        /// <summary>The fingerprint server's configuration was not usable.</summary>
        THM_Configuration_Error,
        /// <summary>The run was cancelled.</summary>
        THM_Cancelled,
    }

    /// <summary>
    /// Reports how a profiling run ended.
    /// </summary>
    public delegate void CallBack(string sessionID, THMStatusCode status);
}
