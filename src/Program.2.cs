using Autofac;
using ALVEDOR.Logging.Contracts;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;
using Alvedor.bnNETServiceBasics.Extensions;
using Topshelf;
using Topshelf.Autofac;
using Topshelf.NLog;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
    public class Program
    {
        private const int RestartDelayInMinutes = 0;

        public static void Main()
        {
            var container = BuildContainer();

            // The container is built before HostFactory.Run because the service name, display name
            // and description come from ServiceSettings, which is resolved from the container.
            var serviceSettings = container.Resolve<ServiceSettings>();

            HostFactory.Run(
                cfg =>
                {
                    cfg.UseNLog();
                    cfg.UseAutofacContainer(container);
                    // OcrServiceControl is registered as a single instance, so Start and Stop are
                    // called on the same object.
                    cfg.Service<Infrastructure.OcrServiceControl>(
                        srv =>
                        {
                            srv.ConstructUsingAutofacContainer();
                            srv.WhenStarted((s, c) => s.Start(c));
                            srv.WhenStopped((s, c) => s.Stop(c));
                        });
                    cfg.RunAsLocalSystem();
                    cfg.StartAutomaticallyDelayed();
                    // With a delay of zero minutes, the service is restarted straight away when it
                    // fails.
                    cfg.EnableServiceRecovery(opt => opt.RestartService(RestartDelayInMinutes));

                    cfg.SetDescription(serviceSettings.ServiceDescription);
                    cfg.SetDisplayName(serviceSettings.ServiceDisplayName);
                    cfg.SetServiceName(serviceSettings.ServiceName);
                    cfg.EnableShutdown();
                });
        }

        /// <summary>
        /// Registers the service types and the archive wrappers. Those that have no lifetime set
        /// get a new instance on each resolve.
        /// </summary>
        private static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<Infrastructure.OcrServiceControl>().SingleInstance();
            builder.RegisterType<ImportSettings>().SingleInstance();
            builder.RegisterType<ServiceSettings>().SingleInstance();
            builder.RegisterType<Infrastructure.OcrJobFactory>().AsImplementedInterfaces();
            builder.RegisterType<Infrastructure.OcrJob>();
            builder.RegisterType<GrunddatAdapter>();
            builder.RegisterType<TextErkennungService>();
            builder.RegisterType<KeilServiceAdapter>();
            builder.RegisterType<ArchivDatabaseAdapter>();
            builder.RegisterType<SqlConnectionService>();
            builder.RegisterType<KeilOcrAnalyzer>();
            builder.RegisterType<OcrRecognizer>();


            builder.RegisterType<Wrapper.Archiv.ArchivLuceneAdapterWrapper>();
            builder.RegisterType<Wrapper.Archiv.ArchivSrvSettingsWrapper>();
            builder.RegisterType<Wrapper.Archiv.ArchivWrapper>();

            builder.RegisterBnWinPathConfig("BnWinDirectory");
            builder.RegisterType<Alvedor.bnNETServiceBasics.Wrapper.Basics.clsBnNetGrdSrv>()
                   .InstancePerLifetimeScope();
            builder.RegisterServiceConsoleDependencies();
            builder.RegisterUpdaterDependencies();
            // The name passed here is used when registering the basic service internals.
            builder.RegisterBasicAlvedorServiceInternals("AlvedorOcrErkennung");
            return builder.Build();
        }
    }
}
