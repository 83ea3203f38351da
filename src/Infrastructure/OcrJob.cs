/*
 * Runs one OCR pass per Quartz trigger, outside a fixed nightly window. It first records a
 * liveness entry through GrunddatAdapter, then lets TextErkennungService process the archives.
 * TerminateAfterJob carries that service's report of whether an inactive archive was handled, and
 * OcrJobFactory.ReturnJob reads it to decide whether to end the process.
 */
using System;
using System.Threading.Tasks;
using Autofac;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using ALVEDOR.Logging;
using ALVEDOR.Serverdienste.bnNetArchivOcrService.Services;
using Quartz;

namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Infrastructure
{
    /// <summary>
    /// Quartz does not start a second execution of this job while one with the same job key is
    /// still running.
    /// </summary>
    [DisallowConcurrentExecution]
    internal class OcrJob : IAlvedorJob
    {
        private readonly ILogger _logger;
        private readonly TextErkennungService _textErkennungService;
        private readonly GrunddatAdapter _grunddatAdapter;

        public ILifetimeScope LifetimeScope { get; set; }

        public OcrJob(ILogger logger, GrunddatAdapter grunddatAdapter, TextErkennungService textErkennungService)
        {
            _logger = logger;
            _grunddatAdapter = grunddatAdapter;
            _textErkennungService = textErkennungService;
        }

        public bool TerminateAfterJob { get; private set; }

        public Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(OcrJob)}.{nameof(Execute)}({context})");
            // Between 00:00 and 03:59 on the last Sunday of October, as found by
            // GetLastWeekdayOfMonth, the job returns at once, with no archive work and no liveness
            // entry.
            var isLastSunday = (DateTime.Today.Month == 10) && (DateTime.Today.Date == DateTime.Today.GetLastWeekdayOfMonth(DayOfWeek.Sunday).Date);
            var isInGracePeriod = isLastSunday && (DateTime.Now.Hour >= 0 && DateTime.Now.Hour < 4);
            if (isInGracePeriod)
                return Task.CompletedTask;
            try
            {
                _logger.LogDebug("Protokolliere Aktivität des Dienstes");
                _grunddatAdapter.LogIsAlive();
                _logger.LogDebug("Verarbeite Archive");
                _textErkennungService.VerarbeiteArchive();
                TerminateAfterJob = _textErkennungService.InaktivesArchivVerarbeitet;

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                if (e.InnerException != null) _logger.LogError(e.InnerException, "Innerexception: " + e.InnerException.Message);
                // Failures reach the scheduler as a faulted task rather than a thrown exception,
                // and TerminateAfterJob keeps whatever value it had before.
                return Task.FromException(e);
            }
        }
    }
}
