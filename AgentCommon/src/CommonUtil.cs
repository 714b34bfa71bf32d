/*
 * Static helpers for the agent: conversions between DateTime and millisecond Unix timestamps,
 * parsers for two fixed text time formats, string and number checks, and cloning with field
 * overrides. It also reads settings from the agent's key under HKEY_LOCAL_MACHINE. Each registry
 * value is read once per name and cached for the life of the process, and the agent id and
 * credential string are memoized on top of that cache, so later registry edits are not seen until
 * restart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AgentCommon
{
    public static class CommonUtil
	{
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly DateTime UnixEpochLocal = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
        /// <summary>
        /// DateTime.Subtract ignores Kind, so this counts milliseconds from midnight 1970-01-01 on
        /// the value's own clock reading, with no time-zone conversion.
        /// </summary>
        public static long ToLocalTimestamp(this DateTime datetime)
        {
            return (long)datetime.Subtract(UnixEpochLocal).TotalMilliseconds;
        }
        /// <summary>
        /// Converts to UTC first, so a local value loses its offset before milliseconds are counted
        /// from the UTC epoch; the cast truncates fractions.
        /// </summary>
        public static long ToJsTimestamp(this DateTime datetime)
        {
            return (long)datetime.ToUniversalTime().Subtract(UnixEpoch).TotalMilliseconds;
        }

        public static DateTime JSTimestampToDateTime(this long timestamp)
        {
            return UnixEpoch.AddMilliseconds(timestamp).ToLocalTime();
        }

        public static DateTime ParseSerializedTime(this string str)
        {
            // Expects the round-trip "o" format; AdjustToUniversal returns the value in UTC when
            // the text carries an offset.
            return DateTime.ParseExact(str, "o", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        public static bool IsEmailAddress(string str)
        {
            if (string.IsNullOrEmpty(str)) return false;

            try
            {
                new MailAddress(str);

                return true;
            }
            catch (FormatException)
            {
            }

            return false;
        }

        public static bool IsIPAddress(string str)
        {
            if (string.IsNullOrEmpty(str)) return false;

            Regex regex = new Regex(@"^((25[0-5]|2[0-4]\d|[01]?\d?\d)\.){3}(25[0-5]|2[0-4]\d|[01]?\d?\d)$");
            return regex.IsMatch(str);
        }

        public static DateTime ParseECCLocaltime(this string str)
        {
            // The text has no zone, so it is read as local time and then converted to UTC.
            return DateTime.ParseExact(str, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal);
        }

        public static DateTime ValueWhenDefault(this DateTime val, DateTime defaultVal)
        {
            return val == default(DateTime) ? defaultVal : val;
        }

        /// <summary>
        /// Clones source, then copies the value of each public property of newProps (typically an
        /// anonymous object) into the same-named public field of the clone. Properties of T are
        /// never matched, only fields, and a name with no matching field throws
        /// KeyNotFoundException.
        /// </summary>
        public static T ButWith<T>(this T source, object newProps) where T : ICloneable
        {
            var newObj = (T)source.Clone();

            var fields = typeof(T).GetFields().ToDictionary(x => x.Name);

            foreach (var pp in newProps.GetType().GetProperties())
            {
                FieldInfo fi;

                if (!fields.TryGetValue(pp.Name, out fi))
                    throw new KeyNotFoundException("Extended property key didn't match source property key.");

                fi.SetValue(newObj, pp.GetValue(newProps, null));
            }

            return newObj;
        }

        public static T ButWith<T>(this T source, Func<T, object> cb) where T : ICloneable
        {
            return source.ButWith(cb.Invoke(source));
        }

        public static string StringCoalesce(params string[] strings)
        {
            foreach (var str in strings)
            {
                if (!string.IsNullOrEmpty(str)) return str;
            }

            return string.Empty;
        }

        public static double ProtectFromNaN(double val)
        {
            return double.IsNaN(val) || double.IsInfinity(val) ? 0 : val;
        }

        static readonly string[] units = new string[] { "B", "KB", "MB", "GB" };

        public static string HumanReadableBytes(long bytes)
        {
            int i = 0;

            // Shifts right 10 bits per step while the value is at least 1,000,000, stopping at GB.
            // For example, 5,000,000 becomes 4882 and prints as 4,882KB, with the current
            // culture's group separator.
            while (bytes >= 1000000 && i < units.Length - 1)
            {
                bytes = bytes >> 10;
                i++;
            }

            return bytes.ToString("N0") + units[i];
        }

        public static string RESTEndpoint
        {
            get
            {
                return GetRegistryString("RESTEndpoint") ?? "https://webapp.cydetro.example/REST";
            }
        }

        public static string AgentGuid
        {
            get
            {
				// A null registry value is not kept in this field, so each later call asks
				// GetRegistryString again, which returns its own cached null.
				return _agentGuid ?? (_agentGuid = GetRegistryString("AgentGuid"));
			}
		}

		private static string _agentGuid;

		private static readonly Dictionary<string, string> registryCache = new Dictionary<string, string>();

		public static string GetRegistryString(string valueName)
		{
			lock (registryCache)
			{
				string val;
				// Missing values are cached as null too, so a value added to the registry later is
				// not picked up.
				if (!registryCache.TryGetValue(valueName, out val))
				{
					using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cydetro\Agent"))
					{
						val = key != null ? (string)key.GetValue(valueName) : null;
					}
					registryCache[valueName] = val;
				}

				return val;
			}
		}

		public static IWebProxy GetConfiguredProxy()
		{
			var proxyUrl = CommonUtil.GetRegistryString("proxyUrl");
			var proxyUser = CommonUtil.GetRegistryString("proxyUser");
			var proxyPassword = CommonUtil.GetRegistryString("proxyPassword");

			if (!string.IsNullOrEmpty(proxyUrl))
			{
				var wp = new WebProxy(proxyUrl);

				if (!string.IsNullOrEmpty(proxyUser) || !string.IsNullOrEmpty(proxyPassword))
				{
					// Credentials are attached when either part is set; a missing part is sent as
					// an empty string.
					wp.Credentials = new NetworkCredential(proxyUser ?? "", proxyPassword ?? "");
				}

				return wp;
			}
			else
			{
				return null;
			}
		}

		public const string XHDR_Credentials = "X-CydeTro-Credentials";

		private static string _credentials;
        static CultureInfo invariantCulture = CultureInfo.InvariantCulture;

		public static string GetCredentials()
		{
			// Built once as "username:password"; a missing registry value formats as empty text.
			return
				_credentials ?? (_credentials =
					string.Format(invariantCulture, "{0}:{1}", GetRegistryString("username"), GetRegistryString("password")));
		}

    }

    public static class ReadOnly<T>
    {
        public static ReadOnlyCollection<T> EmptyCollection = Array.AsReadOnly(new T[] { });
    }
}
