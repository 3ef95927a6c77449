/*
 * Enum naming four list dialog kinds: New, Edit, Disp, Error.
 */
namespace My
{
    public enum ListDialogType
    {
        New,
        Edit,
        Disp,
        Error
    }
}
