using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace MitaLia.Localization
{
    /// <summary>
    /// The program's own texts, from the English table shipped in the program.
    /// </summary>
    internal class TranslationManager
    {
        private static readonly TranslationManager _instance = new TranslationManager();
        private readonly Dictionary<string, string> _strings;

        private TranslationManager()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MitaLia.Localization.Strings.en.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                _strings = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
            }
        }

        internal static TranslationManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// An unknown key gives the key itself.
        /// </summary>
        internal string GetString(string key)
        {
            string text;
            return key != null && _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
