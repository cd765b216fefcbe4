using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MitaLia
{
   /// <summary>
   /// Collects a list of devices, last updated date and time, and session id for one cycle of update check.
   /// </summary>
   [DataContract]
   public class UpdateData
   {
      /// <summary>
      /// Nullable, so a member missing from stored data reads back as null. SesionID's spelling is
      /// part of the contract.
      /// </summary>
      [DataMember]
      public DateTime? LastCheck { get; set; }

      [DataMember]
      public bool? AutoInstall { get; set; }

      [DataMember]
      public string SesionID { get; set; }

      [DataMember]
      public List<Device> Devices { get; set; }
   }
}
