/*
 * Pairs a connection type string with a detail string in two public fields the constructor fills.
 */
namespace DraleRel
{
    //not threadsafe, externals should synchronize.
    internal class ConnectionInfo
    {
        public string Type;
        public string Detail;

        public ConnectionInfo(string type, string detail)
        {
            Type = type;
            Detail = detail;
        }
    }
}
