/*
 * Moves telemetry events from the local store to the cloud, and builds the device and application
 * data used to enrich them. QueueEvent writes each event as a text file under a per-key folder.
 * SendBatchEvents later claims those files into a working folder, decrypts and enriches them,
 * groups them into batches under a byte cap, and sends each batch to an Event Hub over HTTPS or
 * AMQP in a configurable order. Endpoint details and SAS tokens come from a web service through
 * EndPointInfoGet and are cached on disk until they expire. A device profile is cached the same
 * way and rebuilt by RefreshDeviceProfile when it is missing or stale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.Common.Security;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Torritix.Pla.P1.Common;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Security;
using System.Security.Cryptography;
using System.Net.Security;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// Stateless helper with only static members. Connection objects are passed between methods by
    /// ref inside a single SendBatchEvents call and are not kept between calls.
    /// </summary>
    internal class MessageHelper
    {
        #region constants

        private const char Data_Seperator = '|';

        private const string Text_File_Extention = ".txt";
        private const string EVENT_SENDING_PROTOCOL_KEY = "PROTO";
        private const string AMQP_PROTOCOL = "AMQP";
        private const string HTTP_PROTOCOL = "HTTPS";
        /// <summary>
        /// Byte cap applied to one event and also to the running total of a batch. Both checks are
        /// strict "less than", so an event of exactly 256000 bytes is rejected.
        /// </summary>
        private const int BATCH_MEMORY_SIZE = 256000;
        private const string AUTHORIZATION_HEADER = "Authorization";
        private const string HTTP_EVENT_BATCH_BODY_TAG = "Body";
        /// <summary>
        /// Added by SendEventViaHttp as a user property on every event sent over HTTPS. Its value
        /// is used as given.
        /// </summary>
        private const string AMQP_FAILURE_TAG = "FLAG";
        private const string AMQP_FAILURE_TAG_VALUE = "QUARTZ";
        private const string HTTP_EVENT_USER_PROPERTY_TAG = "UserProperties";
        private const string HTTP_BATCH_SEND_CONTENT_TYPE = "application/vnd.microsoft.servicebus.json";
        /// <summary>
        /// Seconds to wait after each failed HTTP batch attempt; SendEventViaHttp multiplies it by
        /// 1000 to get the Task.Delay milliseconds.
        /// </summary>
        private const int EVENTHUB_WEBCLIENT_RETRY_INERVAL = 15;

        #endregion

        #region HttpClient

        /// <summary>
        /// Builds the client for the endpoint-information service. The API key and the HMAC
        /// computed by the caller go out as default headers on every request, so one client must
        /// not be reused for a request with different parameters.
        /// </summary>
        private static HttpClient MakeEndpointClient(string webSvcEndPoint, string apiKey, string hmac, int timeOut, ProxySettings proxySetting)
        {
            // The proxy choice is made here. The rest of this method only adds headers and
            // settings to that client.
            HttpClient hc = MakeHttpClient(webSvcEndPoint, proxySetting);

            hc.DefaultRequestHeaders.Add("PlatinumAuthorizationKey", apiKey);
            hc.DefaultRequestHeaders.Add("PlatinumHmac", hmac);
            hc.BaseAddress = new Uri(webSvcEndPoint);

            // Set timeout to 1 or N seconds. Be sure to dispose since connection may remain until timeout expires.
            hc.Timeout = new TimeSpan(0, 0, timeOut);

            hc.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            return hc;
        }

        /// <summary>
        /// Builds a client for posting a single event to the Event Hub REST endpoint. The SAS token
        /// from the endpoint goes in the Authorization header without validation, because the token
        /// format is not a standard header scheme.
        /// </summary>
        private static HttpClient MakeEventHubClient(string eventHubUri, EndPointInfo endpoint, int timeOut, ProxySettings proxySetting)
        {
            HttpClient hc = MakeHttpClient(eventHubUri, proxySetting);

            // Set timeout to 1 or N seconds. Be sure to dispose since connection may remain until timeout expires.
            hc.Timeout = new TimeSpan(0, 0, timeOut);

            hc.DefaultRequestHeaders.TryAddWithoutValidation(AUTHORIZATION_HEADER, endpoint.Token);

            hc.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // Tags the request with the protocol used so the receiving side can tell HTTPS sends
            // from AMQP sends. AMQP events carry the same key as a message property instead.
            hc.DefaultRequestHeaders.Add(EVENT_SENDING_PROTOCOL_KEY, HTTP_PROTOCOL);

            return hc;
        }

        /// <summary>
        /// Picks the proxy for an HttpClient in three cases. With no proxy settings, the system
        /// proxy for the request URI is used with the current user's default credentials. With
        /// settings that carry a ready IWebProxy, that proxy is used. With settings that carry only
        /// a URI and credentials, a WebProxy is built with those network credentials. In the third
        /// case ValidateProxy throws on a missing URI instead of returning false, so that branch
        /// either builds a client or throws.
        /// </summary>
        private static HttpClient MakeHttpClient(string requestUri, ProxySettings proxySetting)
        {
            HttpClient hc = null;

            if ((proxySetting == null || proxySetting?.Proxy != null))
            {
                WebRequestHandler wrh = new WebRequestHandler();

                if (proxySetting?.Proxy == null)
                {
                    // WebRequest.Create(...).Proxy yields the proxy the system would pick for this
                    // URI. Default credentials are attached so an authenticating corporate proxy
                    // can be passed with the logged-on user's identity.
                    IWebProxy proxy = WebRequest.Create(requestUri).Proxy;
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    wrh.Proxy = proxy;
                }
                else
                {
                    wrh.Proxy = proxySetting.Proxy;
                }

                hc = new HttpClient(wrh);
            }
            else if (ValidateProxy(proxySetting))
            {
                WebProxy wp = new WebProxy($"{ proxySetting.ProxyUri.ToString()}:{proxySetting.ProxyUri.Port}", false)
                {
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(proxySetting.Username, proxySetting._password, proxySetting.Domain)
                };

                // PreAuthenticate and UseDefaultCredentials are off, so only the explicit
                // NetworkCredential on the WebProxy is offered to the proxy.
                hc = new HttpClient(new HttpClientHandler()
                {
                    Proxy = wp,
                    PreAuthenticate = false,
                    UseDefaultCredentials = false
                });
            }

            return hc;
        }

        /// <summary>
        /// Posts the request to the endpoint service and returns the raw response body. The HMAC is
        /// computed over the request's name/value form with the secret key, so the service can
        /// check that the body was not altered. A success response removes any saved error profile.
        /// Failure responses are turned into typed exceptions, and for some shutdown codes a local
        /// shutdown profile is saved first. The calls block on .Result, so this method is
        /// synchronous.
        /// </summary>
        private static string EndPointInfoGet(EndPointInfoRequest endPointRequest, MessageClientConfiguration configuration)
        {

            string pathUri = SettingHelper.GetApiPath();

            string data = null;
            ShutdownPolicy profile = null;

            NameValueCollection parameterNameValueCollection = endPointRequest.ToNameValueCollection();

            string hmac = HmacHelper.GenerateHmac(configuration.SecretKey, parameterNameValueCollection);
            using (var client = MakeEndpointClient(configuration.WebSvcEndPoint, configuration.ApiKey, hmac, configuration.Timeout, configuration.UserProxy))
            {
                try
                {
                    // On success this body is the JSON endpoint list that GetEndPointInfo
                    // deserializes.
                    var result = client.PostAsJsonAsync(pathUri, endPointRequest).Result;
                    data = result.Content.ReadAsStringAsync().Result;

                    if (!result.IsSuccessStatusCode)
                    {
                        data = result.Content.ReadAsStringAsync().Result;

                        SDKLogger.Error(
                             $"An error occurred while getting endpoint information. Status code - {result.StatusCode} - {result.ReasonPhrase}");

                        // A 403 carries a shutdown policy body. When its status code is
                        // ApplicationExpired or ShutdownActive, the policy is stamped and saved so
                        // later sends can stop locally. For any other 403 code, control falls
                        // through to the generic WebException below.
                        if (result.StatusCode == HttpStatusCode.Forbidden)
                        {
                            data = result.Content.ReadAsStringAsync().Result;

                            profile = JsonConvert.DeserializeObject<ShutdownPolicy>(data);

                            // Covers a 403 whose body is empty or deserializes to null; the policy
                            // cannot be read, so a ServicePolicyException is raised from the HTTP
                            // status instead.
                            if (profile == null)
                                            throw new ServicePolicyException(result.StatusCode.ToString(), result.ReasonPhrase);

                            if (profile != null && (profile.ServiceStatusCode == ((int)ServicePolicyCode.ApplicationExpired).ToString() 
                                                    || profile.ServiceStatusCode == ((int)ServicePolicyCode.ShutdownActive).ToString()))
                            {

                                profile.CreatedUtc = DateTime.UtcNow;
                                // The expiry is based on local UTC time, not on any server
                                // timestamp. For example, ShutdownDurationInDays = 7 gives
                                // ExpiresUtc = now + 7 days, and SendBatchEvents refuses to send
                                // until then.
                                profile.ExpiresUtc = DateTime.UtcNow.AddDays(profile.ShutdownDurationInDays);
                                FileHelper.SaveErrorProfile(configuration.FolderPath, configuration.ApiKey, profile);
                                throw new ServiceDisabledException(profile.ServiceStatusCode, profile.ServiceStatusMessage);
                            }
                        }
                        else if (result.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            // A 503 becomes a WebException whose message carries the numeric
                            // status, for example "Status code :503 Reason : Service Unavailable".
                            throw new WebException($"Status code :{(int)result.StatusCode} Reason : {result.ReasonPhrase}");
                        }

                        // A 407 is surfaced as a ProxySettingException so callers can tell proxy
                        // misconfiguration apart from service errors. Every other failure status
                        // becomes a ReceiveFailure WebException.
                        if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            throw new ProxySettingException($"{(int)result.StatusCode}:{result.ReasonPhrase}");
                        }
                        else
                        throw new WebException(result.ReasonPhrase, WebExceptionStatus.ReceiveFailure);

                    }

                    // Reached only on a success status. Clearing the saved error profile lifts any
                    // earlier local shutdown once the service accepts requests again.
                    FileHelper.RemoveErrorProfile(configuration.FolderPath, configuration.ApiKey);
                }
                catch (ProxySettingException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // Gives the proxy handler the chance to turn a network failure into a
                    // ProxySettingException based on the configured proxy. If it does not throw,
                    // the original exception is rethrown unchanged.
                    InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, e);
                    throw;
                }
            }
            return data;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Collects the device profile, stamps it with the current UTC time in "yyyy-MM-dd
        /// HH:mm:ss.fff" form, and saves it to the given file. Errors are logged, never thrown,
        /// together with the step that failed. The result is null if building the device profile
        /// fails. If only saving fails, the built profile is still returned because profileData is
        /// assigned before the save.
        /// </summary>
        internal static Profile BuildAndSaveProfile(string path)
        {
            string step = string.Empty;
            Profile profileData = null;

            try
            {
                step = "Build valid device profile";
                DeviceProfile deviceProfile = DeviceProfileHelper.GetProfile();

                step = "Build Settings";
                profileData = new Profile
                {
                    Device = deviceProfile,
                    lastSavedDateTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")
                };

                step = "Save Settings File";
                FileHelper.SaveSettings(profileData, path);

                SDKLogger.Info("Refreshed Device profile");
            }
            catch (WmiException e)
            {
                SDKLogger.Error("Building Device Profile: WMI exception", e);
            }
            catch (Exception e)
            {
                SDKLogger.Error("Building Device Profile failed:" + step, e);
            }
            return profileData;
        }

        /// <summary>
        /// Reads the per-application GUID from a file at &lt;root&gt;/&lt;sub-folder for the
        /// key&gt;/&lt;apiKey&gt;&lt;application extension&gt;. The root comes from SettingHelper,
        /// so the folderPath argument passes through it first.
        /// </summary>
        internal static System.Guid GetDeviceApplicationId(string apiKey, string folderPath)
        {
            string filePath = SettingHelper.GetFolderPath(folderPath);
            filePath = filePath + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey) + Path.DirectorySeparatorChar + apiKey + SettingHelper.GetApplicationFileExtention();

            return FileHelper.GetDeviceApplicationIdFromFile(filePath);
        }

        /// <summary>
        /// Fetches the endpoint list for this device and geography and orders it by ascending
        /// Priority, so the first element is the preferred endpoint. Every catch clause rethrows
        /// unchanged, so all failures from EndPointInfoGet reach the caller as-is.
        /// </summary>
        internal static List<EndPointInfo> GetEndPointInfo(MessageClientConfiguration configuration, string deviceId, string geoId)
        {
            List<EndPointInfo> lstEndPointInfo = null;

            try
            {
                EndPointInfoRequest request = new EndPointInfoRequest
                {
                    Entropy = HmacHelper.MakeRandomString(),
                    SerialNumber = deviceId,
                    GeoID = geoId
                };

                lstEndPointInfo = JsonConvert.DeserializeObject<List<EndPointInfo>>(EndPointInfoGet(request, configuration));
                // Comparison sort on Priority: entries with priorities 3, 1 and 2 come out in the
                // order 1, 2, 3.
                lstEndPointInfo.Sort((a, b) => a.Priority.CompareTo(b.Priority));

            }
            catch (ProxySettingException)
            {
                throw;
            }
            catch (ServicePolicyException)
            {
                throw;
            }
            catch (WebException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }

            return lstEndPointInfo;
        }

        /// <summary>
        /// Builds the fixed list of thirteen enrichment fields from the device, OS and application
        /// profiles plus the schema version. The list is serialized and merged into each outgoing
        /// event by BuildMessage and SendBatchEvents. The field names are the keys that appear in
        /// the sent JSON, so renaming one changes the wire format.
        /// </summary>
        internal static List<JsonFieldItem> GetProfilesJsonList(DeviceProfile deviceProfile, ApplicationProfile applicationProfile)
        {

            List<JsonFieldItem> lstFields = new List<JsonFieldItem>();
            MessageTransformer.FieldsUpdate(lstFields, "ST", deviceProfile.ServiceTag, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "SN", deviceProfile.SerialNumber, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "MFR", deviceProfile.Manufacturer, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "PN", deviceProfile.Model, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "OSVer", deviceProfile.OsProfile.OsVersion, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "OSSku", deviceProfile.OsProfile.OSSKU, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "LC", deviceProfile.OsProfile.OsLanguage, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "GeoId", deviceProfile.OsProfile.GeoId, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "OCD", deviceProfile.OsProfile.OobeDate, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "AppKey", applicationProfile.ApplicationKey, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "DAID", applicationProfile.DeviceApplicationId.ToString(), false, true);
            MessageTransformer.FieldsUpdate(lstFields, "AppVersion", applicationProfile.ApplicationVersion, false, true);
            MessageTransformer.FieldsUpdate(lstFields, "SV", SettingHelper.GetSchemaVersion(), false, true);

            return lstFields;

        }

        /// <summary>
        /// Accepts only a settings object with a non-blank ProxyUri. Otherwise it throws
        /// ProxySettingException instead of returning false, so callers treat a true result as the
        /// only non-throwing outcome.
        /// </summary>
        static bool ValidateProxy(ProxySettings proxy)
        {
            if (proxy == null || (string.IsNullOrEmpty(proxy.ProxyUri?.ToString()) || (string.IsNullOrWhiteSpace(proxy.ProxyUri?.ToString()))))
            {
                throw new ProxySettingException("Invalid proxy configuration.");
            }
            return true;
        }

        /// <summary>
        /// Stores one event JSON as a text file for later batch sending. A FolderPathException is
        /// logged and rethrown. Any other failure is logged with the failing step and swallowed, so
        /// the caller cannot tell that the event was dropped.
        /// </summary>
        internal static void QueueEvent(string eventJson, string apiKey, string path)
        {
            string step = string.Empty;

            try
            {
                step = "Get Root FolderPath";
                string folderPath = SettingHelper.GetFolderPath(path) + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey);

                step = "Get Event unique ID";
                // The event's EUID becomes part of the file name, so two events with the same EUID
                // in the same minute map to the same path.
                string eventId = MessageTransformer.ValueFromFields(MessageTransformer.MessageToFields(eventJson), "EUID");

                step = "Get current date time in UTC";
                var dtNow = DateTime.UtcNow;

                step = "Build file name and folder path";
                // Path is <root>/<sub-folder>/<date folder>/<hhmm><EUID>.txt. "hhmm" is the
                // 12-hour clock, so an event at 14:05 UTC with EUID abc is named 0205abc.txt.
                string eventFilePath = folderPath + Path.DirectorySeparatorChar + dtNow.Date.ToString(FileHelper.Date_Folder_Format) + Path.DirectorySeparatorChar +
                    dtNow.ToString("hhmm") + eventId + Text_File_Extention;

                step = "Save message file";
                // The maximum stored-message setting is passed along so the file helper can limit
                // how many events pile up in the folder.
                FileHelper.VerifyAndSaveFile(folderPath, SettingHelper.GetMaxStoredMessages(), eventFilePath, eventJson);
            }
            catch (FolderPathException be)
            {
                SDKLogger.Error("Queue Event - " + step, be);
                throw;
            }
            catch (Exception e)
            {
                SDKLogger.Error("Queue Event - " + step, e);
            }

        }
        #endregion

        #region event hub send

        /// <summary>
        /// Fetches the preferred endpoint and shifts its expiry onto the local clock. The token
        /// lifetime is the server's ExpiresUtc minus CreatedUtc, and it is re-applied from local
        /// now. For example, a server pair of 10:00 and 11:00 gives a one-hour TTL, so the endpoint
        /// expires one hour after it is received here, whatever the clock skew.
        /// </summary>
        internal static EndPointInfo GetEventHubEndpoint(MessageClientConfiguration configuration, Profile profile)
        {
            try
            {
                List<EndPointInfo> endpointInformationList = GetEndPointInfo(configuration, profile.Device.SerialNumber, profile.Device.OsProfile.GeoId);


                EndPointInfo endpoint = endpointInformationList.FirstOrDefault();

                endpoint.TokenTimeToLive = endpoint.ExpiresUtc - endpoint.CreatedUtc;
                endpoint.ExpiresUtc = DateTime.UtcNow.Add(endpoint.TokenTimeToLive);

                return endpoint;
            }
            catch (Exception ex)
            {
                // Marks any failure as an offline condition. SendBatchEvents' outer handler
                // rethrows only exceptions that carry this marker.
                ex.Data.Add(SettingHelper.GetOfflineExceptionName(), true);
                throw;
            }
        }

        /// <summary>
        /// Builds an HTTP-style Event Hub sender from a SAS connection string for the endpoint's
        /// namespace, hub, publisher and token. The steps are logged on failure and the exception
        /// is rethrown.
        /// </summary>
        private static EventHubSender GetEventHubSender(EndPointInfo endpoint)
        {
            string step = string.Empty;

            try
            {
                step = "ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature()";
                string connectionString = ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature(new Uri(endpoint.NamespaceUrl), endpoint.EventHubName, endpoint.Publisher, endpoint.Token);

                step = "EventHubClient.CreateFromConnectionString()";
                return EventHubSender.CreateFromConnectionString(connectionString);
            }
            catch (Exception e)
            {
                SDKLogger.Error("Get Event Hub client - " + step, e);
                throw;
            }
        }

        /// <summary>
        /// Creates an AMQP MessagingFactory authenticated with the endpoint's SAS token. Because
        /// the token is bound to the factory, a refreshed token requires a new factory, which is
        /// why SendBatchEvents closes connections before renewing the endpoint.
        /// </summary>
        private static MessagingFactory GetMessagingFactory(EndPointInfo endpoint)
        {
            string step = "Cerating Event hub message factory using SAS token.";

            try
            {
                MessagingFactorySettings factorySettings = new MessagingFactorySettings
                {
                    TransportType = Microsoft.ServiceBus.Messaging.TransportType.Amqp,
                    TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(endpoint.Token)
                };

                return MessagingFactory.Create(endpoint.NamespaceUrl, factorySettings);
            }
            catch (Exception e)
            {
                SDKLogger.Error("Get Event Hub client:" + step, e);
                throw;
            }
        }

        /// <summary>
        /// Store-and-forward loop that drains queued event files in batches. It checks the local
        /// shutdown policy, makes sure a device profile and an unexpired endpoint exist, and then
        /// repeats the same work each pass. Each pass moves up to batchSize files into a working
        /// folder, decrypts and enriches them, and fills one batch under the byte cap. The batch is
        /// sent by the first protocol in the order that succeeds. Sent files and unusable files are
        /// deleted, and on a failed send the claimed files go back to the queue folder. Connections
        /// are always closed in the finally block.
        /// </summary>
        internal static void SendBatchEvents(MessageClientConfiguration configuration, string path, int batchSize, DecryptionHelper helper)
        {

            string step = string.Empty;

            Profile profileData = null;
            EndPointInfo endpoint = null;
            long batchMemorySize = 0;
            int batchCount = 0;
            int retryCount = 0;
            List<string> batchFileList = new List<string>();
            List<string> eventJsonList = new List<string>();
            List<string> invalidEventFileList = new List<string>();
            // Starts true so the profile is rebuilt when the key's folder does not exist yet and
            // no settings file could be read.
            bool rebuildProfile = true;
            EventHubClient eventHubClient = null;
            MessagingFactory messagingFactory = null;
            EventHubSender eventHubSender = null;
            // Default order is HTTPS first, then AMQP. The endpoint may replace it further down.
            List<string> eventHubProtocolOrder = new List<string>() { HTTP_PROTOCOL, AMQP_PROTOCOL };

            Dictionary<string, string> tracerInfo = new Dictionary<string, string>();
            // A new correlation id per call ties together all log lines of this send run.
            tracerInfo["CorrelationId"] = Guid.NewGuid().ToString();
            tracerInfo["SentType"] = EventSentType.StoreAndFwd.ToString();

            try
            {
                step = "Build File Paths";

                string folderPath = path + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(configuration.ApiKey);
                string eventWorkingFolderPath = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetWorkingFolderName();

                //--Get events from file
                List<string> eventFiles = FileHelper.GetNextEventFileDetails(1, folderPath);

                // Asks for just one file to decide cheaply whether there is anything to send
                // before doing profile and endpoint work.
                if (eventFiles.Count() > 0)
                {
                    EndPointInfo eventHubEndPoint = null;

                    step = "Load Shutdown Policy";
                    ServicePolicyHelper.LoadShutdownPolicy(path);

                    // A saved shutdown policy that has not expired ends the run before any network
                    // call. That policy is written by EndPointInfoGet on certain 403 responses.
                    if (ServicePolicyHelper._shutdownPolicy != null && !ServicePolicyHelper._shutdownPolicy.HasExpired)
                        throw new ServiceDisabledException(ServicePolicyHelper._shutdownPolicy.ServiceStatusCode, 
                                       ServicePolicyHelper._shutdownPolicy.ServiceStatusMessage);

                    string profileFilePath = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();
                    step = "Get Device Profile";
                    if (FileHelper.DirectoryExists(folderPath))
                    {
                        //--Get device profile from settings file.
                        step = "Get Settings File Data";
                        profileData = FileHelper.GetDeviceProfileFromFile(profileFilePath);

                        if (profileData == null)
                        {
                            rebuildProfile = true;
                        }
                        else
                        {
                            rebuildProfile = false;
                        }
                    }

                    //--Check setting file exists.
                    if (rebuildProfile)
                    {
                        step = "Building device profile";
                        profileData = BuildAndSaveProfile(profileFilePath);
                    }

                    step = "Validate Device Profile";
                    //--Validate device profile data
                    if (profileData == null || profileData.Device == null)
                    {
                        throw new Exception("Device Profile is not valid");
                    }

                    step = "Build Application Profile";
                    var applicationProfile = new ApplicationProfile
                    {
                        DeviceApplicationId = MessageHelper.GetDeviceApplicationId(configuration.ApiKey, path),
                        ApplicationKey = configuration.ApiKey,
                        ApplicationVersion = configuration.ApplicationVersion
                    };

                    string eventHubEndpointPath = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetEventHubProfileName();
                    step = "Read Event Hub Endpoint";
                    // The endpoint and its SAS token are cached on disk, so separate runs can
                    // reuse a token until HasExpired is true.
                    if (FileHelper.FileExists(eventHubEndpointPath))
                    {
                        endpoint = FileHelper.GetEndPointInfoFromFile(eventHubEndpointPath);

                    }

                    step = "Validate Event Hub Endpoint";
                    if (endpoint != null && !endpoint.HasExpired)
                    {
                        eventHubEndPoint = endpoint;
                    }
                    else
                    {
                        SDKLogger.Info(tracerInfo, "Event hub token expired.");
                        step = "Get Event Hub Endpoint";
                        // The fresh endpoint is persisted immediately so the next run can reuse it
                        // without calling the service.
                        endpoint = GetEventHubEndpoint(configuration, profileData);
                        FileHelper.SaveEndPointDataFile(eventHubEndpointPath, endpoint);
                        eventHubEndPoint = endpoint;
                    }

                    // An endpoint may give a comma-separated protocol order, such as "AMQP,HTTPS".
                    // It replaces the default when at least one entry, upper-cased, is a known
                    // protocol. Entries are compared upper-cased but are not trimmed, so " HTTPS"
                    // does not count. Unknown entries end up in the switch's default branch during
                    // sending and are simply skipped.
                    if (!string.IsNullOrEmpty(eventHubEndPoint.ProtocolOrder) && !string.IsNullOrWhiteSpace(eventHubEndPoint.ProtocolOrder))
                    {
                        var protocolOrder = eventHubEndPoint.ProtocolOrder.Split(',').ToList();
                        var validProtocol = new List<string>();

                        foreach (var p in protocolOrder)
                        {
                            if (eventHubProtocolOrder.Contains(p.ToUpper()))
                            {
                                validProtocol.Add(p);
                            }
                        }

                        if (validProtocol.Count > 0)
                        {
                            eventHubProtocolOrder = protocolOrder;
                        }
                    }

                    // Files are moved into this working folder while they are processed, so a file
                    // being sent is no longer in the queue folder and cannot be picked up twice.
                    SecureFileHelper.CreateSecureDirectory(eventWorkingFolderPath);

                    do
                    {
                        // The byte and count totals restart for every batch. The file, EUID and
                        // event lists are per pass or are cleared after each send.
                        batchMemorySize = 0;
                        batchCount = 0;

                        List<EventData> eventList = new List<EventData>();

                        step = "Get next event details for sending";
                        //--Get events from file
                        List<string> eventFileList = FileHelper.GetNextEventFileDetails(batchSize, folderPath);

                        step = "Get next events messages";
                        List<string> uniqueIdList = new List<string>();
                        if (eventFileList != null && eventFileList.Count > 0)
                        {
                            foreach (string eventFile in eventFileList)
                            {
                                try
                                {
                                    step = "Build File Path";
                                    string sourcePath = folderPath + Path.DirectorySeparatorChar + eventFile;
                                    string workPath = eventWorkingFolderPath + Path.DirectorySeparatorChar + eventFile;

                                    //--File operations
                                    step = "Check if file can be deleted by current user";

                                    var fileInfo = new FileInfo(workPath);
                                    // Creates any sub-folder, such as the date folder, under the
                                    // working folder before the move, because File.Move does not
                                    // create directories.
                                    fileInfo.Directory.Create();
                                    File.Move(sourcePath, workPath);

                                    step = "get encrypted message from file";
                                    // The stored event is read as a SecureString and turned into
                                    // fields. The SecureString is disposed as soon as the fields
                                    // exist.
                                    SecureString encryptedEventJson = FileHelper.GetEncryptedMessageFromFile(workPath);

                                    if (encryptedEventJson.Length > 0)
                                    {
                                        step = "Check decryption requirement";
                                        List<JsonFieldItem> fields = MessageTransformer.MessageToSecureFields(encryptedEventJson);
                                        encryptedEventJson.Dispose();
                                        bool isEncrypted = false;
                                        bool isComplexEvent = false;

                                        // Missing or unparsable flags leave both values false, so
                                        // such an event is sent with its EV value as stored.
                                        bool.TryParse(MessageTransformer.ValueFromFields(fields, "IsEncryptionSupported"), out isEncrypted);
                                        bool.TryParse(MessageTransformer.ValueFromFields(fields, "IsComplexEvent"), out isComplexEvent);

                                        step = "Refine eventJson";
                                        // These control flags are used only here and are removed
                                        // so they are not sent to the Event Hub.
                                        fields = MessageTransformer.RemoveField(fields, "IsEncryptionSupported");
                                        fields = MessageTransformer.RemoveField(fields, "IsComplexEvent");
                                        fields = MessageTransformer.RemoveField(fields, "isEvEmpty");

                                        step = "Update Event sent time";
                                        // Overwrites or adds the send timestamp with the invariant
                                        // culture, so the format does not depend on the machine
                                        // locale.
                                        MessageTransformer.FieldsUpdate(fields, "ESTS", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false, true);

                                        string eventValue = MessageTransformer.ValueFromFields(fields, "EV");

                                        // A complex event keeps its EV as a JSON object whose
                                        // member values are each encrypted. Each non-blank member
                                        // is decrypted, blank members become empty strings, and
                                        // the object is re-serialized. Without a DecryptionHelper,
                                        // both complex and plain events keep their stored values.
                                        if (isComplexEvent)
                                        {
                                            if (helper != null)
                                            {
                                                step = "Decrypt eventJson";
                                                List<JsonFieldItem> complexEventFields = MessageTransformer.EventValueToFields(eventValue);

                                                foreach (JsonFieldItem item in complexEventFields)
                                                {
                                                    string itemValue = string.Empty;

                                                    if (!String.IsNullOrWhiteSpace(item.Value))
                                                    {
                                                        itemValue = helper.Decrypt(item.Value);
                                                    }

                                                    MessageTransformer.FieldsUpdate(complexEventFields, item.Name, itemValue, false, true);
                                                }

                                                eventValue = MessageTransformer.FieldsToMessage(complexEventFields);
                                            }
                                        }
                                        else
                                        {
                                            if (isEncrypted && !String.IsNullOrWhiteSpace(eventValue))
                                            {
                                                if (helper != null)
                                                {
                                                    step = "Decrypt eventJson";
                                                    eventValue = helper.Decrypt(eventValue);
                                                }
                                            }
                                        }

                                        step = " Update Decrypted value";
                                        MessageTransformer.FieldsUpdate(fields, "EV", eventValue, isComplexEvent, false);

                                        step = "Build event json";
                                        string eventJson = MessageTransformer.FieldsToMessage(fields);

                                        step = "Enrich message with device and OS info";
                                        //--Set the enrichment ProfilesJsonList
                                        List<JsonFieldItem> lstFields = MessageHelper.GetProfilesJsonList(profileData.Device, applicationProfile);

                                        step = "JSON the message";
                                        string deviceProfileJson = MessageTransformer.FieldsToMessage(lstFields);

                                        step = "Enrich Message with event details";
                                        string enrichMessage = MessageTransformer.JsonAddUpdate(eventJson, deviceProfileJson);

                                        step = "Create EventData()";
                                        var eventData = new EventData(Encoding.UTF8.GetBytes(enrichMessage));
                                        // Marks AMQP events with the protocol key as a message
                                        // property. The HTTPS path sets the same key in
                                        // UserProperties instead.
                                        eventData.Properties[EVENT_SENDING_PROTOCOL_KEY] = AMQP_PROTOCOL;

                                        long batchMessageLength = eventData.SerializedSizeInBytes;

                                        // An event at or above the cap can never fit in a batch
                                        // and is listed as invalid, so its file is deleted after
                                        // the pass. An event that fits alone but pushes the
                                        // running total to the cap or above is moved back to the
                                        // queue and ends the pass. For example, events of 100000,
                                        // 100000 and 60000 bytes: the third brings the total to
                                        // 260000, so the batch goes out with two events and the
                                        // third waits for the next pass.
                                        if (batchMessageLength < BATCH_MEMORY_SIZE)
                                        {
                                            batchMemorySize = batchMemorySize + batchMessageLength;

                                            step = "Validate batch size";
                                            if (batchMemorySize < BATCH_MEMORY_SIZE)
                                            {
                                                batchCount = batchCount + 1;
                                                step = "Add message to batch";
                                                eventJsonList.Add(enrichMessage);
                                                eventList.Add(eventData);
                                                // batchFileList and eventJsonList keep matching
                                                // entries in step with eventList. The HTTPS path
                                                // sends eventJsonList while the AMQP path sends
                                                // eventList, so both must describe the same batch.
                                                batchFileList.Add(eventFile);
                                                uniqueIdList.Add(MessageTransformer.ValueFromFields(fields, "EUID"));
                                                // The byte total of the file moved back does not
                                                // matter, because the break ends the pass and the
                                                // total is reset at the next one.
                                                continue;
                                            }
                                            else
                                            {
                                                File.Move(workPath, sourcePath);
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            invalidEventFileList.Add(eventFile);
                                        }
                                    }
                                }
                                catch (JsonException) //Json cannot be processed
                                {
                                    invalidEventFileList.Add(eventFile);
                                    continue;
                                }
                                catch (UnauthorizedAccessException ua)
                                {
                                    //  clean Up files which are copied to Working Folder before re-throwing exception its a fatal error for event processing
                                    FileHelper.MoveFiles(eventWorkingFolderPath, folderPath);
                                    Directory.Delete(eventWorkingFolderPath, true);
                                    throw ua;
                                }
                                catch (Exception e)
                                {
                                    SDKLogger.Error(tracerInfo, e);
                                    invalidEventFileList.Add(eventFile);
                                    continue;
                                }
                            }
                        }

                        if (eventList.Count > 0)
                        {
                            step = "Send()";

                            bool isSent = false;

                            foreach (var protocol in eventHubProtocolOrder)
                            {
                                // The token is checked before every protocol attempt, because a
                                // long HTTP retry can outlive it. Connections are closed first
                                // because the AMQP factory holds the old token.
                                if (eventHubEndPoint.HasExpired)
                                {
                                    //Close the eventhub connection before getting endpoint.
                                    CloseEventHubConnection(ref messagingFactory, ref eventHubClient, ref eventHubSender);
                                    step = "Get Event Hub Endpoint";
                                    endpoint = GetEventHubEndpoint(configuration, profileData);
                                    FileHelper.SaveEndPointDataFile(eventHubEndpointPath, endpoint);
                                    eventHubEndPoint = endpoint;
                                }

                                try
                                {
                                    switch (protocol.ToUpper())
                                    {
                                        case HTTP_PROTOCOL:
                                            isSent = SendEventViaHttp(configuration, eventHubEndPoint, eventJsonList);
                                            break;
                                        case AMQP_PROTOCOL:
                                            // The factory, client and sender are passed by ref so
                                            // they are created once and reused for later batches
                                            // in this run.
                                            isSent = SendEventViaAMQP(ref messagingFactory, ref eventHubClient, ref eventHubSender, eventHubEndPoint, eventList);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                catch (ProxySettingException pe)
                                {
                                    //--Default catastrophic failure clean up

                                    //  clean Up files which are copied to Working Folder before re-throwing exception its a fatal error for event processing
                                    FileHelper.MoveFiles(eventWorkingFolderPath, folderPath);
                                    Directory.Delete(eventWorkingFolderPath, true);

                                    pe.Data.Add(SettingHelper.GetOfflineExceptionName(), true);

                                    CloseEventHubConnection(ref messagingFactory, ref eventHubClient, ref eventHubSender);
                                    eventHubClient = null;
                                    messagingFactory = null;
                                    endpoint = null;
                                    eventJsonList.Clear();
                                    throw pe;
                                }
                                catch (Exception se)
                                {
                                    // Any other send error only moves on to the next protocol in
                                    // the order.
                                    SDKLogger.Error(tracerInfo, "Offline events send failed using " + protocol, se);
                                    isSent = false;
                                    continue;
                                }

                                if (isSent)
                                {
                                    foreach (string id in uniqueIdList)
                                    {
                                        SDKLogger.Info(tracerInfo, "EUID", id, "offline event sent using " + protocol);
                                    }
                                    eventJsonList.Clear();

                                    step = "Mark sent files for cleanup";
                                    // Only after a confirmed send are the batch files deleted.
                                    // Until then they exist only in the working folder.
                                    FileHelper.DeleteFiles(eventWorkingFolderPath, batchFileList);

                                    //--Cleanup empty directories
                                    FileHelper.DeleteEmptyDirectory(folderPath);

                                    //--Clear
                                    uniqueIdList.Clear();
                                    break;
                                }
                            }

                            // Every protocol failed, or none in the order was recognized. The
                            // claimed files go back to the queue for a later run, and the thrown
                            // exception carries the offline marker so the outer handler rethrows
                            // it.
                            if (!isSent)
                            {
                                //--Send Event Failed
                                //Move files back to ready for sending Folder path
                                FileHelper.MoveFiles(eventWorkingFolderPath, folderPath);

                                //Remove child directory /appkey/queue
                                Directory.Delete(eventWorkingFolderPath, true);

                                foreach (string id in uniqueIdList)
                                {
                                    SDKLogger.Error(tracerInfo, "EUID", id, "offline events failed to sent using available protocols.");
                                }
                                CloseEventHubConnection(ref messagingFactory, ref eventHubClient, ref eventHubSender);
                                eventHubClient = null;
                                messagingFactory = null;
                                endpoint = null;
                                eventJsonList.Clear();
                                uniqueIdList.Clear();
                                throw new Exception("EventHub Send Failure") { Data = { { SettingHelper.GetOfflineExceptionName(), true } } };
                            }
                        }
                        else
                        {
                            // Counts passes that produced nothing to send. Together with the
                            // do-while condition, this stops the loop when files keep turning out
                            // unusable.
                            retryCount++;
                        }

                        if (invalidEventFileList.Count > 0)
                        {
                            step = "Issue unreadable files Cleanup";
                            // Invalid files were already moved into the working folder, so they
                            // are deleted from there. They are never returned to the queue.
                            FileHelper.DeleteFiles(eventWorkingFolderPath, invalidEventFileList);

                            //--Cleanup empty directories
                            FileHelper.DeleteEmptyDirectory(folderPath);

                            invalidEventFileList.Clear();
                        }

                        batchFileList.Clear();

                    } while (FileHelper.IsMessagesAvailableToSend(folderPath,SettingHelper.GetSendThresholdInSeconds()) && retryCount <= SettingHelper.GetBatchSendRetryCount());
                }
                // The do-while continues while files are due for sending under the send threshold
                // and the empty-pass count has not gone past the configured retry count.
                return;
            }

            catch (ProxySettingException pe)
            {
                SDKLogger.Error("Send Batch Events - " + step, pe);
                throw;
            }
            catch (ServicePolicyException spe)
            {
                SDKLogger.Error("Send Batch Events - " + step, spe);
                throw;
            }
            catch (WebException we)
            {
                SDKLogger.Error("Send Batch Events - " + step, we);
                throw;
            }
            catch (UnauthorizedAccessException ue)
            {
                SDKLogger.Error("Send Batch Events - " + step, ue);
                throw;
            }
            catch (Exception e)
            {
                // Exceptions without the offline marker are logged and swallowed here. Only marked
                // ones, such as a failed send or a failed endpoint fetch, reach the caller.
                SDKLogger.Error("Send Batch Events - " + step, e);

                if (e.Data.Count > 0 && e.Data[SettingHelper.GetOfflineExceptionName()] != null)
                {
                    throw e;
                }
            }
            finally
            {
                // Runs on every exit path, so AMQP resources opened during the run do not outlive
                // it.
                CloseEventHubConnection(ref messagingFactory, ref eventHubClient, ref eventHubSender);
            }
        }

        /// <summary>
        /// Sends one already-built event over HTTPS and reports the outcome in an EventResult
        /// instead of throwing. The exceptions are a ProxySettingException for a 407 response, or
        /// one raised by the proxy handler for a network failure.
        /// </summary>
        internal static EventResult SendEvent(MessageClientConfiguration configuration, EndPointInfo endpoint, string messageData, Dictionary<string, string> traceData)
        {
            string messagingEndpoint = string.Format(endpoint.NamespaceUrl.Replace("sb:", "https:"));
            messagingEndpoint = messagingEndpoint + string.Format("{0}/publishers/{1}/messages", endpoint.EventHubName, endpoint.Publisher);

            EventResult eventResult = new EventResult();

            try
            {
                // Size of the Event Data could not be greater than 256 K
                if (Encoding.UTF8.GetByteCount(messageData) < BATCH_MEMORY_SIZE)
                {
                    StringContent stringContent = new StringContent(messageData);

                    using (var client = MakeEventHubClient(messagingEndpoint, endpoint, configuration.Timeout, configuration.UserProxy))
                    {
                        using (var result = client.PostAsync(messagingEndpoint, stringContent).Result)
                        {
                            eventResult.Success = result.IsSuccessStatusCode;

                            if (!result.IsSuccessStatusCode)
                            {
                                // Any non-success status is recorded with its number and reason,
                                // for example "401 (Unauthorized) Event hub authorization failed".
                                eventResult.Message = string.Format("{0} ({1}) {2}", (int)result.StatusCode, result.ReasonPhrase, "Event hub authorization failed");
                                SDKLogger.Error(traceData, eventResult.Message);
                                if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    throw new ProxySettingException($"{(int)result.StatusCode}:{result.ReasonPhrase}");
                                }
                            }
                            else
                            {
                                SDKLogger.Info(traceData, "Event sent");
                            }
                        }
                    }
                }
                else
                {
                    eventResult.Message = "Message Size is greater than 256K";
                    SDKLogger.Error(traceData, eventResult.Message);
                }
            }
            catch (ProxySettingException)
            {
                throw;
            }
            catch (Exception te)
            {
                InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, te);
                // Network and timeout failures are returned to the caller in the result, which the
                // caller inspects instead of catching.
                eventResult.Exception = te;
                eventResult.Success = false;
            }
            return eventResult;
        }
        #endregion

        #region utility methods

        /// <summary>
        /// Does the same decryption and enrichment as the batch path, but for a single in-memory
        /// message. The control flags are removed, ESTS is stamped, EV is decrypted when a helper
        /// is supplied, and the profile fields are merged in. An empty or null input is logged and
        /// returns an empty string. The catch rethrows unchanged, so all parsing and decryption
        /// errors reach the caller.
        /// </summary>
        internal static string BuildMessage(string messageData, DeviceProfile profile, ApplicationProfile applicationProfile, DecryptionHelper helper)
        {
            string message = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(messageData))
                {
                    List<JsonFieldItem> fields = MessageTransformer.MessageToFields(messageData);
                    bool isEncrypted = false;
                    bool isComplexEvent = false;

                    bool.TryParse(MessageTransformer.ValueFromFields(fields, "IsEncryptionSupported"), out isEncrypted);
                    bool.TryParse(MessageTransformer.ValueFromFields(fields, "IsComplexEvent"), out isComplexEvent);
                    fields = MessageTransformer.RemoveField(fields, "IsEncryptionSupported");
                    fields = MessageTransformer.RemoveField(fields, "IsComplexEvent");
                    fields = MessageTransformer.RemoveField(fields, "isEvEmpty");

                    MessageTransformer.FieldsUpdate(fields, "ESTS", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false, true);

                    string eventValue = MessageTransformer.ValueFromFields(fields, "EV");

                    if (isComplexEvent)
                    {
                        if (helper != null)
                        {
                            List<JsonFieldItem> complexEventFields = MessageTransformer.EventValueToFields(eventValue);

                            foreach (JsonFieldItem item in complexEventFields)
                            {
                                string itemValue = string.Empty;

                                if (!String.IsNullOrWhiteSpace(item.Value))
                                {
                                    itemValue = helper.Decrypt(item.Value);
                                }

                                MessageTransformer.FieldsUpdate(complexEventFields, item.Name, itemValue, false, true);
                            }

                            eventValue = MessageTransformer.FieldsToMessage(complexEventFields);
                        }
                    }
                    else
                    {
                        if (isEncrypted && !string.IsNullOrWhiteSpace(eventValue))
                        {
                            if (helper != null)
                            {
                                eventValue = helper.Decrypt(eventValue);
                            }
                        }
                    }

                    // The isComplexEvent flag is passed on, so EV is stored in the form that
                    // matches its kind.
                    MessageTransformer.FieldsUpdate(fields, "EV", eventValue, isComplexEvent, false);

                    string eventJson = MessageTransformer.FieldsToMessage(fields);

                    //--Get the ProfilesJsonList
                    string ProfilesJsonList = MessageTransformer.FieldsToMessage(GetProfilesJsonList(profile, applicationProfile));

                    message = MessageTransformer.JsonAddUpdate(eventJson, ProfilesJsonList);
                }
                else
                {
                    SDKLogger.Error("Build Message: Message can not be empty");
                }
            }
            catch (Exception)
            {
                    throw;

            }

            return message;
        }

        /// <summary>
        /// Keeps the cached device profile fresh. It is rebuilt when the settings file is missing,
        /// cannot be read, or was saved longer ago than the refresh threshold. All errors are
        /// logged and swallowed.
        /// </summary>
        internal static void RefreshDeviceProfile(string folderPath, string apiKey)
        {
            string step = string.Empty;

            try
            {
                string path = folderPath + Path.DirectorySeparatorChar + SettingHelper.GetSubFolderName(apiKey) + Path.DirectorySeparatorChar + SettingHelper.GetSettingsFileName();

                step = "Check if Settings file exists";
                if (FileHelper.FileExists(path))
                {
                    //--Get device profile from settings file.
                    step = "Get Settings File Data";
                    Profile settings = FileHelper.GetDeviceProfileFromFile(path);

                    if (settings != null)
                    {
                        DateTime lastSavedDateTime = DateTime.Parse(settings.lastSavedDateTime);
                        DateTime utcDateTimeNow = DateTime.UtcNow;

                        TimeSpan interval = utcDateTimeNow - lastSavedDateTime;

                        // With a threshold of 3600 seconds, a profile saved 90 minutes ago gives
                        // 5400 seconds, which is over the threshold, so it is rebuilt. One saved
                        // 30 minutes ago is kept.
                        if (interval.TotalSeconds > SettingHelper.GetProfileRefreshThresholdInSeconds())
                        {
                            BuildAndSaveProfile(path);
                        }
                    }
                    else
                    {
                        BuildAndSaveProfile(path);
                    }
                }
                else
                {
                    BuildAndSaveProfile(path);
                }

            }
            catch (Exception e)
            {
                SDKLogger.Error("Refresh Device Profile - " + step, e);

            }
        }

        internal static byte[] CompressXmlFile(string filePath)
        {
            return FileHelper.GetCompressedXmlFile(filePath);
        }

        /// <summary>
        /// Wraps each value as the EV field of a one-field JSON message and checks that the result
        /// is valid. It stops at the first invalid value. An empty array returns false because
        /// validJson starts false and the loop never runs.
        /// </summary>
        internal static bool ValidateJsonInputs(string[] jsonValuesToValidate)
        {
            bool validJson = false;
            for (int index = 0; index < jsonValuesToValidate.Length; index++)
            {
                JsonFieldItem fieldItem = new JsonFieldItem();
                fieldItem.Name = "EV";
                fieldItem.Value = jsonValuesToValidate[index];
                string json = MessageTransformer.FieldsToMessage(new List<JsonFieldItem>() { fieldItem });
                try
                {
                    validJson = Utility.ValidateJson(json);
                    if (!validJson)
                    {
                        break;
                    }
                }
                catch (JsonException)
                {
                    validJson = false;
                    break;
                }
            }
            return validJson;
        }
        #endregion

        #region send utilties 

        /// <summary>
        /// Closes the sender, then the client, then the factory, so children close before the
        /// factory that owns them. A null or already-closed object is skipped because
        /// null?.IsClosed is not equal to false. The references stay set, and since IsClosed is
        /// then true, SendEventViaAMQP rebuilds them.
        /// </summary>
        private static void CloseEventHubConnection(ref MessagingFactory messagingFactory, ref EventHubClient eventHubClient, ref EventHubSender eventHubSender)
        {
            if (eventHubSender?.IsClosed == false)
            {
                eventHubSender.Close();
            }

            if (eventHubClient?.IsClosed == false)
            {
                eventHubClient.Close();
            }

            if (messagingFactory?.IsClosed == false)
            {
                messagingFactory.Close();
            }
        }

        /// <summary>
        /// Creates the AMQP objects only when they are missing or closed. A new factory first
        /// closes whatever client and sender depend on the old one. The batch is sent in a single
        /// call. Failures surface as exceptions, which the caller counts as a failed protocol, so a
        /// normal return always means true.
        /// </summary>
        private static bool SendEventViaAMQP(ref MessagingFactory messagingFactory, ref EventHubClient eventHubClient,
                                        ref EventHubSender eventHubSender, EndPointInfo endpoint, List<EventData> messages)
        {
            if (messagingFactory == null || messagingFactory.IsClosed)
            {
                CloseEventHubConnection(ref messagingFactory, ref eventHubClient, ref eventHubSender);
                messagingFactory = GetMessagingFactory(endpoint);
            }

            if (eventHubClient == null || eventHubClient.IsClosed)
            {
                eventHubClient = messagingFactory.CreateEventHubClient(endpoint.EventHubName);
            }

            if (eventHubSender == null || eventHubSender.IsClosed)
            {
                eventHubSender = eventHubClient.CreateSender(endpoint.Publisher);
            }

            eventHubSender.SendBatch(messages);

            return true;
        }

        /// <summary>
        /// Sends the batch over HTTPS as a JSON array of {Body, UserProperties} objects, using the
        /// Service Bus batch content type. It tries three times. Each failure is logged, passed to
        /// the proxy handler (which may throw), and followed by a 15-second wait, including after
        /// the third attempt, so a full failure blocks about 45 seconds before returning false. A
        /// ProxySettingException ends the attempts at once.
        /// </summary>
        private static bool SendEventViaHttp(MessageClientConfiguration configuration, EndPointInfo endpoint, List<string> messagesToSend)
        {
            string messagingEndpoint = string.Format(endpoint.NamespaceUrl.Replace("sb:", "https:"));
            messagingEndpoint = messagingEndpoint + string.Format("{0}/publishers/{1}/messages", endpoint.EventHubName, endpoint.Publisher);

            List<Dictionary<string, object>> eventList = new List<Dictionary<string, object>>();

            bool success = false;

            foreach (var message in messagesToSend)
            {
                eventList.Add(new Dictionary<string, object>()
                {
                    { HTTP_EVENT_BATCH_BODY_TAG, message },
                    { HTTP_EVENT_USER_PROPERTY_TAG, new Dictionary<string, string>(){ { EVENT_SENDING_PROTOCOL_KEY , HTTP_PROTOCOL },
                                                                                        { AMQP_FAILURE_TAG, AMQP_FAILURE_TAG_VALUE } }
                    }
                });
            }

            // Serialized once, outside the retry loop, so every attempt posts the same body.
            string serializedEventList = JsonConvert.SerializeObject(eventList);

            for (int retryCount = 1; retryCount <= 3; retryCount++)
            {
                try
                {
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.Headers[AUTHORIZATION_HEADER] = endpoint.Token;
                        webClient.Headers[HttpRequestHeader.ContentType] = HTTP_BATCH_SEND_CONTENT_TYPE;

                        // The proxy is chosen with the same three cases as MakeHttpClient, because
                        // WebClient does not use that HttpClient handler.
                        if (configuration.UserProxy == null || configuration?.UserProxy?.Proxy != null)
                        {
                            if (configuration?.UserProxy?.Proxy == null)
                            {
                                IWebProxy proxy = WebRequest.Create(messagingEndpoint).Proxy;
                                proxy.Credentials = CredentialCache.DefaultCredentials;
                                webClient.Proxy = proxy;
                            }
                            else
                            {
                                webClient.Proxy = configuration?.UserProxy?.Proxy;
                            }
                        }
                        else if (ValidateProxy(configuration.UserProxy))
                        {
                            WebProxy wp = new System.Net.WebProxy($"{ configuration.UserProxy.ProxyUri.ToString()}:{configuration.UserProxy.ProxyUri.Port}", false)
                            {
                                UseDefaultCredentials = false,
                                Credentials = new NetworkCredential(configuration.UserProxy.Username, configuration.UserProxy._password, configuration.UserProxy.Domain)
                            };
                            webClient.Proxy = wp;
                        }
                        // UploadString throws WebException on a non-success status, so reaching
                        // the next line means the hub accepted the batch.
                        webClient.UploadString(messagingEndpoint, serializedEventList);
                    }

                    success = true;
                    break;
                }
                catch (ProxySettingException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    SDKLogger.Error(string.Format("Error on sending event via HTTP. Retry count {0}", retryCount), ex);

                    InternetProxyExceptionHandler.CheckForAndThrowProxySettingsException(configuration.UserProxy, ex);

                    success = false;

                    Task.Delay(EVENTHUB_WEBCLIENT_RETRY_INERVAL * 1000).Wait();

                    continue;
                }
            }

            return success;
        }
        #endregion
    }
}
