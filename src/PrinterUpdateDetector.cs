using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MitaLia
{
    /// <summary>
    /// Scans the printer SharedCommon.SerialNumberToScan. Its installed version is the firmware
    /// version in DEVICE_FOLDER_PATH\&lt;sn&gt;\ProductConfigDyn.xml (the file InstallHelper reads the
    /// model from): the Version element of ProductInformation, beside MakeAndModel.
    /// </summary>
    internal class PrinterUpdateDetector : UpdateDetector
    {
        protected override string SerialNumber { get { return SharedCommon.SerialNumberToScan; } }

        protected override string NotNeeded { get { return "1"; } }

        /// <summary>
        /// The stored records of the printer sn that are still needed; no server is asked. Null when
        /// they can't be detected.
        /// </summary>
        public List<Update> RunLocallyBySerialNumber(string sn)
        {
            try
            {
                return Redetect(sn).FindAll(o => o.CanBeDetected == "0");
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception in RunLocallyBySerialNumber: " + ex.Message, LogUtil.IndentType.None);
                return null;
            }
        }

        protected override Func<Update, string> GetInstalledVersions(string sn)
        {
            string firmware = null;
            string path = Path.Combine(SharedCommon.DEVICE_FOLDER_PATH, sn, "ProductConfigDyn.xml");
            if (File.Exists(path))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(path);
                XmlNode node = xml.DocumentElement.SelectSingleNode("*[local-name()='ProductInformation']/*[local-name()='Version']");
                if (node != null)
                    firmware = node.InnerText.Trim();
            }
            if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Firmware version of printer " + sn + ": " + firmware, LogUtil.IndentType.None);
            return update => firmware;
        }
    }
}
