/*
 * Wraps the SDK's event logging in one shared instance per process. Callers pass a tag and a
 * value, and the client builds an event JSON. It then wraps the JSON with the cached device and
 * application profiles, sends it straight away to an endpoint, and, if the send fails, hands it to
 * MessageHelper to queue under the configured folder. Profile and endpoint data are read from
 * files under that folder, rebuilt or fetched when they are missing or expired, and cached in
 * fields that each have their own lock. A one-shot timer started by ScheduleStart creates a Quartz
 * scheduler that runs a send job and a profile-refresh job on repeating triggers. Selected
 * failures reach subscribers through ExceptionEvent on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Torritix.Pla.P1.Common.Dto;
using System.Timers;
using System.IO;
using Torritix.Pla.P1.Common;
using Newtonsoft.Json;
using Torritix.Pla.P1.MessageClient.Exceptions;
using System.Reflection;
using System.Globalization;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Sealed, with private constructors, so instances come only from GetInstance; ScheduleStop,
    /// Dispose and Clear release the scheduler and the shared instance.
    /// </summary>
    public sealed class QueueMessageClient : IDisposable
    {
        #region Constants

        /// <summary>
        /// Guards the creation of the static _instance in GetInstance so that two threads racing on
        /// the first call build only one client.
        /// </summary>
        private static object _instanceLock = new object();
        /// <summary>
        /// Serializes LoadProfiles so that concurrent sends and the profile-reload callback do not
        /// read, rebuild or assign _profile and _applicationProfile at the same time.
        /// </summary>
        private static object _profileLock = new Object();

        /// <summary>
        /// Serializes LoadEndPointInfo so that the endpoint file is read, compared and rewritten by
        /// one thread at a time.
        /// </summary>
        private static object _endPointLock = new Object();
        #endregion

        #region Private Members

        /// <summary>
        /// Held from construction until Clear; its FolderPath has already been rewritten by
        /// SettingHelper.GetFolderPath in the constructor.
        /// </summary>
        internal MessageClientConfiguration _configuration;
        /// <summary>
        /// Device profile loaded or rebuilt by LoadProfiles; SendEvent needs its Device when it
        /// builds the outgoing message and needs the whole profile when it fetches a fresh
        /// endpoint.
        /// </summary>
        private Profile _profile;
        /// <summary>
        /// Built once on the first successful LoadProfiles and then kept, so later reloads refresh
        /// only _profile and leave this value as it is.
        /// </summary>
        private ApplicationProfile _applicationProfile;
        /// <summary>
        /// Cached endpoint data; SendEvent reloads it whenever it is null or reports HasExpired.
        /// </summary>
        private EndPointInfo _eventhubinfo;
        /// <summary>
        /// Caller-supplied transform applied to string values before validation, and passed wrapped
        /// in DecryptionHelper to message building and to the send job; it may be null.
        /// </summary>
        private Func<string, string> _decryptionCallback;


        /// <summary>
        /// The single shared client; Dispose and Clear set it to null so that the next GetInstance
        /// call constructs a new one.
        /// </summary>
        internal static QueueMessageClient _instance;
        private IScheduler _scheduler;
        /// <summary>
        /// One-shot timer that delays scheduler creation; a non-null value makes ScheduleStart do
        /// nothing until ScheduleStop clears it.
        /// </summary>
        private System.Timers.Timer _startTimer;
        /// <summary>
        /// Key of the send job, recorded once the job has been scheduled and cleared by
        /// ScheduleStop.
        /// </summary>
        private JobKey _sendJobKey;

        #endregion
        #region Properties

        public MessageClientConfiguration Configuration
        {
            get { return _configuration; }
            private set {  _configuration = value; }
        }
        public EndPointInfo EventHubInfo
        {
            get { return _eventhubinfo; }
            private set { _eventhubinfo = value; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by ExceptionReached for folder-path, service-policy and proxy failures in
        /// SendEvent, for folder-path failures during delayed start, and for exceptions reported by
        /// the job listener.
        /// </summary>
        public event ExceptionEventHandler ExceptionEvent;

        public delegate void ExceptionEventHandler (object sender, ExceptionReachedEventArgs e);

        #endregion

        #region Constructor

        private QueueMessageClient()
        {
            
        }

        /// <summary>
        /// Stores the callback as given, null included; the configuration object is the caller's
        /// own, so rewriting its FolderPath here changes that object too.
        /// </summary>
        private QueueMessageClient(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            _configuration = configuration;
            _decryptionCallback = decryptionCallback;
            
            // Replaces the configured folder with the resolved path from SettingHelper, so later
            // code can use Configuration.FolderPath directly, for example in QueueEvent.
            configuration.FolderPath = SettingHelper.GetFolderPath(configuration.FolderPath);
        }
        
        #endregion

        #region Public Methods

        /// <summary>
        /// Checks the configuration on every call, but only the first valid call creates the
        /// instance. Later calls return the existing client and leave their configuration and
        /// callback unused. An invalid configuration throws even when an instance already exists.
        /// </summary>
        public static QueueMessageClient GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            if (configuration.IsValidConfiguration)
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops a second thread that waited on the lock from building
                // another client.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            // The logger is configured only here, so it takes its settings from
                            // the configuration that created the instance.
                            SDKLogger.ConfigureLogger(configuration);
                            _instance = new QueueMessageClient(configuration, decryptionCallback);
                        }
                    }
                }
                return _instance;
            }
            else
            {
                throw new ArgumentException("Configration is invalid. Please provide all the required configuration");
            }
        }


        /// <summary>
        /// Starting twice does nothing until ScheduleStop clears _startTimer. The scheduler itself
        /// is created later, on the timer's Elapsed event, which runs on a thread-pool thread and
        /// not on the caller's thread.
        /// </summary>
        public void ScheduleStart()
        {
            if(_startTimer == null)
            {
                // AutoReset false makes the timer fire once; the delay comes from settings in
                // seconds and is converted to the milliseconds the timer expects, for example 30
                // seconds becomes 30000.
                _startTimer = new System.Timers.Timer()
                {
                    AutoReset = false,
                    Enabled = true,
                    Interval = SettingHelper.GetDelayedStartTimeInSeconds() * 1000,

                };
                _startTimer.Elapsed += startTimer_Elapsed;
                _startTimer.Start();
            }
        }

        /// <summary>
        /// Builds and starts the Quartz scheduler once the start delay has passed. If a scheduler
        /// exists and is still running, this does nothing, so a repeated firing cannot add the same
        /// job keys twice.
        /// </summary>
        private void startTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _startTimer.Stop();
                if (_scheduler == null || _scheduler.IsShutdown)
                {
                    // The scheduler runs jobs on at most three worker threads; the instance name
                    // identifies this scheduler to the StdSchedulerFactory.
                    StdSchedulerFactory factory = new StdSchedulerFactory(new NameValueCollection
                    {
                        { "quartz.threadPool.threadCount", "3" },
                        { "quartz.scheduler.instanceName", "TorritixPlatinumScheduler" }
                    });
                    // Blocks the timer thread until the scheduler is created, because this handler
                    // is synchronous.
                    _scheduler = factory.GetScheduler().GetAwaiter().GetResult();



                    // Job data map values must be strings for UsingJobData, so numbers are
                    // converted with ToString and the send job parses them back using these keys.
                    IJobDetail job = JobBuilder.Create<SendMessageJob>()
                                                .UsingJobData("config-ApiKey", _configuration.ApiKey)
                                                .UsingJobData("config-SecretKey", _configuration.SecretKey)
                                                .UsingJobData("config-Timeout", _configuration.Timeout.ToString())
                                                .UsingJobData("config-WebSvcEndPoint", _configuration.WebSvcEndPoint)                                              
                                                .UsingJobData("setting-FolderPath", SettingHelper.GetFolderPath(_configuration.FolderPath))
                                                .UsingJobData("setting-Batch-Size", SettingHelper.GetBatchSize().ToString())
                                                .UsingJobData("setting-Instance-Name", Assembly.GetExecutingAssembly().GetName().Name)
                                                .UsingJobData("config-AppVersion",_configuration.ApplicationVersion)
                                                .WithIdentity("sendMessages", "jobs")
                                                .Build();

                    // Objects that are not strings are added to the built job's data map
                    // afterwards: the callback wrapped in DecryptionHelper and the configured
                    // proxy.
                    job.JobDataMap.Put("config-DecryptionCallback", new DecryptionHelper(_decryptionCallback));
                    job.JobDataMap.Put("config-Proxy", _configuration.UserProxy);

                    // Sends start at once and then repeat for as long as the scheduler runs, at
                    // the interval in seconds read from settings.
                    ITrigger trigger = TriggerBuilder.Create()
                                                    .WithIdentity("messageTrigger", "jobs")
                                                    .StartNow()
                                                    .WithSimpleSchedule(x => x
                                                                           .WithIntervalInSeconds(SettingHelper.GetMessageSchedulerIntervalInSeconds())
                                                                           .RepeatForever()
                                                                        )
                                                    .Build();


                    // The refresh job receives only the folder path and API key, which are enough
                    // to locate the per-key profile files that LoadProfiles also reads.
                    IJobDetail refreshProfileJob = JobBuilder.Create<DeviceProfileJob>()
                                                                .UsingJobData("setting-FolderPath", SettingHelper.GetFolderPath(_configuration.FolderPath))
                                                                .UsingJobData("config-ApiKey", _configuration.ApiKey)
                                                                .WithIdentity("refreshProfile", "jobs")
                                                                .Build();


                    ITrigger refreshProfileTrigger = TriggerBuilder.Create()
                                                                    .WithIdentity("profileTrigger", "jobs")
                                                                    .StartNow()
                                                                    .WithSimpleSchedule(x => x
                                                                                            .WithIntervalInSeconds(SettingHelper.GetProfileRefreshIntervalInSeconds())
                                                                                            .RepeatForever()
                                                                                        )
                                                                    .Build();

                    // Added for every job group before scheduling, so both jobs report through it:
                    // job exceptions go to ExceptionReached and reload requests go to LoadProfiles
                    // with a folder path.
                    JobListener jobListener = new JobListener();
                    jobListener.Exception_Reached += ExceptionReached;
                    jobListener.Reload_Profile += LoadProfiles ;

                    _scheduler.ListenerManager.AddJobListener(jobListener, GroupMatcher<JobKey>.AnyGroup());  

                    _scheduler.ScheduleJob(job, trigger);
                    _scheduler.ScheduleJob(refreshProfileJob, refreshProfileTrigger);
                    _sendJobKey = job.Key;

                    // Jobs run only after Start; before this call the triggers are registered but
                    // nothing fires.
                    _scheduler.Start();
                }
            } 
            catch(FolderPathException ex)
            {
                ExceptionReachedEventArgs args = new ExceptionReachedEventArgs(ex);
                ExceptionReached(this, args);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Delayed start", ex);
            }
            
        }

        /// <summary>
        /// Clears the timer and job key so that a later ScheduleStart can build a new timer, then
        /// shuts down the scheduler, which makes the next Elapsed event create a fresh one.
        /// </summary>
        public void ScheduleStop()
        {
            _startTimer = null;
            _sendJobKey = null;
            if (_scheduler != null)
            {
                _scheduler.Shutdown();
            }
        }

        /// <summary>
        /// Stops the scheduler, clears the shared instance and disposes the logger; configuration,
        /// profiles and endpoint stay on this object.
        /// </summary>
        public void Dispose()
        {
            ScheduleStop();
            _instance = null;
            SDKLogger.Dispose();            
        }

        /// <summary>
        /// Does the same as Dispose and also drops configuration, callback, profiles and endpoint
        /// from this object, so a client created afterwards by GetInstance starts with empty
        /// caches.
        /// </summary>
        public void Clear()
        {
            ScheduleStop();
            _instance = null;
            _configuration = null;
            _decryptionCallback = null;
            _profile = null;
            _applicationProfile = null;
            _eventhubinfo = null;
            SDKLogger.Dispose();
        }

        /// <summary>
        /// Synchronous heartbeat; QueueSoftwarePredefinedEvent catches its own exceptions, so
        /// failures come back inside the EventResult.
        /// </summary>
        public EventResult Heartbeat()
        {
            return QueueSoftwarePredefinedEvent(SoftwareEventType.HB);
        }

        /// <summary>
        /// Runs the same heartbeat on the thread pool; the catch turns any exception from the task
        /// into a failed RealTime result instead of letting the await throw.
        /// </summary>
        public async Task<EventResult> HeartbeatAsync()
        {
            try
            {
                return await Task.Run(() => 
                {
                    return QueueSoftwarePredefinedEvent(SoftwareEventType.HB);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("HeartbeatAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Synchronous one-time ping sent as a predefined software event, with the same error
        /// handling as Heartbeat.
        /// </summary>
        public EventResult OneTimePing()
        {
            return QueueSoftwarePredefinedEvent(SoftwareEventType.OTP);
        }

        public async Task<EventResult> OneTimePingAsync()
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueSoftwarePredefinedEvent(SoftwareEventType.OTP);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("OneTimePingAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Counter event that carries only a tag. An empty tag throws ArgumentException from
        /// BuildCounterTagEvent straight to the caller, because this path has no catch.
        /// </summary>
        public EventResult LogEvent (string eventTag)
        {
            return QueueCounterTagEvent(eventTag);
        }

        /// <summary>
        /// The catch turns build-time exceptions such as an empty tag into a failed result rather
        /// than a thrown exception.
        /// </summary>
        public async Task<EventResult> LogEventAsync(string eventTag)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueCounterTagEvent(eventTag);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// The flag is sent as bool.ToString text, either "True" or "False", with no encryption
        /// step.
        /// </summary>
        public EventResult LogEvent(string eventTag, bool eventState)
        {
            return QueueMetricEvent(eventTag, eventState.ToString());
        }

        public async Task<EventResult> LogEventAsync(string eventTag, bool eventState)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueMetricEvent(eventTag, eventState.ToString());
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Formats with the invariant culture so that, for example, 1.5 is sent as "1.5" even on
        /// systems whose decimal separator is a comma.
        /// </summary>
        public EventResult LogEvent(string eventTag, double eventValue)
        {
            return QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture));
        }

        public async Task<EventResult> LogEventAsync(string eventTag, double eventValue)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueMetricEvent(eventTag, eventValue.ToString(CultureInfo.InvariantCulture));
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// The only metric overload that passes isEncryptionSupported as true, so the string value
        /// goes through the caller's callback when one was given.
        /// </summary>
        public EventResult LogEvent(string eventTag, string eventValue)
        {
            return QueueMetricEvent(eventTag, eventValue, true);
        }

        public async Task<EventResult> LogEventAsync(string eventTag, string eventValue)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueMetricEvent(eventTag, eventValue, true);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Reads and compresses the file at filePath and sends it as an alert hardware event;
        /// unlike the public LogEvent overloads, every exception is caught here and returned in the
        /// result.
        /// </summary>
        protected internal EventResult LogEventDdvAlert(string filePath)
        {
            try
            {
                return LogDdvEvent(HardwareEventType.DdvAlert, filePath);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvAlert", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Thread-pool version of LogEventDdvAlert; errors are logged under the async label and
        /// returned as a failed result.
        /// </summary>
        protected internal async Task<EventResult> LogEventDdvAlertAsync(string filePath)
        {
            try
            {
                return await Task.Run(() =>
                {
                     return LogDdvEvent(HardwareEventType.DdvAlert, filePath); 
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvAlertAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Same path as LogEventDdvAlert but with the daily summary event type; exceptions are
        /// logged under the label "LogDdvAlert".
        /// </summary>
        protected internal EventResult LogEventDdvSummary(string filePath)
        {
            try
            {
                return LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath);
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvAlert", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        protected internal async Task<EventResult> LogEventDdvSummaryAsync(string filePath)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return LogDdvEvent(HardwareEventType.DdvSummaryDaily, filePath);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogDdvSummaryAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        /// <summary>
        /// Sends a list of key/value pairs as one complex event; validation errors throw to the
        /// caller here, while the async overload returns them in the result.
        /// </summary>
        public EventResult LogEvent(string eventTag, List<KeyValuePair<string,string>> eventValue)
        {
            return QueueComplexEvent(eventTag, eventValue);
        }

        public async Task<EventResult> LogEventAsync(string eventTag, List<KeyValuePair<string, string>> eventValue)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return QueueComplexEvent(eventTag, eventValue);
                });
            }
            catch (Exception ex)
            {
                SDKLogger.Error("LogEventAsync", ex);
                return new EventResult()
                {
                    SentType = EventSentType.RealTime,
                    Success = false,
                    Exception = ex
                };
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only HB and OTP are accepted. The unique id is written into traceData before the JSON is
        /// produced, so an error log at either step, and later TryGetEUID, carry that id.
        /// </summary>
        private static string BuildSoftwarePredefinedEvent(SoftwareEventType eventType, Dictionary<string, string> traceData)
        {
            if(eventType != SoftwareEventType.HB && eventType != SoftwareEventType.OTP)
            {
                throw new ArgumentException("This type of software event is not supported", nameof(eventType));
            }
            // Holds the current step name so the error log shows which stage failed; "throw;"
            // keeps the original stack for the caller.
            string eventProcess = string.Empty;
            try
            {
                eventProcess = "Get Event profile";
                SoftwareEvent softwareEvent = new SoftwareEvent(eventType);
                traceData["EUID"] = softwareEvent.EventUniqueId.ToString();

                eventProcess = "Get the event JSON";               

                return softwareEvent.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, eventProcess, ex);
                throw;
            }
        }
        
        /// <summary>
        /// Rejects a null or empty tag before any event object is created, so no EUID is recorded
        /// for that case.
        /// </summary>
        private string BuildCounterTagEvent(string eventTag, Dictionary<string, string> traceData)
        {
            if (string.IsNullOrEmpty(eventTag))
                throw new ArgumentException("Custom event tag cannot be empty", nameof(eventTag));
            string eventProcess = string.Empty;
            try
            {
                eventProcess = "Get Generic event profile";
                SoftwareEventCounter counter = new SoftwareEventCounter(eventTag);
                traceData["EUID"] = counter.EventUniqueId.ToString();
                eventProcess = "Get event json";
               
                return counter.GetEventJson();                              
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, eventProcess, ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the JSON from the value exactly as the caller passed it; isEncryptionSupported is
        /// forwarded to SoftwareMetricEvent, which decides what to do with it.
        /// </summary>
        private string BuildMetricEvent(string eventTag, string eventValue, Dictionary<string, string> traceData, bool isEncryptionSupported = false)
        {
            if (string.IsNullOrEmpty(eventTag))
                throw new ArgumentException("Custom event tag cannot be empty", nameof(eventTag));            
            string eventProcess = string.Empty;
            try
            {
                eventProcess = "Get Generic event profile";
                SoftwareMetricEvent metric = new SoftwareMetricEvent(eventTag, eventValue, isEncryptionSupported);
                traceData["EUID"] = metric.EventUniqueId.ToString();
                eventProcess = "Get event json";
                
                return metric.GetEventJson();                
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, eventProcess, ex);
                throw;
            }
        }

        /// <summary>
        /// Requires a non-empty tag and at least one pair, and rejects any pair whose key is null
        /// or empty; values may be empty. Encryption support is always requested for complex
        /// events.
        /// </summary>
        private string BuildComplexEvent(string eventTag, IList<KeyValuePair<string,string>> eventValue, Dictionary<string, string> traceData)
        {
            if (string.IsNullOrEmpty(eventTag))
                throw new ArgumentException("Event tag cannot be empty", nameof(eventTag));
            if (eventValue == null || eventValue.Count <= 0)
                throw new ArgumentException("Event value cannot be empty", nameof(eventValue));
            if (eventValue.Any(data => string.IsNullOrEmpty(data.Key))) 
                throw new ArgumentException("Event value data cannot be empty", nameof(eventValue));

            string eventProcess = string.Empty;
            try
            {
                eventProcess = "Get Generic event profile";
                SoftwareComplexEvent complexEvent = new SoftwareComplexEvent(eventTag, eventValue, true);
                traceData["EUID"] = complexEvent.EventUniqueId.ToString();
                eventProcess = "Get event json";

                return complexEvent.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, eventProcess, ex);
                throw;
            }
        }

        /// <summary>
        /// Stores the event JSON for later delivery under the configured FolderPath, separated by
        /// ApiKey through MessageHelper.
        /// </summary>
        private void QueueEvent(string eventJson)
        {
            MessageHelper.QueueEvent(eventJson, Configuration.ApiKey, Configuration.FolderPath);
        }

        /// <summary>
        /// The profile file path is the given folder, the per-key subfolder, then the settings file
        /// name. A file that is missing or reads as null triggers BuildAndSaveProfile at the same
        /// path. A profile without a Device makes the method throw, so SendEvent records the
        /// failure at its "Load profiles" step.
        /// </summary>
        private void LoadProfiles(string path)
        {
            bool rebuildProfile = true;
            string deviceProfilePath = string.Empty;
            try
            {
                lock(_profileLock)
                {
                    deviceProfilePath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(_configuration.ApiKey)
                                        + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();

                    if (FileHelper.FileExists(deviceProfilePath))
                    {
                        _profile = FileHelper.GetDeviceProfileFromFile(deviceProfilePath);
                        if (_profile != null)
                        {
                            rebuildProfile = false;
                        }
                    }
                    if (rebuildProfile)
                    {
                        _profile = MessageHelper.BuildAndSaveProfile(deviceProfilePath);
                    }
                    if (_profile == null || _profile.Device == null)
                    {
                        throw new Exception("Device Profile is not valid");
                    }
                    // The application profile is built only when absent, so its device application
                    // id is looked up once per client.
                    if (_applicationProfile == null)
                    {
                        _applicationProfile = new ApplicationProfile()
                        {
                            DeviceApplicationId = MessageHelper.GetDeviceApplicationId(_configuration.ApiKey, path),
                            ApplicationKey = _configuration.ApiKey,
                            ApplicationVersion = _configuration.ApplicationVersion
                        };
                    }
                }
            }
            catch {
                throw;
            }
        }

        /// <summary>
        /// Keeps the cached endpoint when the file exists, the cache is unexpired and both carry
        /// the same CreatedUtc. Otherwise it takes the saved endpoint if that has not expired.
        /// Failing that, it fetches a new endpoint with the device profile and writes it to the
        /// file; without a profile, the cache stays as it was.
        /// </summary>
        private void LoadEndPointInfo(string path)
        {
            string endPointPath = string.Empty;
            EndPointInfo savedEndpointInfo = null;
            try
            {
                lock(_endPointLock)
                {
                    // Builds the same per-key subfolder layout as LoadProfiles, ending in the
                    // event hub profile file name.
                    endPointPath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(_configuration.ApiKey)
                                         + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();
                    if (FileHelper.FileExists(endPointPath))
                    {
                        savedEndpointInfo = FileHelper.GetEndPointInfoFromFile(endPointPath);

                        // The CreatedUtc match shows that the file still holds the endpoint
                        // already cached, so re-reading it would change nothing.
                        if (_eventhubinfo != null && !_eventhubinfo.HasExpired && savedEndpointInfo.CreatedUtc == _eventhubinfo.CreatedUtc)
                        {
                            return;
                        }
                    }
                    if (savedEndpointInfo != null && !savedEndpointInfo.HasExpired)
                    {
                        _eventhubinfo = savedEndpointInfo;
                    }
                    else if (_profile != null)
                    {
                        // The fetch needs _profile, which is why SendEvent loads profiles before
                        // the endpoint.
                        savedEndpointInfo = MessageHelper.GetEventHubEndpoint(Configuration, _profile);
                        FileHelper.SaveEndPointDataFile(endPointPath, savedEndpointInfo);
                        _eventhubinfo = savedEndpointInfo;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The order of steps matters. An active shutdown policy stops the send before any profile
        /// or network work. Profiles must exist before the endpoint can be fetched, and both must
        /// exist before the message can be built. eventProcess names the step reached, so a failed
        /// result's Message tells where it stopped.
        /// </summary>
        private EventResult SendEvent(string eventJson, Dictionary<string,string> traceData)
        {
            string eventProcess = string.Empty;
            EventResult result = new EventResult();
            try
            {
                eventProcess = "Load Shutdown Policy";
                ServicePolicyHelper.LoadShutdownPolicy(SettingHelper.GetFolderPath(_configuration.FolderPath));
                // A policy that exists and has not expired means the service is disabled; the
                // thrown exception carries the policy's status code and message into the result.
                if(ServicePolicyHelper._shutdownPolicy != null && !ServicePolicyHelper._shutdownPolicy.HasExpired)
                {
                    throw new ServiceDisabledException(ServicePolicyHelper._shutdownPolicy.ServiceStatusCode, ServicePolicyHelper._shutdownPolicy.ServiceStatusMessage);
                }
                eventProcess = "Load profiles";
                if(_profile == null || _applicationProfile == null)
                {
                    LoadProfiles(SettingHelper.GetFolderPath(_configuration.FolderPath));
                }
                eventProcess = "Get Eventhub endpoint";
                if (EventHubInfo == null || EventHubInfo.HasExpired)
                {
                    LoadEndPointInfo(SettingHelper.GetFolderPath(_configuration.FolderPath));
                }
                eventProcess = "Build Eventhub message";
                // A fresh DecryptionHelper wraps the callback for each message; _profile.Device is
                // used without a null check because LoadProfiles throws when it is missing.
                string eventHubMessage = MessageHelper.BuildMessage(eventJson, _profile.Device, _applicationProfile, new DecryptionHelper(_decryptionCallback));
                eventProcess = "Send Event";
                result = MessageHelper.SendEvent(Configuration, EventHubInfo, eventHubMessage, traceData);
            }
            catch (FolderPathException ex)
            {
                result.Success = false;
                result.Exception = ex;
                result.Message = eventProcess;
                SDKLogger.Error(traceData, eventProcess, ex);
                ExceptionReachedEventArgs args = new ExceptionReachedEventArgs(ex);
                ExceptionReached(this, args);
            }
            catch (ServicePolicyException ex)
            {
                result.Success = false;
                result.Exception = ex;
                result.Message = eventProcess;
                SDKLogger.Error(traceData, eventProcess, ex);
                ExceptionReachedEventArgs args = new ExceptionReachedEventArgs(ex);
                ExceptionReached(this, args);
            }
            catch (ProxySettingException ex)
            {
                result.Success = false;
                result.Exception = ex;
                result.Message = eventProcess;
                SDKLogger.Error(traceData, eventProcess, ex);
                ExceptionReachedEventArgs args = new ExceptionReachedEventArgs(ex);
                ExceptionReached(this, args);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Exception = ex;
                result.Message = eventProcess;
                SDKLogger.Error(traceData, eventProcess, ex);               
            }
            return result;
        }
        
        /// <summary>
        /// Unlike the other Queue methods, this one catches build errors and returns them in a new,
        /// unsent result. A new correlation id tags every log line of this call, and a failed send
        /// stores the JSON for offline delivery.
        /// </summary>
        private EventResult QueueSoftwarePredefinedEvent(SoftwareEventType eventType)
        {
            EventResult result = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            try
            {
                traceData["CorrelationId"] = Guid.NewGuid().ToString();
                traceData["SentType"] = EventSentType.RealTime.ToString();

                string eventJson = BuildSoftwarePredefinedEvent(eventType, traceData);

                result = SendEvent(eventJson, traceData);
                // TryGetEUID copies the id written during the build, so the caller can match the
                // result with the logs.
                TryGetEUID(traceData, result);
                result.SentType = EventSentType.RealTime;
                if (result != null && !result.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Info(traceData, "Event queued for offline processing.");
                }
            }
            catch(Exception ex)
            {
                result.Exception = ex;
            }
            return result;
        }

        /// <summary>
        /// Checks that the built JSON parses before sending; JSON that does not parse returns a
        /// result whose exception wraps a JsonException, and nothing is sent or queued.
        /// </summary>
        private EventResult QueueCounterTagEvent(string eventTag)
        {
            EventResult result = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();

            string eventJson = BuildCounterTagEvent(eventTag, traceData);
            if (Utility.ValidateJson(eventJson))
            {
                result = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, result);
                result.SentType = EventSentType.RealTime;
                if (result != null && !result.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Info(traceData, "Event queued for offline processing.");
                }
            }
            else
            {
                result.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }
            return result;
        }

        /// <summary>
        /// When encryption is supported and a callback exists, the callback's output takes the
        /// value's place in the validation array, while BuildMetricEvent still receives the
        /// original eventValue. A null or blank value is validated as an empty string.
        /// </summary>
        private EventResult QueueMetricEvent(string eventTag, string eventValue, bool isEncryptionSupported = false)
        {
            string eventData = string.Empty;
            EventResult result = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();

            if (!string.IsNullOrWhiteSpace(eventValue))
            {
                eventData = _decryptionCallback != null && isEncryptionSupported? _decryptionCallback(eventValue):eventValue;
            }

            // The tag and the value are validated together as JSON inputs; if validation fails,
            // nothing is built, sent or queued.
            var jsonArr = new[] { eventTag, eventData };

            if (MessageHelper.ValidateJsonInputs(jsonArr))
            {
                string eventJson = BuildMetricEvent(eventTag, eventValue, traceData, isEncryptionSupported);

                result = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, result);
                result.SentType = EventSentType.RealTime;
                if (result != null && !result.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Info(traceData, "Event queued for offline processing.");
                }
            }
            else
            {
                result.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }
            return result;
        }

        /// <summary>
        /// Flattens the tag and each pair into one array for validation: two pairs give five slots,
        /// [tag, key1, value1, key2, value2]. A null list fails at the Count access, before
        /// BuildComplexEvent's own checks run.
        /// </summary>
        private EventResult QueueComplexEvent(string eventTag, IList<KeyValuePair<string, string>> eventValue)
        {
            var jsonArr = new string[(eventValue.Count * 2) + 1];
            jsonArr[0] = eventTag;
            int counter = 1;
            EventResult result = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();

            foreach (var eventvalue in eventValue)
            {
                string eventData = string.Empty;
                jsonArr[counter] = eventvalue.Key;
                counter++;
                if (!string.IsNullOrWhiteSpace(eventvalue.Value))
                {
                    // Here every non-blank value goes through the callback when one exists, with
                    // no encryption flag; blank values stay empty.
                    eventData = _decryptionCallback != null ? _decryptionCallback(eventvalue.Value) : eventvalue.Value;
                }
                jsonArr[counter] = eventData;
                counter++;
            }

            if (MessageHelper.ValidateJsonInputs(jsonArr))
            {
                // The JSON is built from the original pairs; the transformed values in jsonArr are
                // used only for validation.
                string eventJson = BuildComplexEvent(eventTag, eventValue, traceData);

                result = SendEvent(eventJson, traceData);
                TryGetEUID(traceData, result);
                result.SentType = EventSentType.RealTime;
                if (result != null && !result.Success)
                {
                    QueueEvent(eventJson);
                    SDKLogger.Info(traceData, "Event queued for offline processing.");
                }
            }
            else
            {
                result.Exception = new ArgumentException("Unable to process the event.", new JsonException("Unable to serialize the given inputs"));
            }
            return result;
        }

        /// <summary>
        /// Invokes subscribers on the thread pool, so the code that raised the error continues at
        /// once and is not affected by exceptions thrown in handlers; with no subscribers, nothing
        /// happens.
        /// </summary>
        private void ExceptionReached(object sender, ExceptionReachedEventArgs e)
        {
            Task.Run(() => ExceptionEvent?.Invoke(sender, e));
        }

        #region Hw Logic
        /// <summary>
        /// Only the alert and daily summary types are accepted. The compressed file bytes go into
        /// the event object, and its unique id is stored in traceData before the JSON is built.
        /// </summary>
        private static string BuildHardwarePredefinedEvent(HardwareEventType eventType, byte[] eventDataCompresseBytes,  Dictionary<string, string> traceData)
        {
            if (eventType != HardwareEventType.DdvAlert && eventType != HardwareEventType.DdvSummaryDaily)
            {
                throw new ArgumentException("This type of hardware event is not supported", nameof(eventType));
            }
            string eventProcess = string.Empty;
            try
            {
                eventProcess = "Get Event profile";
                HardwareDdvEvent hardwareEvent = new HardwareDdvEvent(eventType,eventDataCompresseBytes);
                traceData["EUID"] = hardwareEvent.EventUniqueId.ToString();

                eventProcess = "Get the event JSON";
                
                return hardwareEvent.GetEventJson();
            }
            catch (Exception ex)
            {
                SDKLogger.Error(traceData, eventProcess, ex);
                throw;
            }
        }

        /// <summary>
        /// Has no catch of its own: build errors reach LogDdvEvent and are caught by the
        /// LogEventDdv callers. A failed send queues the JSON like the software events.
        /// </summary>
        private EventResult QueueDdvEvent(HardwareEventType eventType, byte[] eventDataCompressedBytes)
        {
            EventResult result = new EventResult();
            Dictionary<string, string> traceData = new Dictionary<string, string>();
            traceData["CorrelationId"] = Guid.NewGuid().ToString();
            traceData["SentType"] = EventSentType.RealTime.ToString();

            string eventJson = BuildHardwarePredefinedEvent(eventType, eventDataCompressedBytes, traceData);

            result = SendEvent(eventJson, traceData);
            TryGetEUID(traceData, result);
            result.SentType = EventSentType.RealTime;
            if (result != null && !result.Success)
            {
                QueueEvent(eventJson);
                SDKLogger.Info(traceData, "Event queued for offline processing.");
            }
            return result;
        }

        private byte[] GetCompressedXmlContent(string filePath)
        {
            return MessageHelper.CompressXmlFile(filePath);
        }

        /// <summary>
        /// Compresses the file and sends it only if MessageHelper returns bytes. A null return
        /// gives a failed RealTime result with a message and no exception, and nothing is queued.
        /// </summary>
        private EventResult LogDdvEvent(HardwareEventType eventType, string filePath)             
        {
            byte[] fileCompressedBytes = GetCompressedXmlContent(filePath);

            if(fileCompressedBytes != null)
            {
                return QueueDdvEvent(eventType, fileCompressedBytes);
            }
            return new EventResult()
            {
                SentType = EventSentType.RealTime,
                Message = "file content is null",
                Success = false
            };           
        }
        #endregion
        
        /// <summary>
        /// Copies the EUID that the Build methods put in traceData onto the result; if the build
        /// stopped before that point, the result gets an empty string.
        /// </summary>
        private void TryGetEUID(Dictionary<string,string> traceData, EventResult result)
        {
            if(result != null && traceData != null)
            {
                result.EUID = traceData.ContainsKey("EUID") ? traceData["EUID"] : string.Empty;
            }
        }
        #endregion
    }
}
