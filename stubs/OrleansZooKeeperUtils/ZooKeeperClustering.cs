// Stand-in for Microsoft.Orleans.OrleansZooKeeperUtils, which no package registry here serves.
// It keeps UseZooKeeperClustering callable but does not talk to ZooKeeper: membership is handed
// on to Orleans' own development clustering, with this silo as the primary silo.
using System.Net;
using Microsoft.Extensions.Options;
using Orleans.Configuration;

namespace Orleans.Configuration
{
    public class ZooKeeperClusteringSiloOptions
    {
        public string ConnectionString { get; set; }
    }
}

namespace Orleans.Hosting
{
    public static class ZooKeeperHostingExtensions
    {
        public static ISiloHostBuilder UseZooKeeperClustering(this ISiloHostBuilder builder, System.Action<ZooKeeperClusteringSiloOptions> configureOptions)
        {
            builder.Configure(configureOptions);
            return builder.UseDevelopmentClustering(options => options.Configure<IOptions<EndpointOptions>>((development, endpoint) =>
                development.PrimarySiloEndpoint = new IPEndPoint(endpoint.Value.AdvertisedIPAddress, endpoint.Value.SiloPort)));
        }
    }
}
