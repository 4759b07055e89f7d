using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace DotNetty.IQueue.Rabbit
{
    /// <summary>
    /// A topic is a fanout exchange; each group reads it through its own durable queue "{topic}.{group}".
    /// The message's routing key is its key, its UTF-8 body its value.
    /// </summary>
    public class RabbitConsumer : IConsumer
    {
        private readonly Lazy<IConnection> connection;

        public RabbitConsumer(RabbitAppSetting setting)
        {
            var factory = new ConnectionFactory
            {
                HostName = setting.HostName,
                Port = setting.Port,
                UserName = setting.UserName,
                Password = setting.Password
            };
            connection = new Lazy<IConnection>(() => factory.CreateConnection());
        }

        public Task ConsumeAsync(string topic, string group, Action<KeyValuePair<string, string>> handler)
        {
            var channel = connection.Value.CreateModel();
            var queue = topic + "." + group;
            channel.ExchangeDeclare(topic, ExchangeType.Fanout, true);
            channel.QueueDeclare(queue, true, false, false);
            channel.QueueBind(queue, topic, "");
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, e) => handler(new KeyValuePair<string, string>(e.RoutingKey, Encoding.UTF8.GetString(e.Body.ToArray())));
            channel.BasicConsume(queue, true, consumer);
            return Task.CompletedTask;
        }
    }
}
