/*
 * Describes one attached file by Guid ID, name, path and an enabled flag.
 */
using System;


namespace Velnera.Common.Qualatia.Models.View
{
    public class FixedFileModel
    {
        public Guid ID { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsEnable { get; set; }
    }
}
