/*
 * Tests create one per fact in a using block, or keep one for a test instance's lifetime, so
 * FileUtil and the migration code start from an empty folder. Dispose removes the folder and
 * ignores any failure to delete it.
 */
using System;
using System.IO;
using System.Reflection;

namespace MitaLia.Tests
{
    /// <summary>
    /// Points the program's device folder and its files at a new temporary folder, and clears
    /// FileUtil's cache of Updates.json.
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        internal string Path { get; private set; }

        internal TestFolder()
        {
            // The GUID in N format is 32 hex digits without dashes, which keeps separate runs
            // apart. Path ends with a separator.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mitalia-" + Guid.NewGuid().ToString("N")) + System.IO.Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path);
            SharedCommon.DEVICE_FOLDER_PATH = Path;
            SharedCommon.SOFTPAQ_FOLDER_PATH = System.IO.Path.Combine(Path, "Softpaq") + System.IO.Path.DirectorySeparatorChar;
            SharedCommon.UPDATE_FILE_PATH = System.IO.Path.Combine(Path, "Updates.json");
            SharedCommon.UPDATE_SIMPLE_FILE_PATH = System.IO.Path.Combine(Path, "UpdatesLight.json");
            SharedCommon.UPDATE_SETTING_FILE_PATH = System.IO.Path.Combine(Path, "UpdatesSettings.json");
            SharedCommon.UPDATE_META_FILE_PATH = System.IO.Path.Combine(Path, "UpdatesMeta.json");
            // The static cancel flag is reset so a cancellation left by an earlier test cannot
            // carry over.
            SharedCommon.IsAppCancelled = false;
            ClearUpdateCache();
        }

        /// <summary>Makes FileUtil read Updates.json again instead of its cache.</summary>
        internal static void ClearUpdateCache()
        {
            // The static field is set through reflection with a null target. GetField returns null
            // if the field is renamed, and then SetValue throws a NullReferenceException.
            typeof(FileUtil).GetField("_cacheUpdates", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
