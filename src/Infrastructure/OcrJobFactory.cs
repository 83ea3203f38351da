/*
 * Creates each Quartz job in its own Autofac child lifetime scope and ends that scope when the job
 * comes back. NewJob hands the scope to the job through IAlvedorJob.LifetimeScope. ReturnJob
 * disposes that scope, then exits the process with code 10 when an OcrJob reports
 * TerminateAfterJob.
 */
using System;
using Autofac;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using ALVEDOR.Logging;
using Quartz;
using Quartz.Spi;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Infrastructure
{
    internal class OcrJobFactory : IJobFactory
    {
        private readonly ILogger _logger;
        private readonly ILifetimeScope _scope;

        public OcrJobFactory(ILogger logger, ILifetimeScope scope)
        {
            _logger = logger;
            _scope = scope;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            _logger.LogTrace($"{nameof(OcrJobFactory)}.{nameof(NewJob)}({bundle}, {scheduler})");
            // Every job gets a fresh child scope, so the services it resolves live only as long as
            // that job, and the job object holds the scope until ReturnJob.
            var childLifetimeScope = _scope.BeginLifetimeScope();
            var jobtype = bundle.JobDetail.JobType;
            _logger.LogInfo($"Neuer Job \"{jobtype}\" gestartet:");
            try
            {
                if (childLifetimeScope.TryResolve(jobtype, out var requestedJob))
                {
                    // A resolved type that does not implement IAlvedorJob throws
                    // InvalidCastException here, which the catch below handles like a failed
                    // resolution.
                    var job = (IAlvedorJob)requestedJob;
                    job.LifetimeScope = childLifetimeScope;
                    return job;
                }
                throw new InvalidOperationException(
                    $"Angeforderter Job-Typ \"{jobtype}\" konnte nicht aufgelöst werden.");
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                // Rethrown after logging, so the scheduler sees the failure; the child scope and
                // what it resolved are disposed first, as no ReturnJob follows.
                childLifetimeScope.Dispose();
                throw;
            }
        }

        public void ReturnJob(IJob job)
        {
            _logger.LogTrace($"{nameof(OcrJobFactory)}.{nameof(ReturnJob)}({job})");
            var needRestart = false;
            _logger.LogInfo($"Job \"{job.GetType()}\" wurde beendet.");
            if (job is OcrJob ocrJob)
                needRestart = ocrJob.TerminateAfterJob;
            // The scope is disposed before a possible Environment.Exit, so the job's services are
            // released even when the process ends right after.
            if (job is IAlvedorJob alvedorJob)
                alvedorJob.LifetimeScope.Dispose();
            if (needRestart)
            {
                _logger.LogWarning("Es wurde ein inaktives Archiv angesprochen. Der Dienst wird beendet und startet neu.");
                Environment.Exit(10);
            }
        }
    }
}
