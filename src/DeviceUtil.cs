/*
 * Reads hardware identity (SKU, UUID, serial number, baseboard product, system family, chassis
 * type and last boot time) from WMI, and device records from the registry under
 * SharedCommon.DeviceKeyPath. Each WMI reader catches its own exceptions, logs them and returns an
 * empty string or a default value instead of throwing. GetCurrentPCSerialNumber first reads the
 * device key's SerialNumber value, falls back to WMI and caches the result in _currentPCsn, and
 * IsDeviceValid and GetDeviceKeyValue compare against that serial. The sign-in state in
 * SharedCommon.SignIn chooses which registry values decide whether a saved device is listed or
 * valid: the Profile-suffixed ones when signed in, the plain ones otherwise.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace MitaLia
{
    /// <summary>
    /// Utility class for device.
    /// </summary>
    internal class DeviceUtil
    {
        /// <summary>
        /// Cache of the current PC's serial number. It stays null until GetCurrentPCSerialNumber
        /// runs and is left empty when that lookup finds nothing, so the next call tries again.
        /// </summary>
        private static string _currentPCsn = null;

        /// <summary>
        /// Get product number from Win32_ComputerSystemProduct, falling back to MS_SystemInformation WMI class
        /// </summary>
        /// <returns>Product number</returns>
        public static string GetProductNumberFromWMI()
        {
            // Any WMI failure ends up in the catch below, so callers get an empty string both when
            // nothing is found and when the query throws.
            try
            {
                // The MS_SystemInformation fallback sits inside this loop, so it only runs once a
                // Win32_ComputerSystemProduct instance has turned up with an empty SKUNumber.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                foreach (ManagementObject mbo in searcher.Get())
                {
                    // Trimming first means a SKUNumber made only of spaces counts as empty and
                    // moves on to the fallback query.
                    if (mbo["SKUNumber"] != null && !string.IsNullOrEmpty(mbo["SKUNumber"].ToString().Trim()))
                    {
                        return mbo["SKUNumber"].ToString().Trim();
                    }
                    // This query uses the root\wmi namespace. The first query uses the searcher's
                    // default namespace, root\cimv2.
                    using (ManagementObjectSearcher wmi_search = new ManagementObjectSearcher("root\\wmi", "Select * from MS_SystemInformation"))
                    foreach (ManagementObject wmi_obj in wmi_search.Get())
                    {
                        if (wmi_obj["SystemSKU"] != null && !string.IsNullOrEmpty(wmi_obj["SystemSKU"].ToString().Trim()))
                        {
                            return wmi_obj["SystemSKU"].ToString().Trim();
                        }
                    }

                }

                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in GetProductNumberFromWMI: " + e.Message, LogUtil.IndentType.None);
                }
                return "";
            }
        }


        /// <summary>
        /// The system's last start in UTC, from Win32_OperatingSystem; DateTime.MinValue on error.
        /// </summary>
        public static DateTime GetLastBootTime()
        {
            try
            {
                // The method returns inside the loop, so only the first Win32_OperatingSystem
                // instance is used.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject mbo in searcher.Get())
                    {
                        // LastBootUpTime is a CIM datetime string. The converter turns it into a
                        // local DateTime, which is then shifted to UTC. A null property makes
                        // ToString throw, and the catch below handles it.
                        return ManagementDateTimeConverter.ToDateTime(mbo["LastBootUpTime"].ToString()).ToUniversalTime();
                    }
                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in GetLastBootTime: " + e.Message, LogUtil.IndentType.None);
                }
            }
            // Reached when the query returns no instances or an exception was caught, so callers
            // should treat DateTime.MinValue as "unknown".
            return DateTime.MinValue;
        }

        /// <summary>
        /// Get UUID from Win32_ComputerSystemProduct WMI class
        /// </summary>
        /// <returns>UUID string</returns>
        public static string GetUUIDFromWMI()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                foreach (ManagementObject mbo in searcher.Get())
                {
                    // Only null is checked here. An empty or blank UUID is still returned (as "")
                    // and stops the search, while the SKU and serial readers would skip it.
                    if (mbo["UUID"] != null)
                    {
                        return mbo["UUID"].ToString().Trim();
                    }
                }
                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in GetUUIDFromWMI: " + e.Message, LogUtil.IndentType.None);
                }
                return "";
            }
        }

        /// <summary>
        /// Get product serial number from Win32_ComputerSystemProduct, falling back to Win32_BIOS WMI class
        /// </summary>
        /// <returns>Serial number</returns>
        private static string GetSerialNumberFromWMI()
        {
            try
            {
                // This is the WMI fallback for GetCurrentPCSerialNumber. It tries
                // IdentifyingNumber first, then the BIOS SerialNumber, and like the SKU reader the
                // fallback runs inside the loop.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct"))
                foreach (ManagementObject mbo in searcher.Get())
                {
                    if (mbo["IdentifyingNumber"] != null && !string.IsNullOrEmpty(mbo["IdentifyingNumber"].ToString().Trim()))
                    {
                        return mbo["IdentifyingNumber"].ToString().Trim();
                    }
                    using (ManagementObjectSearcher wmi_search = new ManagementObjectSearcher("Select * from Win32_BIOS"))
                    foreach (ManagementObject wmi_obj in wmi_search.Get())
                    {
                        // A blank BIOS serial is skipped, so the next BIOS instance is tried
                        // before the method gives up with "".
                        if (wmi_obj["SerialNumber"] != null && !string.IsNullOrEmpty(wmi_obj["SerialNumber"].ToString().Trim()))
                        {
                            return wmi_obj["SerialNumber"].ToString().Trim();
                        }
                    }

                }
                return "";
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("exception in GetSerialNumberFromWMI: " + e.Message, LogUtil.IndentType.None);
                }
                return "";
            }
        }

        /// <summary>
        /// Get product system ID (notebook: 8A21/8A2B; desktop: 8A23/8A30) from Win32_BaseBoard WMI class
        /// </summary>
        /// <returns>Product system ID string</returns>
        public static string GetSysID()
        {
            string baseBoardProduct = string.Empty;
            try
            {
                // The searcher is disposed in the finally block below, so it is released even when
                // enumeration throws.
                ManagementObjectSearcher query_Searcher = new ManagementObjectSearcher("Select * from Win32_BaseBoard");
                try
                {
                    // The loop does not stop at the first match, so with several baseboards the
                    // last one that has a non-empty Product wins.
                    foreach (ManagementObject queryObj in query_Searcher.Get())
                    {
                        if (queryObj["Product"] != null && !string.IsNullOrEmpty(queryObj["Product"].ToString().Trim()))
                        {
                            baseBoardProduct = queryObj["Product"].ToString().Trim();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (LogUtil.IsDebug)
                    {
                        LogUtil.LogDebugMessage("[GetSysIDFromWMI()] Excception: " + e.Message, LogUtil.IndentType.None);
                    }
                }
                finally
                {
                    query_Searcher.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("GetSysID() - Exception: " + ex.Message, LogUtil.IndentType.None);
                }
            }

            // Empty when no baseboard reports a Product or when the query failed.
            return baseBoardProduct;
        }

        /// <summary>
        /// Get value from WMI
        /// </summary>
        /// <returns>Product line code taken from the system family</returns>
        private static string GetProductLineCodeFromWMI()
        {
            // Returned unchanged when no instance has a long enough SystemFamily or when the query
            // throws.
            string plc = "UN"; // string value indicating unknown prodoct type
            string query = "Select SystemFamily from MS_SystemInformation";
            ManagementObjectSearcher query_Searcher = new ManagementObjectSearcher("root\\wmi", query);
            try
            {
                foreach (ManagementObject queryObj in query_Searcher.Get())
                {
                    // A null SystemFamily makes ToString throw a NullReferenceException. The catch
                    // below absorbs it, and plc keeps whatever value it had so far.
                    string sf = queryObj["SystemFamily"].ToString();
                    // Substring(9, 2) reads the characters at index 9 and 10, so at least 11
                    // characters are needed. For example, "ABCDEFGHIJK" gives "JK", while a
                    // 10-character family leaves "UN".
                    if (!string.IsNullOrEmpty(sf) && sf.Length >= 11)
                    {
                        plc = sf.Substring(9, 2);
                    }

                }
            }
            catch (Exception e)
            {
                if (LogUtil.IsDebug)
                {
                    LogUtil.LogDebugMessage("[GetProductLineCodeFromWMI()] Excception: " + e.Message, LogUtil.IndentType.None);
                }
            }
            finally
            {
                query_Searcher.Dispose();
            }

            return plc;
        }

        public static bool IsNotebookProduct()
        {
            try
            {
                // Returns false as soon as any enclosure reports a desktop-class type. Otherwise
                // the answer defaults to notebook.
                short chassisType = 0;
                using (ManagementObjectSearcher query_Searcher = new ManagementObjectSearcher("Select ChassisTypes from Win32_SystemEnclosure"))
                foreach (ManagementObject queryObj in query_Searcher.Get())
                {
                    if (queryObj["ChassisTypes"] != null)
                    {
                        // Only the first entry of each enclosure's ChassisTypes array is examined.
                        // Any further entries are ignored.
                        chassisType = (queryObj["ChassisTypes"] as short[])[0];
                        // The listed codes mean desktop-style chassis. Any other code, including
                        // laptop and tablet codes, moves on to the next enclosure.
                        switch (chassisType)
                        {
                            case 0x00:
                            case 0x03: // Desktop
                            case 0x04: //Low Profile Desktop
                            case 0x05: //Pizza Box
                            case 0x06: //Mini Tower
                            case 0x07: //Tower
                            case 0x0D: //All in One
                            case 0x0F: //Space Saving
                            case 0x23: // Mini PC
                            case 0x24: // Stick PC
                                return false;
                            default:
                                continue;
                        }
                    }
                }
                // Also reached when WMI returns no enclosure at all, so an empty result counts as
                // a notebook.
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other readers, this catch logs without checking LogUtil.IsDebug. It
                // then falls through to return true.
                LogUtil.LogDebugMessage("IsNotebookProductAsync - Exception: " + ex.Message, LogUtil.IndentType.None);
            }
            return true;
        }

    /// <summary>
    /// Return the image path based on product
    /// </summary>
    /// <returns>String value for the image path.</returns>
    public static string GetDefaultImagePath() 
    {
        // Holds only the hexadecimal code of a glyph. The return statement wraps it into a
        // character reference.
        string charCodeOfDefaultImage;
	    //Get the products that have their own res images.
	    switch (SharedCommon.ProductType)
        {
            // ProductType is compared as a string, and "0" and "1" share the notebook glyph.
            case ("0"):
            case ("1"):
                charCodeOfDefaultImage = "e804"; //Notebook product image
                break;
            case ("2"):
                charCodeOfDefaultImage = "e805"; //Desktop product image
                break;
            case ("3"):
                charCodeOfDefaultImage = "e800"; // Workstation desktop product image
                break;
            case ("4"):
                charCodeOfDefaultImage = "e802"; //Workstation notebook product image 
                break;
            case ("5"):
                charCodeOfDefaultImage = "e806"; // Server product image 
                break;
            case ("6"):
                charCodeOfDefaultImage = "e801"; // Desktop All In One product image
                break;
            case ("7"):
                charCodeOfDefaultImage = "e803"; // Smart Phone product image
                break;
            case ("8"):
                charCodeOfDefaultImage = "e81a"; //docking product image 
                break;
            // Any value not listed, including null, falls back to a live WMI chassis check. That
            // check queries WMI on every call, because its result is not cached.
            default:
            {
                    //get the chassis type from firmware interface.
                    if (IsNotebookProduct())
                    {
                        charCodeOfDefaultImage = "e804"; //Notebook product image
                    }
                    else
                    {
                        charCodeOfDefaultImage = "e805"; //Desktop product image
                    }
                    break;
                }

	    }
	      // The code is wrapped as an XML character reference. For example, "e805" becomes
	      // "&#xe805;", which turns into the glyph only where it is parsed as markup.
	      return string.Format("&#x{0};", charCodeOfDefaultImage);
    }

        /// <summary>
        /// Get serial number list of lastest DORDALIO devices for other DF applications.
        /// </summary>
        /// <returns> the serial number list of lastest DORDALIO devices</returns>
        public static List<string> GetSerialNumberList(bool includeRemote)
        {
            if(LogUtil.IsDebug)
            {
                 LogUtil.LogDebugMessage("GetSerialNumberList", LogUtil.IndentType.None);
             }

            // The result can hold serials from the per-user Devices key followed by locally saved
            // serials. Nothing removes duplicates, so one serial can appear twice.
            List<string> snList = new List<string>();

            // Without the machine-wide device key the method returns an empty list, even if the
            // per-user key has entries.
            RegistryKey hkLM = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);
            if (hkLM == null)
            {
                return snList;
            }

            RegistryKey hkCU = null;
            // When a user SID is known, that user's hive under HKEY_USERS is read instead of the
            // hive of the account running the process.
            if (!string.IsNullOrEmpty(SharedCommon.CurrentUserSID))
            {
                hkCU = Registry.Users.OpenSubKey(SharedCommon.CurrentUserSID + @"\Software\IXVEVO\HPSF\Devices");
            }
            else
            {
                hkCU = Registry.CurrentUser.OpenSubKey(@"Software\IXVEVO\HPSF\Devices");
            }

            // The sign-in flag is compared case-insensitively, so "True" and "TRUE" also count as
            // signed in.
            bool isLogin = (string.Compare(SharedCommon.SignIn, "true", true) == 0);

            if(hkCU != null)
            {
                // Subkey names are taken as serial numbers. The key is disposed whether or not its
                // names are used, and they are added only when remote devices are requested and
                // the user is signed in.
                string[] CUList = hkCU.GetSubKeyNames();
                hkCU.Dispose();
                if (includeRemote && isLogin)
                {
                    snList.AddRange(CUList);
                }
            }

            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("isLogin=" + isLogin.ToString(), LogUtil.IndentType.None);
            }

            // There is no try/catch in this method, so registry exceptions from here on reach the
            // caller.
            string[] lmSnList = hkLM.GetSubKeyNames();
            if(lmSnList != null && lmSnList.Length > 0) { 
	            foreach(string serialNumber in lmSnList){
                    RegistryKey hklmSn = hkLM.OpenSubKey(serialNumber);
                    string nickName = (string)hklmSn.GetValue("NickName", "");
                    string nickProfile = (string)hklmSn.GetValue("NickProfile", "");
                    string isRemoved = (string)hklmSn.GetValue("IsRemove", "");
                    string isRemovedProfile = (string)hklmSn.GetValue("IsRemoveProfile", "");
                    hklmSn.Dispose();

		            //if user is current in HPSU/SA mode or has not sign in , then we should filter the HPSU/SA data to retrieve the profile correctly.
                    if( (isLogin && string.Compare(isRemovedProfile,"true",true) != 0)
                        || (!isLogin && string.Compare(isRemoved,"true",true) != 0
                            && !string.IsNullOrEmpty(nickName))
                        )
                    {
                        // Signed in, a device is kept unless IsRemoveProfile is "true". Signed
                        // out, it is kept only if IsRemove is not "true" and NickName is
                        // non-empty. For example, signed out with IsRemove "false" and an empty
                        // NickName, the device is skipped.
                        snList.Add(serialNumber);
                    }
	            }
            }
            hkLM.Dispose();

            // The machine-wide key is disposed only on this path, after all per-device subkeys
            // have been read.
            return snList;
        }


        /// <summary>
        /// Check whether the serial number belongs to a saved device that is not removed and has a name.
        /// </summary>
        /// <param name="serialNumber">The serial number to be check</param>
        /// <returns>True if the device is valid, otherwise false</returns>
        /// <SPEC>DASH 2.0/3.0 for other DF apps - staging/local table/engine</SPEC>
        public static bool IsDeviceValid(string serialNumber)
        {
            if (LogUtil.IsDebug)
            {
                LogUtil.LogDebugMessage("Enter IsDeviceValid", LogUtil.IndentType.None);
            }
            // This compares against the cached field without refreshing it. The current PC is only
            // excluded after GetCurrentPCSerialNumber (or GetDeviceKeyValue) has filled the cache.
            if (serialNumber == _currentPCsn) // not include current pc
            {
                return false;
            }

            try
            {
                // Each saved device lives in a subkey named by its serial number. A missing subkey
                // yields null and the method returns false.
                using (RegistryKey hklmSn = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath + "\\" + serialNumber))
                {
                    if (hklmSn != null)
                    {
                        // The signed-in branch tests the Profile-suffixed values, and the
                        // signed-out branch tests the plain ones. Both branches need the device
                        // not removed and named.
                        if ((string.Compare(SharedCommon.SignIn, "true", true) == 0)) // sign in state
                        {
                            object isRemoved = hklmSn.GetValue("IsRemoveProfile");
                            object nickName = hklmSn.GetValue("NickProfile");
                            bool isNotRemoved = false;
                            bool isNickNameValid = false;
                            // A missing removal flag counts as not removed, as does any value
                            // other than a case-insensitive "true".
                            if (isRemoved == null || string.Compare(isRemoved.ToString(), "true", true) != 0)
                            {
                                isNotRemoved = true;
                            }

                            // Unlike the signed-in filter in GetSerialNumberList, validity here
                            // also needs a non-empty NickProfile.
                            if (nickName != null && !string.IsNullOrEmpty(nickName.ToString()))
                            {
                                isNickNameValid = true;
                            }
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Sign in, isNotRemoved=" + isNotRemoved.ToString() + " hasName=" + isNickNameValid.ToString(), LogUtil.IndentType.None);
                            }
                            if (isNotRemoved && isNickNameValid)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            object isRemoved = hklmSn.GetValue("IsRemove");
                            object nickName = hklmSn.GetValue("NickName");
                            bool isNotRemoved = false;
                            bool isNickNameValid = false;

                            if (isRemoved == null || string.Compare(isRemoved.ToString(), "true", true) != 0)
                            {
                                isNotRemoved = true;
                            }

                            if (nickName != null && !string.IsNullOrEmpty(nickName.ToString()))
                            {
                                isNickNameValid = true;
                            }
                            if (LogUtil.IsDebug)
                            {
                                LogUtil.LogDebugMessage("Not sign in, isNotRemoved=" + isNotRemoved.ToString() + " hasName=" + isNickNameValid.ToString(), LogUtil.IndentType.None);
                            }
                            if (isNotRemoved && isNickNameValid)
                            {
                                return true;
                            }
                 
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached for a missing subkey, a failed check or a swallowed exception, so every
            // failure reads as "not valid".
            return false;
        }

        /// <summary>
        /// It will get the value that DORDALIO saved in registry for a device.
        /// </summary>
        /// <param name="name">The value name</param>
        /// <param name="sn">The serial number,if it is current PC,then pass string.Empty</param>
        /// <returns>
        /// The value that find in registry.
        /// </returns>
        public static string GetDeviceKeyValue(string name, string sn)
        {
            try
            {
                //serial number not null or not currentPc,then get the archive
                RegistryKey hkSn = null;
                // This call fills the serial cache as a side effect. The current PC's values are
                // stored directly on the device key, while every other device uses its own subkey.
                if (sn == DeviceUtil.GetCurrentPCSerialNumber())
                {
                    hkSn = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);
                }
                else
                {
                    // A serial that matches no subkey gives a null key and an empty result rather
                    // than an exception.
                    hkSn = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath + @"\" + sn);
                }
                if (hkSn != null)
                {
                    object val = hkSn.GetValue(name);
                    hkSn.Dispose();
                    // Non-string registry values are returned through ToString, and a missing
                    // value becomes "".
                    return val == null ? "" : val.ToString();
                }
                else
                {
                    return "";
                }

            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Get the current PC's serial number from registry.
        /// </summary>
        /// <returns>The current pc's serial number</returns>
        public static string GetCurrentPCSerialNumber()
        {
            // The cache counts as filled only when non-empty, so a failed lookup is retried on the
            // next call.
            if (string.IsNullOrEmpty(_currentPCsn))
            {
                // Set before the try so that an exception leaves the cache empty instead of null,
                // and the caller gets "".
                _currentPCsn = string.Empty;
                try
                {
                    RegistryKey hkSn = Registry.LocalMachine.OpenSubKey(SharedCommon.DeviceKeyPath);
                    if (hkSn != null)
                    {
                        object val = hkSn.GetValue("SerialNumber");
                        hkSn.Dispose();
                        _currentPCsn = val == null ? "" : val.ToString();
                    }
                    if (string.IsNullOrEmpty(_currentPCsn))
                    {
                        // Used when the device key is missing or has no SerialNumber value. The
                        // WMI result, possibly empty, becomes the cached value.
                        _currentPCsn = GetSerialNumberFromWMI();
                    }
                }
                catch
                {
                }
                return _currentPCsn;
            }
            else
            {
                return _currentPCsn;
            }
        }
    }
}
