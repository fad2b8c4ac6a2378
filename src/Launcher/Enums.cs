/*
 * Declares an enum of seven update states, from Checking to Error.
 */
namespace FentaTec
{
    public enum UpdateState
    {
        Checking,
        NotInstalled,
        UpdateAvailable,
        UpToDate,
        Offline,
        Working,
        Error
    }
}
