/*
 * Builds an Autofac container, reads the service's name, description and display name from it, and
 * then hands control to Topshelf, which hosts OcrServiceControl as a Windows service. The
 * container has to be built before HostFactory.Run, because the configuration lambda needs
 * ServiceSettings and needs the container for constructing the service. Topshelf calls Start and
 * Stop on the single OcrServiceControl instance, and all other dependencies come from the
 * registrations in BuildContainer.
 */
using Autofac;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Infrastructure;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;
using Alvedor.bnNETServiceBasics.Extensions;
using Topshelf;
using Topshelf.Autofac;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService
{
   public class Program
   {
      /// <summary>
      /// Passed to Topshelf's recovery options as a delay in minutes, so with 0 the service is
      /// restarted right after a failure.
      /// </summary>
      private const int RestartDelayInMinutes = 0;

      public static void Main()
      {
         IContainer container = BuildContainer();

         // Resolving ServiceSettings runs its constructor, which reads the three service texts
         // from appSettings before the host is configured.
         var serviceSettings = container.Resolve<ServiceSettings>();

         HostFactory.Run(cfg =>
         {
            cfg.UseNLog();
            cfg.UseAutofacContainer(container);
            cfg.Service<OcrServiceControl>(
               srv =>
               {
                  srv.ConstructUsingAutofacContainer();

                  srv.WhenStarted((s, c) => s.Start(c));
                  srv.WhenStopped((s, c) => s.Stop(c));
               });
            cfg.RunAsLocalSystem();

            // The service is set to delayed automatic start rather than immediate start at boot.
            cfg.StartAutomaticallyDelayed();

            cfg.EnableServiceRecovery(opt => opt.RestartService(RestartDelayInMinutes));

            cfg.SetDescription(serviceSettings.ServiceDescription);
            cfg.SetDisplayName(serviceSettings.ServiceDisplayName);
            cfg.SetServiceName(serviceSettings.ServiceName);
            cfg.EnableShutdown();
         });
      }

      private static IContainer BuildContainer()
      {
         var builder = new ContainerBuilder();

         // SingleInstance means the host gets the same OcrServiceControl for Start and Stop, and
         // the settings classes read their configuration only once.
         builder.RegisterType<OcrServiceControl>().SingleInstance();
         builder.RegisterType<ImportSettings>().SingleInstance();
         builder.RegisterType<ServiceSettings>().SingleInstance();

         // With AsImplementedInterfaces, OcrJobFactory can be resolved only through its
         // interfaces, not as its concrete type.
         builder.RegisterType<OcrJobFactory>().AsImplementedInterfaces();
         // Registered without a lifetime, so each resolve creates a new OcrJob.
         builder.RegisterType<OcrJob>();

         builder.RegisterType<Services.GrunddatAdapter>();
         builder.RegisterType<Services.TextErkennungService>();
         builder.RegisterType<Services.KeilServiceAdapter>();
         builder.RegisterType<Services.ArchivDatabaseAdapter>();
         builder.RegisterType<Services.SqlConnectionService>();
         builder.RegisterType<Services.KeilOcrAnalyzer>();
         builder.RegisterType<Services.OcrRecognizer>();

         builder.RegisterType<Wrapper.Archiv.ArchivLuceneAdapterWrapper>();
         builder.RegisterType<Wrapper.Archiv.ArchivSrvSettingsWrapper>();
         builder.RegisterType<Wrapper.Archiv.ArchivWrapper>();

         // This is the same appSettings key that ImportSettings reads for its BnWinDirectory
         // property.
         builder.RegisterBnWinPathConfig("BnWinDirectory");
         builder.RegisterType<Alvedor.bnNETServiceBasics.Wrapper.Basics.clsBnNetGrdSrv>()
            .InstancePerLifetimeScope();

         builder.RegisterServiceConsoleDependencies();
         builder.RegisterUpdaterDependencies();

         builder.RegisterBasicAlvedorServiceInternals(TextKonstanten.ProgramName);

         return builder.Build();
      }
   }
}
