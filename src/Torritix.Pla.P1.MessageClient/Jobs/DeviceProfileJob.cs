/*
 * Quartz job that refreshes the device profile, passing the folder path and API key stored in its
 * job data map to MessageHelper.RefreshDeviceProfile.
 */
using Quartz;
using System;
using System.Threading.Tasks;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Quartz saves the job data map after each run and never runs two instances of this job
    /// definition at once.
    /// </summary>
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    internal class DeviceProfileJob : IJob
    {
        public const string Key_Folder_Path = "setting-FolderPath";
        public const string Key_Config_ApiKey = "config-ApiKey";
        /// <summary>
        /// A FolderPathException is logged and rethrown to the scheduler; any other exception is
        /// logged and the job completes normally.
        /// </summary>
        Task IJob.Execute(IJobExecutionContext context)
        {
            string command = "Profile Job Setup";

            try
            {
                var dataMap = context.JobDetail.JobDataMap;

                var folderPath = dataMap.GetString(DeviceProfileJob.Key_Folder_Path);
                var apiKey = dataMap.GetString(DeviceProfileJob.Key_Config_ApiKey);

                MessageHelper.RefreshDeviceProfile(folderPath, apiKey);
            }
            catch (Exceptions.FolderPathException fex)
            {
                SDKLogger.Error(command, fex);
                throw;
            }
            catch (Exception ex)
            {
                SDKLogger.Error(command, ex);
            }

            return Task.CompletedTask;
        }
    }
}
