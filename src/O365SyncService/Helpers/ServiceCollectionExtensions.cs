using Microsoft.Extensions.DependencyInjection;

namespace O365SyncService.Helpers
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>Lets a service take Lazy&lt;T&gt; of another, resolved from the container on first use.</summary>
        public static IServiceCollection AddLazyResolution(this IServiceCollection services)
        {
            return services.AddTransient(typeof(Lazy<>), typeof(LazilyResolved<>));
        }

        private class LazilyResolved<T> : Lazy<T>
        {
            public LazilyResolved(IServiceProvider serviceProvider)
                : base(serviceProvider.GetRequiredService<T>)
            {
            }
        }
    }
}
