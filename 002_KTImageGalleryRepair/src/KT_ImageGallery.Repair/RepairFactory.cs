/*
 * Picks and runs the repair for the image gallery tool. The RepairFactory constructor sets the
 * repair type to "imagegallery", and CreateRepair maps that type to a new RepairImageGallery.
 * InstallUtils.Install builds the factory, creates the repair and calls its Install method. The
 * using blocks dispose both objects even if Install throws.
 */
using System;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace Velnera.Utils
{
    public class RepairFactory : IDisposable
    {
        /// <summary>
        /// 用于保存修复插件的类型
        /// </summary>
        private string _repairType = "";
        public RepairFactory()
        {
            GetRepairType();
        }

        /// <summary>
        /// 获取修复插件的类型
        /// </summary>
        private void GetRepairType()
        {
            _repairType = "imagegallery";
        }

        /// <summary>
        /// 工厂模式创建出相应的对象
        /// </summary>
        /// <returns></returns>
        public RepairInstall CreateRepair()
        {
            RepairInstall repair = null;
            // Only "imagegallery" is recognised; any other type would leave repair null, and
            // Install would then fail when it dereferences it.
            if (_repairType == "imagegallery")
            {
                repair = new RepairImageGallery();
            }
            return repair;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }
    }

    /// <summary>
    /// 安装修复文件
    /// </summary>
    public static class InstallUtils
    {
        /// <summary>
        /// 使用工厂类创建相应的抽象修复类，然后激活其中的安装方法
        /// </summary>
        /// <returns></returns>
        public static bool Install()
        {
            bool isOK = false;
            using (RepairFactory factory = new RepairFactory())
            {
                using (RepairInstall install = factory.CreateRepair())
                {
                    // RepairImageGallery.Install catches its own exceptions and reports failure as
                    // false, so isOK is the repair's real result.
                    isOK = install.Install();
                }
            }
            return isOK;
        }
    }
}
