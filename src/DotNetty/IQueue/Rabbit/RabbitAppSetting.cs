/*
 * Holds the RabbitMQ host, port and login, filled from a configuration section and registered as
 * one shared instance. RabbitProducter adds nothing to IProducter.
 */
using Core.Framework;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetty.IQueue.Rabbit
{
    public class RabbitAppSetting
    {
        public string HostName { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Binds the section from AppSetting and registers it.
        /// </summary>
        public static void LoadSelection(IServiceCollection services, string section)
        {
            var setting = new RabbitAppSetting();
            AppSetting.Bind(section, setting);
            // Values are copied at registration, so later configuration changes are not seen.
            services.AddSingleton(setting);
        }
    }

    public class RabbitProducter : IProducter
    {
    }
}
