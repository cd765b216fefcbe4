/*
 * Reads files embedded in the assembly under "MitaLia.Resources.", returning the category JSON as
 * bytes and the HTML page as UTF-8 text.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace MitaLia
{
    /// <summary>
    /// Files shipped inside the program.
    /// </summary>
    internal static class Resource
    {
        internal static byte[] UpdateCategory
        {
            get { return Read("UpdateCategory.json"); }
        }

        internal static string GARRIRACollectedData
        {
            get { return Encoding.UTF8.GetString(Read("GARRIRACollectedData.html")); }
        }

        private static byte[] Read(string name)
        {
            // Each call reads the whole resource anew; a name that is not embedded gives a null
            // stream, so CopyTo throws.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MitaLia.Resources." + name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
