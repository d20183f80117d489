/*
 * User and tenant details that Login attaches to every later collected entry.
 */
namespace ValneRio.Model
{
    public class UserInfo
    {
        public string user_id { get; set; } = "";

        public string user_name { get; set; } = "";

        public string tenant_id { get; set; } = "";

        public string tenant_name { get; set; } = "";

        public string mobile { get; set; } = "";
    }
}
