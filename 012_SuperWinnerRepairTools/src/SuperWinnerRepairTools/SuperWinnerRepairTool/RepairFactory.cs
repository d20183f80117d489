/*
 * Chooses which repair implementation to use by probing the install folder once, at construction.
 * An ExWinner .xll marks the ExWinner product and SuperWinner.dll marks SuperWinner. CreateRepair
 * then maps that choice to a new RepairExWinner or RepairSuperWinner, or to null when nothing was
 * found.
 */
using System;
using System.IO;

namespace Velnera.Utils
{
    public class RepairFactory : IDisposable
    {
        private string _repairType = string.Empty;

        public RepairFactory()
        {
            GetRepairType();
        }

        private void GetRepairType()
        {
            var path = RepairInstall.InstallPath.ToLower();
            if (File.Exists(Path.Combine(path, "ExWinner.xll")) ||
                File.Exists(Path.Combine(path, "ExWinner64.xll")))
            {
                _repairType = "exwinner";
            }
            // This check runs after the ExWinner files, so a folder holding both ExWinner64.xll
            // and SuperWinner.dll is treated as SuperWinner.
            if (File.Exists(Path.Combine(path, "SuperWinner.dll")))
            {
                _repairType = "SuperWinner";
            }
            if (string.IsNullOrEmpty(_repairType))
                Console.WriteLine("无法检测出当前是需修复的软件类别!");
        }

        public RepairInstall CreateRepair()
        {
            RepairInstall instance = null;
            // The case labels must match the exact strings set in GetRepairType; an empty type
            // matches no label and returns null.
            switch (_repairType)
            {
                case "exwinner":
                    instance = new RepairExWinner();
                    break;
                case "SuperWinner":
                    instance = new RepairSuperWinner();
                    break;
            }

            return instance;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion
    }
}
