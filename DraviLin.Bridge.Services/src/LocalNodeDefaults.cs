/*
 * Default loopback host and port for the local node, plus the possible outcomes of writing an edge
 * bundle into the cache.
 */
namespace DraviLin.Bridge.Services
{
    public static class LocalNodeDefaults
    {
        public const string Host = "127.0.0.1";
        public const int Port = 17373;
    }

    internal enum LocalNodeEdgeBundleCacheWriteDisposition
    {
        Inserted = 0,
        Replaced = 1,
        AlreadyCurrent = 2,
        IgnoredOlder = 3,
    }
}
