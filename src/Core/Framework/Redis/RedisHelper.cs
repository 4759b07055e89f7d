/*
 * Reads one key from Redis, returning text as is and deserializing any other type from JSON. All
 * instances share one connection, made on the first read.
 */
using System;
using System.Text.Json;
using StackExchange.Redis;

namespace Core.Framework.Redis
{
    /// <summary>
    /// Reads from the Redis at ServiceConfiguration.Redis.Connection; with Function:IsDebug True,
    /// from database DebugDBNum.
    /// </summary>
    public class RedisHelper : IRedisHelper
    {
        /// <summary>
        /// ServiceConfiguration.Redis.Connection must be set before the first read, since Connect
        /// runs then.
        /// </summary>
        private static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ServiceConfiguration.Redis.Connection));

        private IDatabase Database
        {
            get
            {
                // -1 is the connection's default database. The debug flag is read again on every
                // call.
                return connection.Value.GetDatabase(AppSetting.GetValueOfBool("Function:IsDebug") ? ServiceConfiguration.Redis.DebugDBNum : -1);
            }
        }

        public T Get<T>(string key)
        {
            var value = Database.StringGet(key);
            // A missing key gives default(T): null for string, 0 for int.
            if (value.IsNull)
            {
                return default(T);
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)value.ToString();
            }
            // For example, a stored 42 read as int gives 42.
            return JsonSerializer.Deserialize<T>(value.ToString());
        }
    }
}
