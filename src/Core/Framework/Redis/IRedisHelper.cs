/*
 * Reads a value of type T by its string key.
 */
namespace Core.Framework.Redis
{
    public interface IRedisHelper
    {
        T Get<T>(string key);
    }
}
