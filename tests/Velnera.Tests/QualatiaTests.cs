/*
 * Checks QualatiaService and the data models against a .qualatia file, a JSON object whose Catalog
 * field holds Base64 of UTF-8 JSON. GetQualatiaCatalogJson returns the outer fields as Item1 and
 * the decoded catalog as Item2, and SaveQualatiaCatalog takes both back to write the file. Each
 * test works on its own temporary copy of the example file, which some tests overwrite through
 * WriteQualatia. The last two tests check values that model setters derive or round.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velnera.Common.Qualatia;
using Velnera.Common.Qualatia.Models.Data;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 008 QualatiaService 与带逻辑的模型
    /// </summary>
    public class QualatiaTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own file; it is deleted in Dispose.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        public QualatiaTests()
        {
            // Overwrite is true because GetTempFileName has already created the empty file.
            File.Copy(Path.Combine(Sandbox.RepoRoot, "examples", "QualatiaExample", "sample.qualatia"), _file, true);
        }

        /// <summary>
        /// Replaces the whole file with the object's JSON, so tests can build files with or without
        /// a Catalog field.
        /// </summary>
        private void WriteQualatia(object qualatia) => File.WriteAllText(_file, JsonConvert.SerializeObject(qualatia));

        /// <summary>
        /// Encodes a catalog in the order the service decodes it: JSON text, UTF-8 bytes, Base64.
        /// </summary>
        private static string Base64(object catalog) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(catalog)));

        [Fact]
        public void GetPurchaseReadsTheBase64Catalog()
        {
            var purchase = QualatiaService.GetPurchase(_file);

            Assert.Equal("某变电站开关柜采购", purchase.PrjName);
            Assert.Equal("某电力公司", purchase.BidOrg);
            Assert.Equal("标段1", purchase.Subject.Name);
            Assert.Equal("10kV开关柜", purchase.Subject.Package.Name);
            Assert.Equal(1234567.89m, purchase.Subject.Package.PackageTaxSumPrice);
            Assert.Equal("某代理公司_91110000X", purchase.Subject.Package.Agt[0].FullName);
        }

        [Fact]
        public void CatalogJsonHasBothLevelsAndNoCatalogWhenAbsentOrNotAString()
        {
            // Item1 keeps the outer fields as they are, Item2 holds the decoded catalog.
            var json = QualatiaService.GetQualatiaCatalogJson(_file);
            Assert.Equal("其它字段原样保留", json.Item1["Remark"]);
            Assert.Equal("某变电站开关柜采购", json.Item2["PrjName"]);

            // No Catalog field gives a null catalog, and so does a Catalog that is a number
            // instead of a string.
            WriteQualatia(new { PublicKey = "k" });
            Assert.Null(QualatiaService.GetQualatiaCatalogJson(_file).Item2);
            WriteQualatia(new { Catalog = 5 });
            Assert.Null(QualatiaService.GetQualatiaCatalogJson(_file).Item2);
        }

        [Fact]
        public void SaveWritesTheCatalogBackAndKeepsUnknownFields()
        {
            WriteQualatia(new { Catalog = Base64(new { PrjName = "旧", Extra = new { A = 1 } }), Unknown = "u", Flag = true });
            var json = QualatiaService.GetQualatiaCatalogJson(_file);
            json.Item2["PrjName"] = "新";

            // The edited catalog is encoded back into Catalog; outer fields the models do not
            // know, and unknown nested catalog fields such as Extra.A, survive the write.
            QualatiaService.SaveQualatiaCatalog(_file, json.Item1, json.Item2);

            var saved = JObject.Parse(File.ReadAllText(_file));
            Assert.Equal("u", (string)saved["Unknown"]);
            Assert.True((bool)saved["Flag"]);
            var catalog = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)saved["Catalog"])));
            Assert.Equal("新", (string)catalog["PrjName"]);
            Assert.Equal(1, (int)catalog["Extra"]["A"]);
            Assert.Equal("新", QualatiaService.GetPurchase(_file).PrjName);

            // With a null catalog the outer fields are written as given, so Catalog stays the
            // plain string "keep".
            QualatiaService.SaveQualatiaCatalog(_file, new Dictionary<string, object> { { "Catalog", "keep" }, { "Other", 1 } }, null);
            Assert.Equal("keep", (string)JObject.Parse(File.ReadAllText(_file))["Catalog"]);
        }

        [Fact]
        public void SettersDeriveFullNameAndRoundPrices()
        {
            Assert.Equal("公司_123", new AgtFixedDataModel { Code = "123", Name = "公司" }.FullName);
            // FullName is Name, an underscore and Code, whichever of the two is set first.
            Assert.Equal("公司_123", new AgtFixedDataModel { Name = "公司", Code = "123" }.FullName);
            // Prices keep 6 decimals: 1.23456789 becomes 1.234568, and the midpoint 2.0000005 goes
            // down to 2.000000, so a tie rounds to the even digit rather than away from zero.
            var mat = new MatMainModel { AssistPrice = 1.23456789m, AssistTaxPrice = 2.0000005m };
            Assert.Equal(1.234568m, mat.AssistPrice);
            Assert.Equal(2.000000m, mat.AssistTaxPrice);
        }

        [Fact]
        public void TotalsFollowEachEditOfQuantityAndPrice()
        {
            // The total is unit price times quantity, 2.5 × 4 = 10, and is worked out again when
            // quantity changes to 0.
            var item = new PriceRequirementsItems { CmpnUnitPrice = 2.5m, CmpnQtyW = 4 };
            Assert.Equal(10m, item.CmpnTaxTotPrice);
            item.CmpnQtyW = 0;
            Assert.Equal(0m, item.CmpnTaxTotPrice);

            // SumPrice is Quantity × Price and TaxSumPrice adds Rate percent: 2 × 10 = 20 and 20 ×
            // 1.13 = 22.6; with Quantity 3, 30 and 33.9; with Price 0 both become 0.
            var quote = new ProjectDetailQuote { Quantity = 2, Price = 10m, Rate = 13m };
            Assert.Equal(20m, quote.SumPrice);
            Assert.Equal(22.6m, quote.TaxSumPrice);
            quote.Quantity = 3;
            Assert.Equal(30m, quote.SumPrice);
            Assert.Equal(33.9m, quote.TaxSumPrice);
            quote.Price = 0m;
            Assert.Equal(0m, quote.SumPrice);
            Assert.Equal(0m, quote.TaxSumPrice);
        }

        public void Dispose()
        {
            File.Delete(_file);
        }
    }
}
