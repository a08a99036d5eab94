/*
 * Listens to Quartz job runs, logs each stage through SDKLogger and passes outcomes on to
 * subscribers through events. A failed job raises Exception_Reached with its exception. A
 * successful run of the job named "refreshProfile" raises Reload_Profile with the
 * "setting-FolderPath" value from that job's data map. Both events are started with BeginInvoke,
 * and every callback returns a completed task, so the scheduler never waits on subscribers.
 */
using Torritix.Pla.P1.MessageClient.Exceptions;
using Quartz;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    internal class JobListener : IJobListener
    {
        /// <summary>
        /// The fixed name under which Quartz registers this listener.
        /// </summary>
        public string Name => "JobListener";

        public event ExceptionReachedEventHandler Exception_Reached;
        public event ReloadInMemoryProfiles Reload_Profile;
        public delegate void ExceptionReachedEventHandler(object sender, ExceptionReachedEventArgs e);

        public delegate void ReloadInMemoryEndPoint(string path);
        public delegate void ReloadInMemoryProfiles(string path);

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct)
        {
            SDKLogger.Info($"Job Vetoed: {context.JobDetail.Key}");
            return Task.CompletedTask;
        }

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct)
        {
            SDKLogger.Info($"Job To Be Executed: {context.JobDetail.Key}");
            return Task.CompletedTask;
        }

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken ct)
        {
            // The data map is only used on the success path, for the refreshProfile folder path.
            var jobmap = context.JobDetail.JobDataMap;

            if (jobException!=null)
            {
                SDKLogger.Info($"Job Exception: {context.JobDetail.Key} -> {jobException.Message}");

                var eargs = new ExceptionReachedEventArgs(jobException);
                // A null-conditional call, so nothing happens when there are no subscribers.
                // BeginInvoke is passed no callback, so its result is never collected.
                Exception_Reached?.BeginInvoke(this, eargs, null, null);
            }
            else
            {
               
                SDKLogger.Info($"Job Was Executed: {context.JobDetail.Key}");
                // Matches only the job's key name, not its group, so any job named
                // "refreshProfile" triggers a profile reload.
                if (context.JobDetail.Key.Name == "refreshProfile")
                {
                    Reload_Profile?.BeginInvoke(jobmap.GetString("setting-FolderPath"), null, null);
                    SDKLogger.Info("In Memory device profile job Was Executed");

                }

            }

            return Task.CompletedTask;

        }


    }


}
