/*
 * Enum of task menu entries: Run_now, Enable and Disable.
 */
namespace My
{
    public enum ListTasksMenuItems
    {
        Run_now,
        Enable,
        Disable
    }
}
