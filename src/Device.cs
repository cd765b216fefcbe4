using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MitaLia
{
    /// <summary>
    /// One device of Updates.json: its updates and when it was last scanned.
    /// </summary>
    [DataContract]
    public class Device
    {
        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public List<Update> Updates { get; set; }

        [DataMember]
        public DateTime LastScanDate { get; set; }

        [DataMember]
        public DateTime LastStatusScanDate { get; set; }
    }

    /// <summary>
    /// State of one update in the summary for the host app.
    /// </summary>
    [DataContract]
    internal class UpdateState
    {
        [DataMember]
        public string SPName { get; set; }

        [DataMember]
        public string Mode { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string Result2 { get; set; }
    }
}
