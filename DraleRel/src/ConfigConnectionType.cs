/*
 * Connection kinds with implicit values: WIFI is 0, OTHER is 1.
 */
namespace DraleRel
{
    internal enum ConfigConnectionType : int
    {
        WIFI,

        OTHER
    }
}
