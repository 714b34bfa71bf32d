/*
 * Defines the JSON shapes for recording lookups: CallUrlInfo entries carrying a url, error details
 * and a recording id, and FindCallsResponse wrapping an array of them. Both use
 * DataContractJsonSerializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace AgentService2
{
    [DataContract]
    public class CallUrlInfo
    {
        [DataMember]
        public string url; // Recording URL relative to serverAddress
        [DataMember]
        public string info;

        [DataMember]
        public string error;
        [DataMember]
        public string errorMessage;

        [DataMember]
        public string recordingId;

        public static void JsonSerialize(List<CallUrlInfo> calls, Stream str)
        {
            var ser = new DataContractJsonSerializer(typeof(List<CallUrlInfo>));
            // Writes a bare JSON array, not an object with a recordings member, so this output
            // does not match the shape DeserializeJson reads.
            ser.WriteObject(str, calls);
        }
    }

    [DataContract]
    class FindCallsResponse
    {
        [DataMember]
        public CallUrlInfo[] recordings;

        public static FindCallsResponse DeserializeJson(Stream stream)
        {
            var ser = new DataContractJsonSerializer(typeof(FindCallsResponse));
            return (FindCallsResponse)ser.ReadObject(stream);
        }
    }

}
