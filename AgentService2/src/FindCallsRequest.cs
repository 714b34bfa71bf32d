using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;//for the DataContractJsonSerializer class
using System.IO;

namespace AgentService2
{
    [DataContract]
    public class FindCallsRequest
    {
        [DataMember]
        public string commandId;

        [DataMember]
        public string stguid; // ServiceTarget GUID
        [DataMember]
        public string serverAddress; // Hostname or IP address of call recording server
        [DataMember]
        public string username; // Username to login to call recording server
        [DataMember]
        public string password; // Password to login to call recording server
        [DataMember]
        public string startTime; // This will search for recordings for that day

        [DataMember]
        public string[] extensions; // Extensions to find calls for
        [DataMember]
        public bool? voiceAnalytics;

        /// <summary>
        /// Null unless a single recording is pushed; the search then targets this conversation
        /// rather than a day of extensions.
        /// </summary>
        [DataMember]
        public string conversationId = null; // used to push single recording
        [DataMember]
        public string voiceAnalyticsJobId = null;

        /// <summary>
        /// Throws on malformed JSON; fields missing from the JSON stay at their defaults, so
        /// nullable voiceAnalytics stays null when absent.
        /// </summary>
        public static FindCallsRequest DeserializeJson(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(FindCallsRequest));
            // DataContractJsonSerializer reads bytes, so the string is encoded as UTF-8 first; a
            // null json throws here.
            var bytes = Encoding.UTF8.GetBytes(json);
            using (var mem = new MemoryStream(bytes))
            {
                return (FindCallsRequest)ser.ReadObject(mem);
            }
        }
    }
}
