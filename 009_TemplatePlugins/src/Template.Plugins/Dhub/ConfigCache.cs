/*
 * Exposes the Dhub web address, read from the shared SSO settings, under this namespace.
 */
using Velnera.LoginControl;

namespace Velnera.Dhub.Template
{
    public static class ConfigCache
    {
        public static string DhubUrl
        {
            get
            {
                return SsoCommonDefine.DhubUrl;
            }
        }
    }
}
