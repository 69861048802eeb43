// Stand-in for the CMS host's service registration (EPiServer.ServiceLocation and
// EPiServer.DependencyInjection): the [ServiceConfiguration] attribute, the scan that registers
// every class marked with it, and TryIntercept, which wraps an already registered service.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Scoped, Singleton }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) => ServiceType = serviceType;
        public Type ServiceType { get; set; } = null!;
        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }

    public static class ServiceConfigurationScanner
    {
        /// <summary>Registers each class of the assemblies marked [ServiceConfiguration], as the host does at start.</summary>
        public static IServiceCollection AddServiceConfigurations(this IServiceCollection services, params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var attribute in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                {
                    var lifetime = attribute.Lifecycle switch
                    {
                        ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                        ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                        _ => ServiceLifetime.Transient
                    };
                    services.Add(new ServiceDescriptor(attribute.ServiceType, type, lifetime));
                }
            }
            return services;
        }
    }
}

namespace EPiServer.DependencyInjection
{
    public static class ServiceCollectionInterceptExtensions
    {
        /// <summary>Replaces each registration of T by one that hands the original instance to the interceptor; does nothing where T is not registered.</summary>
        public static IServiceCollection TryIntercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor) where T : class
        {
            foreach (var descriptor in services.Where(d => d.ServiceType == typeof(T)).ToList())
            {
                Func<IServiceProvider, object> inner = descriptor.ImplementationInstance is { } instance ? _ => instance
                    : descriptor.ImplementationFactory ?? (sp => ActivatorUtilities.CreateInstance(sp, descriptor.ImplementationType!));
                services[services.IndexOf(descriptor)] = new ServiceDescriptor(typeof(T), sp => interceptor(sp, (T)inner(sp)), descriptor.Lifetime);
            }
            return services;
        }
    }
}
