using System;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Framework
{
    /// <summary>
    /// The program's one service collection; the provider is built from it once, on first use.
    /// </summary>
    public static class ProviderOfServices
    {
        private static readonly IServiceCollection services = new ServiceCollection();
        private static readonly Lazy<IServiceProvider> provider = new Lazy<IServiceProvider>(() => services.BuildServiceProvider());

        public static IServiceCollection GetServiceCollection()
        {
            return services;
        }

        public static T GetService<T>()
        {
            return provider.Value.GetService<T>();
        }
    }
}
