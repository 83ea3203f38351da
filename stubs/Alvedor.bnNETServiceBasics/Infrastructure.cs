// Stand-in for the job infrastructure of the maker's library Alvedor.bnNETServiceBasics, which is
// not available here. There is no update source and no service console here: the update job logs
// the running version, the console job logs the scheduler's jobs with their next run.
using System.Reflection;
using System.Threading.Tasks;
using ALVEDOR.Logging;
using Autofac;
using Alvedor.bnNETServiceBasics.Infrastructure.Contracts;
using Quartz;
using Quartz.Impl.Matchers;

namespace Alvedor.bnNETServiceBasics.Infrastructure.Contracts
{
    public interface IAlvedorJob : IJob
    {
        ILifetimeScope LifetimeScope { get; set; }
    }
}

namespace Alvedor.bnNETServiceBasics.Infrastructure
{
    public class UpdateServiceControl
    {
        public Task ScheduleAsync(IScheduler scheduler, string group)
        {
            var job = JobBuilder.Create<UpdateJob>().WithIdentity("UpdateJob", group).Build();
            var trigger = TriggerBuilder.Create()
                .StartNow()
                .WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever())
                .Build();
            return scheduler.ScheduleJob(job, trigger);
        }
    }

    [DisallowConcurrentExecution]
    public class UpdateJob : IAlvedorJob
    {
        private readonly ILogger _logger;

        public UpdateJob(ILogger logger)
        {
            _logger = logger;
        }

        public ILifetimeScope LifetimeScope { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(UpdateJob)}.{nameof(Execute)}({context})");
            _logger.LogInfo($"Version {Assembly.GetEntryAssembly()?.GetName().Version}: keine Update-Quelle vorhanden.");
            return Task.CompletedTask;
        }
    }

    public class ServiceConsoleDataServiceControl
    {
        public void Schedule(IScheduler scheduler, string group)
        {
            var job = JobBuilder.Create<ServiceConsoleDataJob>().WithIdentity("ServiceConsoleDataJob", group).Build();
            var trigger = TriggerBuilder.Create()
                .StartNow()
                .WithSimpleSchedule(x => x.WithIntervalInMinutes(5).RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }
    }

    [DisallowConcurrentExecution]
    public class ServiceConsoleDataJob : IAlvedorJob
    {
        private readonly ILogger _logger;

        public ServiceConsoleDataJob(ILogger logger)
        {
            _logger = logger;
        }

        public ILifetimeScope LifetimeScope { get; set; }

        public async Task Execute(IJobExecutionContext context)
        {
            _logger.LogTrace($"{nameof(ServiceConsoleDataJob)}.{nameof(Execute)}({context})");
            foreach (var jobKey in await context.Scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()))
            {
                foreach (var trigger in await context.Scheduler.GetTriggersOfJob(jobKey))
                    _logger.LogInfo($"Job \"{jobKey}\": nächste Ausführung {trigger.GetNextFireTimeUtc()?.LocalDateTime}");
            }
        }
    }
}
