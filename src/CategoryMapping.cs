using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace MitaLia
{
    public class CategoryMapping
    {
        private static List<CategoryMapping> _categoryMappings;

        public string Name { get; set; }

        public List<string> Map { get; set; }

        /// <summary>
        /// Loads and caches the embedded mapping on first call, then returns the group of the last
        /// entry whose Map matches raw; no match gives Category.Placeholder.
        /// </summary>
        public static Category Get(string raw)
        {
            string resourcecategory;

            // fill the client's UpdateCategory.json content temp memory to speed up queries.
            if (null == _categoryMappings)
            {
                string requirementContent = Encoding.UTF8.GetString(Resource.UpdateCategory);
                requirementContent = requirementContent.Replace("\r\n", string.Empty);

                // Drops everything before the first '[' so the text parses as a JSON array;
                // content without '[' throws here.
                requirementContent = requirementContent.Substring(requirementContent.IndexOf("["));
                JavaScriptSerializer Serializer = new JavaScriptSerializer();
                _categoryMappings = Serializer.Deserialize<List<CategoryMapping>>(requirementContent);
            }

            resourcecategory = "";
            foreach ( var cate in _categoryMappings)
            {
                foreach (string map in cate.Map)
                {
                    // string.Replace used just to make SSF ids of software client compatible with UpdateCategory.josn.
                    string strmap1 = map.Replace(" - ", "-");
                    string strmap2 = strmap1.Replace(", ", ",");
                    if (map == raw || strmap1 == raw || strmap2 == raw)
                    {
                        // No break, so if several entries match, the last one wins.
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

                default:
                    return Category.Placeholder;
            }
        }
    }
}
