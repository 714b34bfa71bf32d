using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AgentService2
{
    [DataContract]
    public class StorageAccessTokenRequest
    {
        [DataMember]
        public string Container;

        public byte[] Serialize()
        {
            var ser = new DataContractJsonSerializer(typeof(StorageAccessTokenRequest));
            using (var mem = new MemoryStream())
            {
                ser.WriteObject(mem, this);
                return mem.ToArray();
            }
        }
    }

    [DataContract]
    public class StorageAccessTokenResponse
    {
        /// <summary>
        /// The query string, with its leading '?', that grants access to the requested container.
        /// </summary>
        [DataMember]
        public string Signature;

        /// <summary>
        /// How long the signature stays valid from now, as an ISO 8601 duration such as "PT1H".
        /// </summary>
        [DataMember]
        public TimeSpan Duration;

        public static StorageAccessTokenResponse Deserialize(byte[] json)
        {
            var ser = new DataContractJsonSerializer(typeof(StorageAccessTokenResponse));
            using (var mem = new MemoryStream(json))
            {
                return (StorageAccessTokenResponse)ser.ReadObject(mem);
            }
        }
    }
}
