/*
 * Enum of list item selection kinds, Undefined 0 through CamlQuery 3.
 */
namespace My
{
    public enum ListItemsType
    {
        Undefined = 0,
        All = 1,
        One = 2,
        CamlQuery = 3
    }
}
