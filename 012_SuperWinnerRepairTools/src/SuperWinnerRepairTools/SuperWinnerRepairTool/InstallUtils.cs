/*
 * Static entry points that each build a RepairFactory, ask it for the repair object matching the
 * product found in the install folder, and pass one operation on to it. The factory and the repair
 * object are both disposed before the result is returned. When the factory recognises no product,
 * CreateRepair yields null and every method returns false without doing anything.
 */
namespace Velnera.Utils
{
    public class InstallUtils
    {
        /// <summary>
        /// The protected constructor keeps callers on the static methods.
        /// </summary>
        protected InstallUtils()
        {
        }

        public static bool Install()
        {
            var result = false;
            using (var repairFactory = new RepairFactory())
            {
                using (var repair = repairFactory.CreateRepair())
                {
                    // A using block accepts a null resource, so this null check only guards the
                    // Install call; null means no supported product was detected.
                    result = repair != null && repair.Install();
                }
            }
            return result;
        }

        public static bool UnInstall()
        {
            var result = false;
            using (var repairFactory = new RepairFactory())
            {
                using (var repair = repairFactory.CreateRepair())
                {
                    result = repair != null && repair.UnInstall();
                }
            }
            return result;
        }

        public static bool Repair4Start()
        {
            var result = false;
            using (var repairFactory = new RepairFactory())
            {
                using (var repair = repairFactory.CreateRepair())
                {
                    result = repair != null && repair.Repair4Start();
                }
            }
            return result;
        }

        public static bool ManualRepair(string excelExePath, string excelVersion)
        {
            var result = false;
            using (var repairFactory = new RepairFactory())
            {
                using (var repair = repairFactory.CreateRepair())
                {
                    result = repair != null && repair.ManualRepair(excelExePath, excelVersion);
                }
            }
            return result;
        }
    }
}
