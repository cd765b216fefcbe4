/*
 * Data contracts for serialization: one holds device update records with their states, the other
 * holds update settings, namely install level, scan day and time as integers, and a list of
 * per-device entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MitaLia
{
   [DataContract]
   internal class DORDALIOUpdateData
   {
      [DataMember]
      public List<DeviceUpdateInterchange> Updates { get; set; }
      [DataMember]
      public List<UpdateState> UpdateStates { get; set; }
   }

   [DataContract]
   internal class DORDALIOUpdateSetting
   {
      [DataMember]
      public String InstallLevel { get; set; }

      [DataMember]
      public int ScanDayofWeekSetting { get; set; }

      [DataMember]
      public int ScanTimeSetting { get; set; }

      [DataMember]
      public List<DORDALIOUpdateDeviceSetting> Devices { get; set; }
   }

   [DataContract]
   internal class DORDALIOUpdateDeviceSetting
   {
      [DataMember]
      public String SerialNumber { get; set; }

      /// <summary>
      /// Check times are kept as strings, so their format rests with whatever code writes and
      /// parses them.
      /// </summary>
      [DataMember]
      public String LastCheck { get; set; }

      [DataMember]
      public String LastStatusCheck { get; set; }

      [DataMember]
      public int AlertStatus { get; set; }
   }
}
