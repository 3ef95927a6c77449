/*
 * Enum with two list scope levels, Site and Web.
 */
namespace My
{
    public enum ListsLevel { Site, Web }
}
