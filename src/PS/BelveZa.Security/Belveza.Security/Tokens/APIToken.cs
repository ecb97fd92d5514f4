using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Belveza.Security.Tokens
{
    /// <summary>
    /// Serialized with DataContractJsonSerializer, so each property name is its JSON key.
    /// </summary>
    [DataContract]
    public class APIToken
    {
        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public DateTime? ValidUntil { get; set; }

        /// <summary>
        /// Gets no initializer, so it is null unless the JSON or the caller supplies it.
        /// </summary>
        [DataMember]
        public List<string> Applications { get; set; }
    }
}
