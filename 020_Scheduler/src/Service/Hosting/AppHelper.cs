/*
 * Adds shorthand to dependency-injection setup. It can register a singleton so that an interface
 * and its concrete class resolve to one shared instance, replace a registration through a factory,
 * register ready-made configuration objects as singletons, and look those objects up again,
 * getting null if they are absent.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Scheduler.Service.Hosting
{
    public static class AppHelper
    {
        public static IServiceCollection BindSingleton<TService, TImplementation>(this IServiceCollection services)
            where TService : class where TImplementation : class, TService
        {
            // When both type arguments are the same type, nothing is registered and the collection
            // comes back unchanged.
            if (typeof(TService) == typeof(TImplementation))
                return services;

            // Replace removes the first existing registration for TService and adds this one in
            // its place.
            services.Replace(ServiceDescriptor.Singleton<TService, TImplementation>());
            // Resolving the concrete type forwards to the TService registration, so both types
            // yield one instance instead of two separate singletons.
            services.Replace(ServiceDescriptor.Singleton(provider => (TImplementation)provider.GetRequiredService<TService>()));
            return services;
        }

        public static IServiceCollection BindSingleton<TService>(this IServiceCollection services,
            Func<IServiceProvider, TService> implementationFactory) where TService : class
        {
            // Any earlier registration of TService is replaced by the factory.
            services.Replace(ServiceDescriptor.Singleton(implementationFactory));
            return services;
        }


        public static IServiceCollection Config<T>(this IServiceCollection services, T config)
            where T : class
        {
            // This adds rather than replaces. If T is registered more than once, GetService
            // returns the most recent registration.
            services.AddSingleton(config);
            return services;
        }

        public static IServiceCollection Config<T>(this IServiceCollection services,
            Func<IServiceCollection, T> func)
            where T : class
        {
            // The factory runs immediately, against the collection as it stands at this point of
            // setup.
            services.AddSingleton(func(services));
            return services;
        }

        public static T GetConfig<T>(this IServiceProvider provider) where T : class
        {
            // GetService returns null when T has not been registered.
            return provider.GetService<T>();
        }
    }
}
