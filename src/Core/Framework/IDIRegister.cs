using Microsoft.Extensions.DependencyInjection;

namespace Core.Framework
{
    /// <summary>
    /// 注入注册: found by reflection and run while the silo's services are built.
    /// </summary>
    public interface IDIRegister
    {
        void Execute(IServiceCollection services);
    }
}
