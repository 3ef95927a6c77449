/*
 * Enum of two logged object kinds, Task 0 and Workflow 1.
 */
namespace My
{
    public enum LogEventObject
    {
        Task = 0,
        Workflow = 1
    }
}
