using System;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;

namespace Core.Framework.Util.Common
{
    public interface ITimerJob
    {
        void Execute(IJobExecutionContext context);
    }

    /// <summary>
    /// 定时任务: schedules a job on the started Quartz scheduler.
    /// </summary>
    public class TimerJob
    {
        /// <summary>
        /// T is resolved from ProviderOfServices at each run; two runs never overlap.
        /// </summary>
        public void RegisterDisallowConcurrent<T>(DateTime startAt, Action<SimpleScheduleBuilder> schedule) where T : ITimerJob
        {
            var scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            scheduler.Start().Wait();
            var job = JobBuilder.Create<DisallowConcurrentJob<T>>().Build();
            var trigger = TriggerBuilder.Create().StartAt(startAt).WithSimpleSchedule(schedule).Build();
            scheduler.ScheduleJob(job, trigger).Wait();
        }
    }

    [DisallowConcurrentExecution]
    public class DisallowConcurrentJob<T> : IJob where T : ITimerJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            ProviderOfServices.GetService<T>().Execute(context);
            return Task.CompletedTask;
        }
    }
}
