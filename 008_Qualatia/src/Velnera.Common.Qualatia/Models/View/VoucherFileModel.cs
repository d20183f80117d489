/*
 * Describes one voucher entry: its save path, file name and ID, the suppName and socialCode
 * strings, paired text and PDF file entries, a template name and an enabled flag.
 */
namespace Velnera.Common.Qualatia.Models.View
{
    public class VoucherFileModel
    {
        public string SavePath { get; set; }
        public string QPVoucherFileName { get; set; }
        public string QPVoucherFileID { get; set; }
        public string suppName { get; set; }
        public string socialCode { get; set; }
        public FixedFileModel TxtFile { get; set; }
        public FixedFileModel PdfFile { get; set; }
        public string tmplName { get; set; }
        public bool IsEnable { get; set; }
    }
}
