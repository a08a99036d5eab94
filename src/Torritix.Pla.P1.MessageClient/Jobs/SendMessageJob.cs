/*
 * Runs as a Quartz job that sends the stored events in batches. It rebuilds a
 * MessageClientConfiguration from the string entries of the job's data map and passes it, with the
 * folder path, the batch size and the decryption helper, to MessageHelper.SendBatchEvents.
 * DisallowConcurrentExecution stops Quartz from starting a second run of the same job while one is
 * still going.
 */
using Quartz;
using System;
using System.Threading.Tasks;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Sends the queued events in batches (store and forward) with the configuration that QueueMessageClient put in the job data.
    /// </summary>
    [DisallowConcurrentExecution]
    internal class SendMessageJob : IJob
    {
        Task IJob.Execute(IJobExecutionContext context)
        {
            string command = "Send Message Job";

            try
            {
                var dataMap = context.JobDetail.JobDataMap;
                var folderPath = dataMap.GetString(DeviceProfileJob.Key_Folder_Path);

                // Timeout and the batch size arrive as strings and go through int.Parse. A value
                // that cannot be parsed throws before anything is sent, and only the general catch
                // below logs it.
                var configuration = new MessageClientConfiguration
                {
                    ApiKey = dataMap.GetString(DeviceProfileJob.Key_Config_ApiKey),
                    SecretKey = dataMap.GetString("config-SecretKey"),
                    Timeout = int.Parse(dataMap.GetString("config-Timeout")),
                    WebSvcEndPoint = dataMap.GetString("config-WebSvcEndPoint"),
                    ApplicationVersion = dataMap.GetString("config-AppVersion"),
                    UserProxy = dataMap.Get("config-Proxy") as ProxySettings,
                    FolderPath = folderPath
                };

                MessageHelper.SendBatchEvents(configuration, folderPath, int.Parse(dataMap.GetString("setting-Batch-Size")),
                                              dataMap.Get("config-DecryptionCallback") as DecryptionHelper);
            }
            catch (Exception ex) when (ex is FolderPathException || ex is ProxySettingException || ex is ServicePolicyException
                                       || ex.Data[SettingHelper.GetOfflineExceptionName()] != null)
            {
                SDKLogger.Error(command, ex);
                // The exception filter picks these kinds, plus any exception carrying the Data
                // entry named by SettingHelper.GetOfflineExceptionName, before either catch runs.
                // Wrapping them in JobExecutionException reports the failed run to Quartz.
                throw new JobExecutionException(ex);
            }
            catch (Exception ex)
            {
                // Every other failure is only logged. The method still returns a completed task,
                // so Quartz sees a normal run.
                SDKLogger.Error(command, ex);
            }

            return Task.CompletedTask;
        }
    }
}
