/*
 * A remotable object that hands each incoming DataSet or file path to a handler held in a static
 * property, so every instance runs whatever handler was assigned there.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
namespace RemoteObj
{
    public class RemoteObject : MarshalByRefObject, IRemoteObject
    {
        public static Action<DataSet> InsertExWinner2Action { get; set; }
        public static Action<string> UploadWinnerFileAction { get; set; }
        public bool IsExcelActiveSheet()
        {
            // Returns true without checking anything.
            return true;
        }
        public void InsertExWinner2(DataSet spData)
        {
            // If no handler is assigned, the call does nothing.
            InsertExWinner2Action?.Invoke(spData);
        }
        public void UploadWinnerFile(string file)
        {
            UploadWinnerFileAction?.Invoke(file);
        }
    }
    public interface IRemoteObject
    {
        void UploadWinnerFile(string file);
        void InsertExWinner2(DataSet spData);
        bool IsExcelActiveSheet();
    }
}
