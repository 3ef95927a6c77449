/*
 * Enum with one web service reference value, RemoteCaller 0.
 */
namespace My
{
    public enum WebServiceReference
    {
        RemoteCaller = 0
    }
}
