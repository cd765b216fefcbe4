using System;
using System.Collections.Generic;

namespace MitaLia
{
    /// <summary>
    /// Detection across devices.
    /// </summary>
    internal class DetectUtil
    {
        /// <summary>
        /// Detects again, without the server, the stored records of every printer and saves them.
        /// </summary>
        internal void DetectAllPrintersUpdates()
        {
            PrinterUpdateDetector detector = new PrinterUpdateDetector();
            foreach (string sn in DeviceUtil.GetSerialNumberList(true))
            {
                try
                {
                    List<Update> updates = detector.Redetect(sn);
                    if (updates.Count > 0)
                        FileUtil.SaveToFile(updates, false, sn);
                }
                catch (Exception ex)
                {
                    if (LogUtil.IsDebug) LogUtil.LogDebugMessage("Exception when detecting printer " + sn + ": " + ex.Message, LogUtil.IndentType.None);
                }
            }
        }
    }
}
