// Stand-in for the container registrations of the maker's library Alvedor.bnNETServiceBasics,
// which is not available here.
using System.Configuration;
using Autofac;
using Alvedor.bnNETServiceBasics.Infrastructure;
using Alvedor.bnNETServiceBasics.Logging.Contracts;
using Alvedor.bnNETServiceBasics.Wrapper.BaseClasses;
using Alvedor.bnNETServiceBasics.Wrapper.Basics;

namespace Alvedor.bnNETServiceBasics.Extensions
{
    public static class ContainerBuilderExtensions
    {
        public static ContainerBuilder RegisterBasicAlvedorServiceInternals(this ContainerBuilder builder, string serviceName)
        {
            builder.Register(c => new ServiceBasicsLogger(serviceName))
                .As<ALVEDOR.Logging.ILogger>().As<IServiceBasicsLogger>().SingleInstance();
            builder.RegisterType<BasicsWrapper>();
            return builder;
        }

        /// <summary>
        /// The installation directory is read from the app settings under the given key; a missing
        /// key leaves it null, for the service's own settings to report.
        /// </summary>
        public static ContainerBuilder RegisterBnWinPathConfig(this ContainerBuilder builder, string appSettingsKey)
        {
            var path = ConfigurationManager.AppSettings[appSettingsKey];
            BnWinWrapper.InstallationDirectory = path == null || path.EndsWith("\\") ? path : path + "\\";
            return builder;
        }

        public static ContainerBuilder RegisterUpdaterDependencies(this ContainerBuilder builder)
        {
            builder.RegisterType<UpdateServiceControl>();
            builder.RegisterType<UpdateJob>();
            return builder;
        }

        public static ContainerBuilder RegisterServiceConsoleDependencies(this ContainerBuilder builder)
        {
            builder.RegisterType<ServiceConsoleDataServiceControl>();
            builder.RegisterType<ServiceConsoleDataJob>();
            return builder;
        }
    }
}
