/*
 * Enum of three log levels: Minimal 0, Normal 1, Detailed 2.
 */
namespace My
{
    public enum LogLevel
    {
        Minimal = 0,
        Normal = 1,
        Detailed = 2
    }
}
