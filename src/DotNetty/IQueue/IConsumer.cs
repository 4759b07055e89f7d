using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DotNetty.IQueue
{
    public interface IConsumer
    {
        /// <summary>
        /// Each group gets every message of the topic once; the handler is given the message's key and value.
        /// </summary>
        Task ConsumeAsync(string topic, string group, Action<KeyValuePair<string, string>> handler);
    }

    public interface IProducter
    {
    }
}
