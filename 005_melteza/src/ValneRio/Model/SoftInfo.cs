/*
 * Software name and version attached to every collected entry.
 */
namespace ValneRio.Model
{
    public class SoftInfo
    {
        public string soft_name { get; set; } = "";

        public string soft_version { get; set; } = "";
    }
}
