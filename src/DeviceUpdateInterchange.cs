/*
 * Data contracts for one software update offered for a device, each with a list of status-history
 * entries. Members are nullable value types or strings, so a field absent from the serialized data
 * stays null instead of turning into zero or false. Equality ignores every member except
 * SoftwareId and AssociatedDevice, so two records for the same software on the same device count
 * as duplicates in sets, dictionaries or Distinct.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MitaLia
{
   [DataContract]
   internal class DeviceUpdateInterchange
   {
      [DataMember(Name = "Size")]
      public double? Size { get; set; }
      [DataMember(Name = "IsDeleted")]
      public bool? IsDeleted { get; set; }
      [DataMember(Name = "SoftwareId")]
      public String SoftwareId { get; set; }
      [DataMember(Name = "SizeUnit")]
      public String SizeUnit { get; set; }
      [DataMember(Name = "Version")]
      public String Version { get; set; }
      [DataMember(Name = "Severity")]
      public int? Severity { get; set; }
      [DataMember(Name = "Type")]
      public int? Type { get; set; }
      [DataMember(Name = "Source")]
      public int? Source { get; set; }
      [DataMember(Name = "HelpUrl")]
      public String HelpUrl { get; set; }
      [DataMember(Name = "Title")]
      public String Title { get; set; }
      [DataMember(Name = "Description")]
      public String Description { get; set; }
      [DataMember(Name = "DateSaved")]
      public String DateSaved { get; set; }
      [DataMember(Name = "AssociatedDevice")]
      public String AssociatedDevice { get; set; }
      [DataMember(Name = "SPState")]
      public int? SPState { get; set; }
      [DataMember(Name = "StatusHistory")]
      public IList<DeviceUpdateStatusHistoryInterchange> StatusHistory { get; set; }

      /// <summary>
      /// A null id and an empty id compare equal, since both sides fall back to the empty string.
      /// </summary>
      public override bool Equals(object obj)
      {
         if (obj == null)
            return false;

         DeviceUpdateInterchange devObj = obj as DeviceUpdateInterchange;
         if (devObj == null)
            return false;
         else
            return (devObj.SoftwareId ?? "") == (SoftwareId ?? "") && (devObj.AssociatedDevice ?? "") == (AssociatedDevice ?? "");
      }
      public override int GetHashCode()
      {
         // Concatenating null adds nothing, so the hash agrees with Equals on null versus empty;
         // pairs such as "ab" with "c" and "a" with "bc" share a hash without being equal, which
         // hashing allows.
         return (SoftwareId + AssociatedDevice).GetHashCode();
      }
   }

   [DataContract]
   internal class DeviceUpdateStatusHistoryInterchange
   {
      [DataMember(Name = "ChangeDate")]
      public String ChangeDate { get; set; }
      [DataMember(Name = "Status")]
      public int? Status { get; set; }
      [DataMember(Name = "Result")]
      public int? Result { get; set; }
      [DataMember(Name = "Result2")]
      public int? Result2 { get; set; }
   }
}
