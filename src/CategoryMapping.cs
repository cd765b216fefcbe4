/*
 * Maps a raw update category string to a Category value. The name-to-alias lists come from the
 * UpdateCategory resource and are cached statically after the first call to Get.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace MitaLia
{
    public class CategoryMapping
    {
        /// <summary>
        /// Stays null until the first Get loads it, and is reused after that.
        /// </summary>
        private static List<CategoryMapping> _categoryMappings;

        public string Name { get; set; }

        public List<string> Map { get; set; }

        public static Category Get(string raw)
        {
            string resourcecategory;

            // Keep the UpdateCategory.json content in memory to speed up later queries.
            if (null == _categoryMappings)
            {
                string mappingJson = Encoding.UTF8.GetString(Resource.UpdateCategory);
                mappingJson = mappingJson.Replace("\r\n", string.Empty);

                // Drops everything before the first '[' so only the JSON array is deserialized;
                // with no '[' IndexOf returns -1 and Substring throws.
                mappingJson = mappingJson.Substring(mappingJson.IndexOf("["));
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                _categoryMappings = serializer.Deserialize<List<CategoryMapping>>(mappingJson);
            }

            resourcecategory = "";
            // Every alias of every mapping is checked with no early exit, so if aliases in several
            // mappings match, the last one wins; no match leaves the empty string.
            foreach ( var cate in _categoryMappings)
            {
                foreach (string map in cate.Map)
                {
                    // string.Replace used just to make SSF ids of software client compatible with UpdateCategory.json.
                    string strmap1 = map.Replace(" - ", "-");
                    // For example the alias "A - B, C" is also tried as "A-B, C" and "A-B,C".
                    string strmap2 = strmap1.Replace(", ", ",");
                    if (map == raw || strmap1 == raw || strmap2 == raw)
                    {
                        resourcecategory = cate.Name;
                    }
                }
            }

            switch (resourcecategory)
            {
                case "HPPC_Video":
                    return Category.Video;

                case "HPPC_Audio":
                    return Category.Audio;

                case "HPPC_Connections":
                    return Category.Network;

                case "Printer_GeneralSpecifications":
                    return Category.Printer;

                // Unmatched input ends as Placeholder, as do names not listed here.
                default:
                    return Category.Placeholder;
            }
        }
    }
}
