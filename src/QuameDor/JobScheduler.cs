/*
 * Wraps a Quartz scheduler so callers can run async delegates on cron schedules and manage them by
 * a string id. CreateJob stores the delegate in a static dictionary under a new GUID. It then
 * schedules a job and a trigger that both use that GUID as their identity, and also puts the GUID
 * in the trigger's data. When the trigger fires, Quartz constructs AsyncJob itself, which reads
 * the GUID back and runs the stored delegate. StartAsync must finish before any other call, since
 * each of them uses the scheduler it sets.
 */
using Quartz;
using Quartz.Impl;
using System.Collections.Concurrent;

namespace QuameDor
{
    public class JobScheduler
    {
        private IScheduler scheduler;

        private readonly string _moduleName = nameof(JobScheduler);
        private readonly string _schedulerGroup = nameof(JobScheduler);

        /// <summary>
        /// Stores the actual async actions to run for each job.
        /// </summary>
        private static class TaskStore
        {
            /// <summary>
            /// The dictionary is static, so the delegates are shared by every JobScheduler
            /// instance; entries are keyed by the id that CreateJob returns.
            /// </summary>
            public static readonly ConcurrentDictionary<string, Func<Task>> Jobs = new();
        }

        /// <summary>
        /// Internal job class — delegates actual work to a registered lambda.
        /// </summary>
        private class AsyncJob : IJob
        {
            public static readonly string JobKey = "AsyncJob";

            public async Task Execute(IJobExecutionContext context)
            {
                // The job detail carries no data, so the id can only come from the trigger's data
                // through the merged map.
                var jobId = (string)context.MergedJobDataMap[JobKey];
                if (!string.IsNullOrEmpty(jobId) && TaskStore.Jobs.TryGetValue(jobId, out var task))
                {
                    await task();
                }
                else
                {
                    throw new Exception($"Job with ID '{jobId}' not found in TaskStore.");
                }
            }
        }

        public static async Task<JobScheduler> StartAsync()
        {
            var jobScheduler = new JobScheduler();

            jobScheduler.scheduler = await new StdSchedulerFactory().GetScheduler();
            await jobScheduler.scheduler.Start();

            return jobScheduler;
        }

        public async Task StopAsync()
        {
            // After this, the field is null, so later calls on this instance fail inside their try
            // blocks and return an empty id or false.
            if (scheduler != null)
            {
                await scheduler.Shutdown();
                scheduler = null;
            }
        }

        public async Task<string> CreateJob(string cronSchedule, Func<Task> taskToRun)
        {
            string jobId = string.Empty;
            try
            {
                jobId = Guid.NewGuid().ToString();
                TaskStore.Jobs[jobId] = taskToRun;

                var trigger = TriggerBuilder.Create()
                    .UsingJobData(AsyncJob.JobKey, jobId)
                    .WithIdentity(jobId, _schedulerGroup)
                    .WithCronSchedule(cronSchedule, x => x.WithMisfireHandlingInstructionFireAndProceed())
                    .Build();

                var jobDetail = JobBuilder.Create<AsyncJob>()
                    .WithIdentity(jobId, _schedulerGroup)
                    .Build();

                await scheduler.ScheduleJob(jobDetail, trigger);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(_moduleName + ": CreateJob failed: " + ex.Message);
                // Empty string means failure; the callback stored above is removed, as no job was
                // scheduled for it.
                TaskStore.Jobs.TryRemove(jobId, out _);
                jobId = string.Empty;
            }

            return jobId;
        }

        public async Task<bool> UpdateJobScheduler(string jobId, string cronSchedule)
        {
            bool succeeded = false;
            try
            {
                // The old trigger is found by the same id and group that CreateJob gave it.
                TriggerKey triggerKey = new TriggerKey(jobId, _schedulerGroup);

                // The replacement trigger must carry the job id in its data again, because
                // AsyncJob reads the id only from there.
                var trigger = TriggerBuilder.Create()
                    .UsingJobData(AsyncJob.JobKey, jobId)
                    .WithIdentity(jobId, _schedulerGroup)
                    .WithCronSchedule(cronSchedule, x => x.WithMisfireHandlingInstructionFireAndProceed())
                    .Build();

                // RescheduleJob returns null when no trigger has this id, so nothing was rescheduled.
                succeeded = await scheduler.RescheduleJob(triggerKey, trigger) != null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(_moduleName + ": UpdateJobScheduler failed: " + ex.Message);
                succeeded = false;
            }

            return succeeded;
        }

        public async Task<bool> RemoveJob(string jobId)
        {
            bool succeeded = false;
            try
            {
                JobKey jobKey = new JobKey(jobId, _schedulerGroup);
                // DeleteJob also removes the job's triggers. Its result is not checked, so an
                // unknown id still returns true.
                await scheduler.DeleteJob(jobKey);

                // Remove async lambda from store
                TaskStore.Jobs.TryRemove(jobId, out _);

                succeeded = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(_moduleName + ": RemoveJob failed: " + ex.Message);
                succeeded = false;
            }

            return succeeded;
        }
    }
}
