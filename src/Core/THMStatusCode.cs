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
    }

    /// <summary>
    /// Reports how a profiling run ended.
    /// </summary>
    public delegate void CallBack(string sessionID, THMStatusCode status);
}
