/*
 * Enum of logged event kinds, Started 0 through Completed 3.
 */
namespace My
{
    public enum LogEvent
    {
        Started = 0,
        Restarted = 1,
        Error = 2,
        Completed = 3
    }
}
