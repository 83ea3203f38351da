// Stand-in for the package Topshelf.Autofac, which NuGet does not serve here: the host keeps the
// container, and the service is resolved from it.
using Autofac;
using Topshelf.HostConfigurators;
using Topshelf.ServiceConfigurators;

namespace Topshelf.Autofac
{
    public static class AutofacExtensions
    {
        private static ILifetimeScope _lifetimeScope;

        public static HostConfigurator UseAutofacContainer(this HostConfigurator configurator, ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
            return configurator;
        }

        public static ServiceConfigurator<T> ConstructUsingAutofacContainer<T>(this ServiceConfigurator<T> configurator)
            where T : class
        {
            configurator.ConstructUsing(settings => _lifetimeScope.Resolve<T>());
            return configurator;
        }
    }
}
