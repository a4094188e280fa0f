/*
 * Shared helpers for Backup and Restore: a recursive folder copy and the audit writer.
 * LeaveAuditTrail sends one message to the app_leave_audit_trail stored procedure on its own
 * connection and transaction. When asked, it then appends the message to the caller's list via
 * RecordAuditMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading;

namespace IRISBackupRestore
{
    internal class Utility
    {
        #region Internal Static Methods
        // Static Class Methods
        internal static void Copy(DirectoryInfo vDirSource, DirectoryInfo vDirDestination)
        {
            // k is the index of the next directory to scan in _vDirectoryCollection.
            int k = 0;
            List<DirectoryInfo> _vDirectoryCollection = new List<DirectoryInfo>();
            List<FileInfo> _vFileCollection = new List<FileInfo>();

            try
            {
                //Add source directory to Collection
                _vDirectoryCollection.Add(vDirSource);

                // This is a breadth-first walk: the list grows while k scans it, so each subfolder
                // found is itself scanned later. The do-while runs at least once and reads the
                // source root, which throws if the source does not exist.
                do
                {
                    foreach (DirectoryInfo _vDir in _vDirectoryCollection[k].GetDirectories())
                        _vDirectoryCollection.Add(_vDir);
                    foreach (FileInfo _vFile in _vDirectoryCollection[k].GetFiles())
                        _vFileCollection.Add(_vFile);
                    k++;

                } while (k < _vDirectoryCollection.Count); //check if the read all directories    

                //create all directories 
                foreach (DirectoryInfo _vDir in _vDirectoryCollection)
                {
                    // Entries that disappeared from disk between listing and copying are skipped.
                    if (_vDir.Exists)
                    {
                        // The target path is the destination root plus the part of the source path
                        // after the source prefix. For the source root itself that part is empty,
                        // so the destination root is created. All directories are made before any
                        // file is copied, so every file's target folder exists.
                        string strNewDirectory = vDirDestination.FullName + Path.DirectorySeparatorChar + _vDir.FullName.Remove(0, vDirSource.FullName.Length);
                        Directory.CreateDirectory(strNewDirectory);
                    }
                }

                //copy all files
                foreach (FileInfo _vFile in _vFileCollection)
                {
                    if (_vFile.Exists)
                    {
                        string strNewFile = vDirDestination.FullName + Path.DirectorySeparatorChar + _vFile.FullName.Remove(0, vDirSource.FullName.Length);
                        // Passing true overwrites an existing file of the same name; files that
                        // exist only at the destination are left alone.
                        _vFile.CopyTo(strNewFile, true);
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        internal static void LeaveAuditTrail(List<AuditMessage> vAuditMessageCollection, string vConnectionString, AuditMessage vAuditMessage, bool vRecordAuditMessage)
        {
            // Each call opens a new connection and commits its own transaction, so every audit row
            // is stored independently. A failure here propagates before the message is appended to
            // the list.
            using (SqlConnection vConn = new SqlConnection(vConnectionString))
            {
                vConn.Open();

                // Instantiate a new command with a query and connection
                SqlCommand vCmd = new SqlCommand("app_leave_audit_trail");
                vCmd.CommandType = System.Data.CommandType.StoredProcedure;
                vCmd.Connection = vConn;
                SqlTransaction vTrans;
                vTrans = vConn.BeginTransaction();
                vCmd.Transaction = vTrans;

                // Create and add Parameters to the Parameters collection.
                SqlParameter vSqlParameter;

                //  Parameter - ProcName
                vSqlParameter = vCmd.CreateParameter();
                vSqlParameter.ParameterName = "@ProcName";
                vSqlParameter.SqlDbType = System.Data.SqlDbType.VarChar;
                vSqlParameter.Value = vAuditMessage.ProcName;
                vCmd.Parameters.Add(vSqlParameter);

                //  Parameter - TimeStamp
                vSqlParameter = vCmd.CreateParameter();
                vSqlParameter.ParameterName = "@TimeStamp";
                vSqlParameter.SqlDbType = System.Data.SqlDbType.DateTime;
                vSqlParameter.Value = vAuditMessage.TimeStamp;
                vCmd.Parameters.Add(vSqlParameter);

                //  Parameter - UserName
                vSqlParameter = vCmd.CreateParameter();
                vSqlParameter.ParameterName = "@UserName";
                vSqlParameter.SqlDbType = System.Data.SqlDbType.VarChar;
                vSqlParameter.Value = vAuditMessage.UserName;
                vCmd.Parameters.Add(vSqlParameter);

                //  Parameter - Status
                vSqlParameter = vCmd.CreateParameter();
                vSqlParameter.ParameterName = "@Status";
                vSqlParameter.SqlDbType = System.Data.SqlDbType.Int;
                vSqlParameter.Value = vAuditMessage.Status;
                vCmd.Parameters.Add(vSqlParameter);

                //  Parameter - TheDetails
                vSqlParameter = vCmd.CreateParameter();
                vSqlParameter.ParameterName = "@TheDetails";
                vSqlParameter.SqlDbType = System.Data.SqlDbType.VarChar;
                vSqlParameter.Value = vAuditMessage.TheDetails;
                vCmd.Parameters.Add(vSqlParameter);

                // - Execute Stored Procedure
                vCmd.ExecuteNonQuery();

                // - Commit Transaction
                vTrans.Commit();

                // - Close the connection
                vConn.Close();
            }

            // The append to the list happens only after the commit. Restore passes false when
            // replaying messages that are already in the list.
            if (vRecordAuditMessage)
            {
                RecordAuditMessage(vAuditMessageCollection, vAuditMessage);
            }
        }
        internal static void RecordAuditMessage(List<AuditMessage> vAuditMessageCollection, AuditMessage vAuditMessage)
        {
            // Each recorded message waits 50 ms before it is added, so a run with 20 messages
            // spends at least one second here.
            Thread.Sleep(50);
            vAuditMessageCollection.Add(vAuditMessage);
        }
        #endregion
    }
}
