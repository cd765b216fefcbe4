// Stand-in for the HP.SupportFramework.Localization library, which can't be had here: it gives
// the shared translated texts by key. This stand-in carries an English table of the keys the
// program asks for and returns the key itself for any key it does not know.
using System;
using System.Collections.Generic;

namespace HP.SupportFramework.Localization
{
    public class Translations
    {
        private static readonly Translations _instance = new Translations();

        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Buttons and common words
            { "GLB_Acknowledgment", "OK" },
            { "GLB_CancelButtonText", "Cancel" },
            { "GLB_Next", "Next" },
            { "GLB_Skip", "Skip" },
            { "GLB_On", "On" },
            { "GLB_Off", "Off" },
            { "GLB_Never", "Never" },
            { "GLB_Failed", "Failed" },
            { "GLB_Success", "Success" },
            { "GLB_Download_install", "Download and install" },
            { "GLB_Important", "Important" },
            { "GLB_Recommended", "Recommended" },
            { "GLB_Optional", "Optional" },
            { "GLB_ClickToExpand", "Click to expand" },
            { "GLB_ClickToHide", "Click to hide" },
            { "STATUS_UNKNOWN", "Unknown" },
            { "POP_InstallNow", "Install now" },
            { "POP_RestartNow", "Restart now" },
            { "Pop_RestartLater", "Restart later" },

            // Scan and install steps
            { "UPD_Connect_to_HP_servers", "Connecting to HP servers" },
            { "UPD_Checking_Disk_Space", "Checking disk space" },
            { "UPD_CreateRestorePoint", "Creating a restore point" },
            { "UPD_Downloading", "Downloading" },
            { "UPD_Installing", "Installing" },
            { "UPD_Prepareing_Action_list", "Preparing the list of actions" },
            { "UPD_Gathering_infromation", "Gathering information" },
            { "UPD_Analysis_your_system", "Analyzing your system" },
            { "UPD_Completed", "Completed" },
            { "UPD_Installation_in_progress", "Installation in progress" },
            { "UPD_Updates_available", "Updates available" },

            // Install results
            { "UPD_Failed", "Installation failed" },
            { "UPD_Installation_successful", "Installation successful" },
            { "UPD_I_dont_know", "I don't know" },

            // Update item details
            { "UPD_Softpaq_number", "SoftPaq number:" },
            { "UPD_Version", "Version:" },
            { "UPD_Size", "Size:" },
            { "UPD_Update_Not_Available", "This update is not available" },
            { "UPD_Deleted_on", "Deleted on" },
            { "UPD_Postponed_until", "Postponed until" },
            { "UPD_Read_on", "Read on" },
            { "UPD_Unkown_installation", "Installation result unknown on" },

            // Check times
            { "UPD_Last_check", "Last check:" },
            { "UPD_Next_schedule_check", "Next scheduled check:" },

            // Settings: update categories and the day list (comma-separated, Sunday first)
            { "AUD_AudioSound", "Audio" },
            { "AUD_VideoDisplay", "Video and display" },
            { "UEFI_HPAdvSysDiag_Network", "Network" },
            { "SET_ANAL_Days", "Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday" },
        };

        private Translations()
        {
        }

        public static Translations Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Returns the English text for the key, or the key itself when the table has no text
        /// for it. A null key gives an empty string.
        /// </summary>
        public string GetTranslationFromKey(string key)
        {
            if (key == null)
            {
                return string.Empty;
            }

            string text;
            if (_texts.TryGetValue(key, out text))
            {
                return text;
            }

            return key;
        }
    }
}
