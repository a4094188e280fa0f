/*
 * Creates and deletes backup folders. Create makes a time-stamped folder, copies each configured
 * picture folder into numbered subfolders, and writes a map file pairing each copy with its
 * origin. It then backs up two SQL Server databases into .bak files in the same folder. Steps are
 * bracketed by Begin and Complete audit rows written through Utility.LeaveAuditTrail, which also
 * appends each message to an in-memory list. Afterwards, callers can read that list with
 * GetFirstAuditMessage followed by repeated GetNextAuditMessage calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace IRISBackupRestore
{
    public class Backup
    {
        // Class Fields
        private List<AuditMessage> _vAuditMessageCollection;
        /// <summary>
        /// Read position for GetFirstAuditMessage and GetNextAuditMessage; it defaults to 0.
        /// </summary>
        private int _vIndex;
        private string _vIRIS_Core_ConnectionString;
        private string _vProcName;
        private string _vUserName;

        // Class Construction
        public Backup()
        {
            // The list lives as long as the object, so messages from successive Delete and Create
            // calls on one instance accumulate in it.
            _vAuditMessageCollection = new List<AuditMessage>();
        }

        #region Public Methods
        // Class Methods
        public int Delete(string vFolderName, string vIRIS_Core_ConnectionString, string vUserName)
        {
            // This stays -1 unless the directory is removed. The catch block returns this same
            // variable, so if the deletion succeeds and only the final audit write throws, 0 is
            // still returned.
            int vRetVal = -1;

            try
            {
                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Delete", vUserName, 0, "Delete BackUp Directory Request -> Begin"), true);

                // Instantiate The Directory
                DirectoryInfo _vSourceDir = new DirectoryInfo(vFolderName);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Delete", vUserName, 0, String.Format("Delete Directory: {0} -> Begin", _vSourceDir.FullName)), true);

                // A missing directory is not treated as already done: it throws, and the catch
                // logs the error and returns -1.
                if (_vSourceDir.Exists)
                {
                    // Passing true deletes recursively, removing every subfolder and file, such as
                    // the .bak files and picture copies.
                    _vSourceDir.Delete(true);
                    vRetVal = 0;

                    // Record Audit Message
                    Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                        new AuditMessage("BackUpRestore.BackUp.Delete", vUserName, 0, String.Format("Delete Directory: {0} -> Complete", _vSourceDir.FullName)), true);

                }
                else
                {
                    throw new ApplicationException(string.Format("The Directory: {0} does not exist.", _vSourceDir.FullName));
                }

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Delete", vUserName, 0, "Delete BackUp Directory Request -> Complete"), true);

                return vRetVal;
            }
            catch (Exception e)
            {
                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Delete", vUserName, 0, "ERROR -> " + e.ToString()), true);

                // Any exception from the deletion or the auditing ends here. If the audit write
                // inside this block itself throws, that exception leaves the method instead of a
                // return value.
                return vRetVal;
            }
        }
        /// <summary>
        /// Returns 0 on success and -1 on failure. vPictureFolders is a comma-separated list of
        /// folders relative to vWebSitePath: "Pics,Img" gives two CreatePictureBackup calls that
        /// fill Picture-0 and Picture-1. An empty string splits into one empty entry, so
        /// Path.Combine yields vWebSitePath itself and the whole site is copied. Picture copies run
        /// before the IRIS_RM backup, which runs before the IRIS_Core backup.
        /// </summary>
        public int Create(string vWebSitePath, string vSystemBackupFolderPath, string vPictureFolders, string vIRIS_RM_ConnectionString, string vIRIS_Core_ConnectionString, string vUserName)
        {
            // This is set to 0 only after every step has finished. On failure the catch only logs,
            // so any folder, map lines or .bak files already written stay on disk.
            int vRetVal = -1;
            string[] vPictureFolders_SplitArray = new string[0];

            try
            {
                // These fields must be assigned before the picture loop, because
                // CreatePictureBackup reads them for its own audit rows.
                _vIRIS_Core_ConnectionString = vIRIS_Core_ConnectionString;
                _vProcName = "BackUpRestore.BackUp.Create";
                _vUserName = vUserName;

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create BackUp Request -> Begin"), true);

                // Create BackUp Directory Structure
                DirectoryInfo _vDirectoryStructure = new DirectoryInfo(Path.Combine(vSystemBackupFolderPath, string.Format("IRIS-Backup-{0}-{1}",
                    DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmmss"))));
                // The folder name comes from the local date and time in the form
                // IRIS-Backup-yyyyMMdd-HHmmss. This check rejects only a plain file with that
                // name, since File.Exists is false for a directory, and DirectoryInfo.Create does
                // nothing if the directory already exists.
                if (File.Exists(_vDirectoryStructure.FullName))
                {
                    throw new ApplicationException(String.Format("Trying To Create An Existing File - {0}", _vDirectoryStructure.FullName));
                }

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, String.Format("Create Back Directory: {0} -> Begin", _vDirectoryStructure.FullName)), true);

                _vDirectoryStructure.Create();

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, String.Format("Create Back Directory: {0} -> Complete", _vDirectoryStructure.FullName)), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create Picture BackUps -> Begin"), true);

                // Establish Picture Map File
                using (StreamWriter sw = new StreamWriter(
                    Path.Combine(_vDirectoryStructure.FullName, "PictureToOrigFolderMap.txt"), true))
                {
                    //  Split Picture Folders String Into Array
                    vPictureFolders_SplitArray = vPictureFolders.Split(",".ToCharArray());

                    //  Process Picture Backups
                    for (int i = 0; i < vPictureFolders_SplitArray.Length; i++)
                    {
                        //  Create Picture Backups
                        CreatePictureBackup(_vDirectoryStructure.FullName, sw,
                            Path.Combine(vWebSitePath, vPictureFolders_SplitArray[i]), i);
                    }

                }

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create Picture BackUps -> Complete"), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create DB BackUp Request -> IRIS_RM -> Begin"), true);

                // Create IRIS_RM DB BackUp
                BackupDatabase(vIRIS_RM_ConnectionString, _vDirectoryStructure.FullName, "IRIS_RM");

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create DB BackUp Request -> IRIS_RM -> Complete"), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create DB BackUp Request -> IRIS_Core -> Begin"), true);

                // Create IRIS_Core DB BackUp
                BackupDatabase(vIRIS_Core_ConnectionString, _vDirectoryStructure.FullName, "IRIS_Core");

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create DB BackUp Request -> IRIS_Core -> Complete"), true);

                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "Create BackUp Request -> Complete"), true);

                vRetVal = 0;
                return vRetVal;
            }
            catch (Exception e)
            {
                // Record Audit Message
                Utility.LeaveAuditTrail(_vAuditMessageCollection, vIRIS_Core_ConnectionString,
                    new AuditMessage("BackUpRestore.BackUp.Create", vUserName, 0, "ERROR -> " + e.ToString()), true);

                // The error row carries the exception's full ToString, including the stack trace.
                return vRetVal;
            }
        }
        #endregion

        #region Internal Methods
        // Internal Class Methods
        internal void CreatePictureBackup(string vBackUpFolderSpec, StreamWriter vStreamWriter, string vPictureFolderName, int vIndex)
        {
            // Instantiate Picture Backup Folder Structure 
            DirectoryInfo vPictureBackupFolderStructure = new DirectoryInfo(
                Path.Combine(vBackUpFolderSpec, string.Format("Picture-{0}", vIndex)));

            // Record Audit Message
            Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                new AuditMessage(_vProcName, _vUserName, 0, String.Format(
                "Create Picture Backup Directory ({0}) -> Begin", vPictureBackupFolderStructure.FullName)), true);

            // Create Picture Backup Folder Structure
            vPictureBackupFolderStructure.Create();

            // Record Audit Message
            Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                new AuditMessage(_vProcName, _vUserName, 0, String.Format(
                "Create Picture Backup Directory ({0}) -> Complete", vPictureBackupFolderStructure.FullName)), true);

            // Instantiate Picture Folder That Needs To Be Backed Up
            DirectoryInfo _vPictureFolder = new DirectoryInfo(vPictureFolderName);

            // The numbered backup folder already exists at this point, so a missing source leaves
            // an empty Picture-N folder behind, and the throw makes Create return -1. The map line
            // is written only after a successful copy, so Restore never sees an entry for a folder
            // that failed.
            if (!_vPictureFolder.Exists)
            {
                throw new ApplicationException(String.Format(
                    "The Picture Folder At: {0} cannot be found.  Check the pictureFolders constant in adovbs.inc and ensure all picture folder specifications are correct.",
                    _vPictureFolder.FullName));
            }

            // Record Audit Message
            Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                new AuditMessage(_vProcName, _vUserName, 0, String.Format(
                "Copy Content From Directory ({0}) To Directory ({1}) -> Begin", _vPictureFolder.FullName, vPictureBackupFolderStructure.FullName)), true);

            // Copy Source Info Recursively To Picture Backup Folder Structure
            Utility.Copy(_vPictureFolder, vPictureBackupFolderStructure);

            // Record Audit Message
            Utility.LeaveAuditTrail(_vAuditMessageCollection, _vIRIS_Core_ConnectionString,
                new AuditMessage(_vProcName, _vUserName, 0, String.Format(
                "Copy Content From Directory ({0}) To Directory ({1}) -> Completed", _vPictureFolder.FullName, vPictureBackupFolderStructure.FullName)), true);

            // Add Picture Backup Folder Structure Name To Map File
            vStreamWriter.WriteLine("{0},{1}", vPictureBackupFolderStructure.FullName, _vPictureFolder.FullName);
        }
        /// <summary>
        /// The vDBName argument is overwritten by vConn.Database, so the file becomes
        /// &lt;folder&gt;\&lt;connection's database&gt;.bak; for example, a connection with Initial
        /// Catalog=X writes X.bak. Restore.RestoreDatabase derives the name the same way, and that
        /// is what pairs each .bak file with its database.
        /// </summary>
        internal static void BackupDatabase(string vConnectionString, string vBackupFolderSpec, string vDBName)
        {
            using (SqlConnection vConn = new SqlConnection(vConnectionString))
            {
                vConn.Open();
                vDBName = vConn.Database;
                ServerConnection vServerConnection = new ServerConnection(vConn);
                Microsoft.SqlServer.Management.Smo.Server vServer = new Microsoft.SqlServer.Management.Smo.Server(vServerConnection);
                BackupDeviceItem vBackupDeviceItem =
                    new BackupDeviceItem(Path.Combine(vBackupFolderSpec, string.Format("{0}.bak", vDBName)), DeviceType.File);
                Microsoft.SqlServer.Management.Smo.Backup backUp = new Microsoft.SqlServer.Management.Smo.Backup();
                backUp.Devices.Add(vBackupDeviceItem);
                // Requests a full database backup, written to the single file device added above.
                backUp.Action = BackupActionType.Database;
                backUp.BackupSetDescription = String.Format("{0} Backup", vDBName);
                backUp.BackupSetName = String.Format("{0} Backup Set", vDBName);
                backUp.Database = vDBName;
                backUp.ExpirationDate = DateTime.Now;
                backUp.LogTruncation = BackupTruncateLogType.Truncate;
                // The backup runs synchronously on the server, and the .bak path is opened by the
                // SQL Server instance rather than by this process.
                backUp.SqlBackup(vServer);
            }
        }
        #endregion

        #region Public GetAuditMessageCollectionMethods
        /// <summary>
        /// Resets the read position and returns the first message as "yyyy-MM-dd HH:mm:ss details",
        /// or null when nothing has been recorded.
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
        /// Advances before reading, so after GetFirstAuditMessage it returns index 1, then 2, and
        /// so on, then null once past the end; the index keeps growing on further calls. If it is
        /// called without GetFirstAuditMessage, it starts at index 1, because _vIndex defaults to
        /// 0.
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
