using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BelsaRen.Common;
using log4net;
using Newtonsoft.Json.Linq;

namespace BelsaRen.Utils
{
    /// <summary>
    /// Analytics: each install step posts one JSON event to Config.FinderEventsUrl.
    /// </summary>
    public static class FinderUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FinderUtils));
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private const string UserUniqueIdValueName = "UserUniqueId";

        public static string UserUniqueId { get; private set; }

        /// <summary>
        /// Reads the user's id from the registry, or makes and stores a new one when there is none.
        /// </summary>
        public static void InitUserUniqueId()
        {
            try
            {
                UserUniqueId = RegistryUtils.GetValue(UserUniqueIdValueName);
                if (string.IsNullOrEmpty(UserUniqueId))
                {
                    UserUniqueId = Guid.NewGuid().ToString();
                    RegistryUtils.SetValue(UserUniqueIdValueName, UserUniqueId);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to init user unique id", e);
                UserUniqueId = UserUniqueId ?? Guid.NewGuid().ToString();
            }
        }

        public static Task SendInstallInitEventAsync()
        {
            return SendEventAsync("install_init", null, null, null);
        }

        public static Task SendInstallStartEventAsync()
        {
            return SendEventAsync("install_start", null, null, null);
        }

        public static Task SendInstallSuccessEventAsync(double downloadSeconds, double installSeconds)
        {
            return SendEventAsync("install_success", downloadSeconds, installSeconds, null);
        }

        public static Task SendInstallFailEventAsync(double downloadSeconds, double installSeconds, string reason)
        {
            return SendEventAsync("install_fail", downloadSeconds, installSeconds, reason);
        }

        public static Task SendInstallCancelEventAsync(double downloadSeconds, double installSeconds)
        {
            return SendEventAsync("install_cancel", downloadSeconds, installSeconds, null);
        }

        /// <summary>
        /// Never throws: a failed send is logged. In a demo run the event is only logged.
        /// </summary>
        private static async Task SendEventAsync(string eventName, double? downloadSeconds, double? installSeconds, string reason)
        {
            var body = new JObject
            {
                ["event"] = eventName,
                ["user_unique_id"] = UserUniqueId,
                ["channel"] = Config.Channel
            };
            if (downloadSeconds.HasValue)
            {
                body["download_seconds"] = downloadSeconds.Value;
                body["install_seconds"] = installSeconds;
            }
            if (reason != null)
            {
                body["reason"] = reason;
            }

            var json = body.ToString(Newtonsoft.Json.Formatting.None);
            if (Config.IsRunInDemo)
            {
                Log.Info("Demo run, event not sent: " + json);
                return;
            }

            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await Client.PostAsync(Config.FinderEventsUrl, content).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to send event {eventName}", e);
            }
        }
    }
}
