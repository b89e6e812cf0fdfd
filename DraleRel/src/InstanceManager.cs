using System.Collections.Concurrent;

namespace DraleRel
{
    /// <summary>
    /// Holds one environment per SDK namespace; the namespace registered last is the default one.
    /// </summary>
    internal static class InstanceManager
    {
        static string s_defaultNameSpace;

        public static ConcurrentDictionary<string, IEnvironment> Environment { get; } = new ConcurrentDictionary<string, IEnvironment>();

        public static void RegisterNameSpace(string nameSpace, IEnvironment environment)
        {
            environment.NameSpace = nameSpace;
            Environment[nameSpace] = environment;
            s_defaultNameSpace = nameSpace;
        }

        public static string GetDefaultNameSpace()
        {
            return s_defaultNameSpace;
        }
    }
}
