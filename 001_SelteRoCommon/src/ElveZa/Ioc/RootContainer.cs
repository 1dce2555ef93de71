using System;
using System.Collections.Generic;

namespace ElveZa.Ioc
{
    public interface IServiceResolver
    {
        /// <summary>
        /// The service registered for T; when none is, null, or an exception when required.
        /// </summary>
        T Resolve<T>(bool required = true);
    }

    public static class RootContainer
    {
        public static Func<IServiceResolver> ServiceResolver { get; } = () => DefaultServiceResolver.Instance;
    }

    /// <summary>
    /// Hands out the project's own implementation of each service, one instance per service.
    /// </summary>
    internal class DefaultServiceResolver : IServiceResolver
    {
        public static readonly DefaultServiceResolver Instance = new DefaultServiceResolver();

        private readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

        private DefaultServiceResolver()
        {
            foreach (var registration in ServiceRegistrations.Defaults())
                services[registration.Key] = new Lazy<object>(registration.Value);
        }

        public T Resolve<T>(bool required = true)
        {
            var service = services.TryGetValue(typeof(T), out var lazy) ? lazy.Value : null;
            if (service == null && required)
                throw new InvalidOperationException("No service is registered for " + typeof(T).FullName + ".");
            return (T) service;
        }
    }
}
