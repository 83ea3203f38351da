/*
 * Runs the service's work on a Quartz scheduler under Topshelf. Start creates the scheduler and
 * gives it the injected job factory. It schedules OcrJob, adds the jobs of the update and
 * console-output controls, and starts the scheduler only after all of them are registered. Stop
 * shuts that same scheduler down, so it relies on Start having run first.
 */
using System;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Settings;
using ALVEDOR.Logging;
using Alvedor.bnNETServiceBasics.Infrastructure;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Topshelf;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Infrastructure
{
    internal class OcrServiceControl : ServiceControl
    {
        private readonly ILogger _logger;
        private readonly IJobFactory _jobFactory;
        private readonly ServiceSettings _serviceSettings;
        private IScheduler _sched;

        private readonly UpdateServiceControl _updateServiceControl;
        private readonly ServiceConsoleDataServiceControl _serviceConsoleDataServiceControl;

        public OcrServiceControl(ILogger logger, IJobFactory jobFactory, ServiceSettings serviceSettings,
            UpdateServiceControl updateServiceControl, ServiceConsoleDataServiceControl serviceConsoleDataServiceControl)
        {
            _logger = logger;
            _jobFactory = jobFactory;
            _serviceSettings = serviceSettings;
            _updateServiceControl = updateServiceControl;
            _serviceConsoleDataServiceControl = serviceConsoleDataServiceControl;
        }

        public bool Start(HostControl hostControl)
        {
            _logger.LogTrace($"{nameof(OcrServiceControl)}.{nameof(Start)}({hostControl})");
            _logger.LogInfo($"{_serviceSettings.ServiceName} wird gestartet...");

            _sched = new StdSchedulerFactory().GetScheduler().Result;
            // This is set before any job is scheduled or run, so OcrJob instances are created by
            // the injected factory.
            _sched.JobFactory = _jobFactory;
            var job = JobBuilder.Create<OcrJob>()
              .WithIdentity("OcrJob", TextKonstanten.ProgramName)
              .Build();

            // The first run is 5 seconds after Start, then every 10 minutes without end: a start
            // at 08:00:00 runs at 08:00:05, 08:10:05 and so on.
            var trigger = TriggerBuilder.Create()
              .StartAt(DateTimeOffset.Now.AddSeconds(5))
              .WithSimpleSchedule(x => x
                      .WithIntervalInMinutes(10)
                      .RepeatForever())
                  .Build();

            _sched.ScheduleJob(job, trigger);

            // This blocks until the update job is scheduled, so it is in place before the
            // scheduler starts.
            _updateServiceControl.ScheduleAsync(_sched, TextKonstanten.ProgramName).GetAwaiter().GetResult();

            // Serverausgabe
            _serviceConsoleDataServiceControl.Schedule(_sched, TextKonstanten.ProgramName);

            _sched.Start();

            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            _logger.LogTrace($"{nameof(OcrServiceControl)}.{nameof(Stop)}({hostControl})");
            _logger.LogInfo($"{_serviceSettings.ServiceName} wird beendet...");

            // Shutdown(true) waits for running jobs to finish, and blocking on it keeps Stop from
            // returning before they do.
            _sched.Shutdown(true).GetAwaiter().GetResult();

            return true;
        }
    }
}
