/*
 * Process-wide Redis settings set at runtime; unset, they stay null and 0.
 */
namespace Core.Framework
{
    public static class ServiceConfiguration
    {
        public static class Redis
        {
            public static string Connection { get; set; }
            public static int DebugDBNum { get; set; }
        }
    }
}
