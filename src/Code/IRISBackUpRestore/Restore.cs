/*
 * Restores a backup made by Backup.Create. It reads the picture map file in the backup folder and
 * copies each backed-up picture folder back over its original. It then restores the IRIS_RM and
 * IRIS_Core databases from their .bak files. Audit rows go through Utility.LeaveAuditTrail on the
 * IRIS_Core connection string and are also collected in memory; after IRIS_Core is restored, the
 * collected messages are sent to the audit procedure again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace IRISBackupRestore
{
    public class Restore
    {
        // Class Fields
        private List<AuditMessage> _vAuditMessageCollection;
        private int _vIndex;
        private string _vIRIS_Core_ConnectionString;
        private string _vUserName;

        // Class Construction
        public Restore()
        {
            _vAuditMessageCollection = new List<AuditMessage>();
        }

        #region Public Methods
        // Class Methods
        public int RestoreFromBackUp(string vBackUpFolderName, string vIRIS_RM_ConnectionString, string vIRIS_Core_ConnectionString, string vUserName)
        {
            // Returns -1 if the map file is missing, a copy fails, or a database restore fails.
            int vRetVal = -1;

            try
            {
                _vIRIS_Core_ConnectionString = vIRIS_Core_ConnectionString;
                _vUserName = vUserName;

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore From BackUp Request -> Begin"), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, String.Format("Restore Using Backup At: {0} -> Begin", vBackUpFolderName)), true);

                // The map file holds one "backupFolder,originalFolder" line per picture folder, as
                // written by Backup.CreatePictureBackup. If the file is absent, the StreamReader
                // throws and no folder or database is touched.
                using (StreamReader sr = new StreamReader(Path.Combine(vBackUpFolderName, "PictureToOrigFolderMap.txt")))
                {
                    string mapFolderSpec;
                    string[] mapFolderArray = new string[0];
                    DirectoryInfo _vBackupSource;
                    DirectoryInfo _vBackupDest;

                    while ((mapFolderSpec = sr.ReadLine()) != null)
                    {
                        // Split Map File Entry Into 2 Folders - BackupSource And BackupDestination
                        mapFolderArray = mapFolderSpec.Split(",".ToCharArray());
                        _vBackupSource = new DirectoryInfo(mapFolderArray[0]);
                        // A line with no comma has no element at index 1, so this throws and the
                        // restore ends with -1.
                        _vBackupDest = new DirectoryInfo(mapFolderArray[1]);

                        // The original folder is cleared only when the backup copy exists. If the
                        // copy is missing, the original stays, Utility.Copy throws on the missing
                        // source, and the restore stops with -1 before any database step.
                        if (_vBackupDest.Exists && _vBackupSource.Exists)
                        {
                            // The recursive delete removes files that are absent from the backup,
                            // so the folder ends up matching the backup instead of being merged
                            // with it.
                            _vBackupDest.Delete(true);
                        }

                        // Create Destination (Restore) Folder Structure
                        _vBackupDest.Create();

                        // Record Audit Message
                        Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                            new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, String.Format(
                            "Copy Content From {0} to {1} -> Begin", _vBackupSource.FullName, _vBackupDest.FullName)), true);

                        // Copy The Backup Folder Structure  Back To The BackUp Destination Folder Structure
                        Utility.Copy(_vBackupSource, _vBackupDest);

                        // Record Audit Message
                        Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                            new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, String.Format(
                            "Copy Content From {0} to {1} -> Complete", _vBackupSource.FullName, _vBackupDest.FullName)), true);
                    }
                }

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore DB IRIS_RM From Backup -> Begin"), true);

                // Restore IRIS_RM From The BackUpFolderName Folder
                RestoreDatabase(vIRIS_RM_ConnectionString, vBackUpFolderName, "IRIS_RM");

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore DB IRIS_RM From Backup -> Complete"), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore DB IRIS_Core From Backup -> Begin"), true);

                // Restore IRIS_Core From BackUpFolderName Name Folder
                RestoreDatabase(vIRIS_Core_ConnectionString, vBackUpFolderName, "IRIS_Core");

                // Record Audit Message
                Utility.RecordAuditMessage(_vAuditMessageCollection, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore DB IRIS_Core From Backup -> Complete"));

                // Leave Restore Complete Message After All Previous Information Has Been Written To the Audit Trail
                foreach (AuditMessage am in _vAuditMessageCollection)
                {
                    // Passing false sends each message to the audit procedure without appending it
                    // again, which also keeps the list unchanged while foreach enumerates it;
                    // changing it would throw InvalidOperationException. Because the IRIS_Core
                    // database has just been replaced, this replays every message of the run,
                    // including the IRIS_Core Complete entry that was only recorded in memory.
                    Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, am, false);
                }

                // This is set before the last audit write, so if only that write throws, the catch
                // still returns 0.
                vRetVal = 0;

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "Restore From BackUp Request -> Complete"), true);
                    
                return vRetVal;
            }
            catch (Exception e)
            {
                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString, 
                    new AuditMessage("BackUpRestore.Restore.RestoreFromBackUp", vUserName, 0, "ERROR -> " + e.ToString()), true);

                // The catch only logs; folders already replaced and databases already restored are
                // not rolled back.
                return vRetVal;
            }
        }
        #endregion

        #region Internal Static Methods
        // Static Class Methods
        internal static void RestoreDatabase(string vConnectionString, string vBackupFolderSpec, string vDBName)
        {
            // As in Backup.BackupDatabase, the file name comes from the connection's database and
            // not from vDBName, so <folder>\<database>.bak must exist for each connection string.
            using (SqlConnection vConn = new SqlConnection(vConnectionString))
            {
                vConn.Open();
                vDBName = vConn.Database;
                // The connection moves to master before the restore, because SQL Server cannot
                // restore a database that this session is still using.
                vConn.ChangeDatabase("master");
                ServerConnection vServerConnection = new ServerConnection(vConn);
                Microsoft.SqlServer.Management.Smo.Server vServer = new Microsoft.SqlServer.Management.Smo.Server(vServerConnection);
                BackupDeviceItem vBackupDeviceItem =
                    new BackupDeviceItem(Path.Combine(vBackupFolderSpec, string.Format("{0}.bak", vDBName)), DeviceType.File);
                Microsoft.SqlServer.Management.Smo.Restore restore = new Microsoft.SqlServer.Management.Smo.Restore();
                restore.Devices.Add(vBackupDeviceItem);
                // NoRecovery set to false brings the database online after this single restore,
                // and ReplaceDatabase overwrites the existing database of that name.
                restore.NoRecovery = false;
                restore.ReplaceDatabase = true;
                restore.Database = vDBName;
                restore.SqlRestore(vServer);
            }
        }
        #endregion

        #region Public GetAuditMessageCollectionMethods
        /// <summary>
        /// Same reader as in Backup: it resets to the first message, formatted as "yyyy-MM-dd
        /// HH:mm:ss details", or returns null if there are none.
        /// </summary>
        public string GetFirstAuditMessage()
        {
            if (_vAuditMessageCollection.Count > 0)
            {
                _vIndex = 0;
                return string.Format("{0} {1}", _vAuditMessageCollection[_vIndex].TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), _vAuditMessageCollection[_vIndex].TheDetails);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// The replay loop adds no entries, so each message of the run appears once while stepping
        /// through here.
        /// </summary>
        public string GetNextAuditMessage()
        {
            _vIndex++;

            if (_vIndex < _vAuditMessageCollection.Count)
            {
                return string.Format("{0} {1}", _vAuditMessageCollection[_vIndex].TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), _vAuditMessageCollection[_vIndex].TheDetails);
            }
            else
            {
                return null;
            }
        }
        #endregion
    }
}
