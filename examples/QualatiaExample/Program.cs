/*
 * Prints the purchase details of a .qualatia file, reads its catalog JSON, appends a suffix to
 * PrjName and saves it, then prints the details again from the saved file.
 */
using System;
using Velnera.Common.Qualatia;

namespace QualatiaExample
{
    /// <summary>
    /// 008 的示例：读取 .qualatia 文件，修改采购目录中的一个字段并保存，再读回。
    /// 用法：QualatiaExample.exe 文件（例如随示例发布的 sample.qualatia 的副本）
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string file = args[0];
            Print(file);

            // The result is a pair: Item1 is passed back unchanged on save, and Item2 holds the
            // editable fields such as PrjName.
            var json = QualatiaService.GetQualatiaCatalogJson(file);
            // The suffix is appended on every run, so running twice on the same file leaves it
            // there twice.
            json.Item2["PrjName"] = json.Item2["PrjName"] + "（二次报价）";
            QualatiaService.SaveQualatiaCatalog(file, json.Item1, json.Item2);
            Console.WriteLine("saved");

            // The second Print reads the file again, so it shows the result of the save.
            Print(file);
        }

        private static void Print(string file)
        {
            var purchase = QualatiaService.GetPurchase(file);
            Console.WriteLine("项目名称: " + purchase.PrjName);
            Console.WriteLine("招标单位: " + purchase.BidOrg);
            Console.WriteLine("标段: " + purchase.Subject.Name);
            Console.WriteLine("标包: " + purchase.Subject.Package.Number + " " + purchase.Subject.Package.Name);
        }
    }
}
