/*
 * Enum of repeat units, One_time 0 through Year 6.
 */
namespace My
{
    public enum Periodicity
    {
        One_time = 0,
        Minute = 1,
        Hour = 2,
        Day = 3,
        Week = 4,
        Month = 5,
        Year = 6
    }
}
