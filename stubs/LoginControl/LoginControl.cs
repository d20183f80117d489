// 替身（stand-in）：产品的登录组件 Velnera.LoginControl（单点登录），只有 009 调用的成员。
// 服务地址来自应用程序配置（appSettings 的 DhubUrl、DhubAPI）；票据是宿主程序登录时得到的那一个；
// 这里没有登录服务，重新取票据总是失败。
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using log4net;

namespace Velnera.LoginControl
{
    /// <summary>
    /// 数据访问结果
    /// </summary>
    public enum DataLayerResult
    {
        Sucess,
        Failed
    }

    /// <summary>
    /// 服务地址（来自应用程序配置）
    /// </summary>
    public static class SsoCommonDefine
    {
        /// <summary>Dhub 网站地址</summary>
        public static string DhubUrl = ConfigurationManager.AppSettings["DhubUrl"];

        /// <summary>Dhub 接口地址，以“/”结尾</summary>
        public static string DhubAPI = ConfigurationManager.AppSettings["DhubAPI"];
    }

    /// <summary>
    /// 需要登录票据的数据访问基类
    /// </summary>
    public class SsoDataLayer
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(SsoDataLayer));

        /// <summary>宿主程序登录得到的票据</summary>
        public static string m_Ticket;

        /// <summary>重新登录取得票据：替身没有登录服务，总是失败</summary>
        public static DataLayerResult GetAuthorizationTicket()
        {
            log.Warn("登录组件替身：无法重新取得票据");
            return DataLayerResult.Failed;
        }
    }
}

namespace Velnera.LoginControl.Utils
{
    /// <summary>
    /// 其它工具类
    /// </summary>
    public static class SsoOtherUtils
    {
        private static string _installPath;

        /// <summary>客户端安装根路径，默认为本程序集所在目录</summary>
        public static string InstallPath
        {
            get { return _installPath ?? (_installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); }
            set { _installPath = value; }
        }
    }
}
