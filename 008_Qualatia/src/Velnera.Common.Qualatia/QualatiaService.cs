/*
 * Reads and writes a JSON container file whose Catalog property holds a second JSON document,
 * stored as Base64 of its UTF-8 text. GetPurchase decodes that catalog straight into a Purchase.
 * GetQualatiaCatalogJson returns the outer object and the decoded catalog as two dictionaries.
 * SaveQualatiaCatalog re-encodes the catalog into the outer dictionary and writes the whole file
 * back, so other outer properties are kept.
 */
using Velnera.Common.Qualatia.Models.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace Velnera.Common.Qualatia
{
    public static class QualatiaService
    {
        public static Purchase GetPurchase(string fileName)
        {
            var data=JsonConvert.DeserializeObject<QUALATIAModel>(File.ReadAllText(fileName));
            // Convert.FromBase64String throws FormatException on invalid Base64 and
            // ArgumentNullException when Catalog is missing.
            var cat = Convert.FromBase64String(data.Catalog);
            var txt = Encoding.UTF8.GetString(cat);
            return JsonConvert.DeserializeObject<Purchase>(txt);
        }
        public static  System.Tuple<Dictionary<string,object>,Dictionary<string,object>>  GetQualatiaCatalogJson(string fileName)
        {
            var qualatiaJson= JsonConvert.DeserializeObject<Dictionary<string,object>>(File.ReadAllText(fileName));
            Dictionary<string,object> catalogJson = null;
            // If Catalog is absent or is not a JSON string, catalogJson stays null, so the caller
            // gets a null second item rather than an exception.
            if (qualatiaJson.TryGetValue("Catalog", out var val)){             
                if(val is string catalog)
                {
                    var cat=Convert.FromBase64String(catalog);
                    catalogJson= JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(cat));
                }
            }
            return new Tuple<Dictionary<string,object>,Dictionary<string,object>>(qualatiaJson,catalogJson);
        }
        public static void SaveQualatiaCatalog(string fileName,Dictionary<string,object>qualatia,Dictionary<string,object>catalog)
        {
            // A null catalog skips re-encoding, so the Catalog value already in the outer
            // dictionary is written unchanged.
            if(catalog!=null)
            {
                var cat=JsonConvert.SerializeObject(catalog);
                qualatia["Catalog"]=Convert.ToBase64String(Encoding.UTF8.GetBytes(cat));
            }
            var text=JsonConvert.SerializeObject(qualatia);
            File.WriteAllText(fileName,text);
        }
    }
}
