/*
 * Holds one audit entry (procedure name, user, status and details) together with the local time at
 * which the entry was constructed; that time is later sent to the audit procedure and used when
 * messages are read back.
 */
using System;
namespace IRISBackupRestore
{
    public class AuditMessage 
    {
        // Class Fields
        private string _vProcName;
        private string _vUserName;
        /// <summary>
        /// This field is set only by the constructors, from DateTime.Now, and is exposed read-only,
        /// so it records when the entry was created rather than when it was written to the
        /// database.
        /// </summary>
        private DateTime _vTimeStamp;
        private int _vStatus;
        private string _vTheDetails;

        // Class Properties
        internal string ProcName
        {
            get { return _vProcName; }
            set { _vProcName = value; }
        }
        internal string UserName
        {
            get { return _vUserName; }
            set { _vUserName = value; }
        }
        internal DateTime TimeStamp
        {
            get { return _vTimeStamp; }
        }
        internal int Status
        {
            get { return _vStatus; }
            set { _vStatus = value; }
        }
        internal string TheDetails
        {
            get { return _vTheDetails; }
            set { _vTheDetails = value; }
        }

        // Class Construction
        // Default
        internal AuditMessage()
        {
            _vTimeStamp = System.DateTime.Now;
        }
        // Initializing
        internal AuditMessage(string vProcName, string vUserName, int vStatus, string vTheDetails) 
        {
            _vProcName = vProcName;
            _vUserName = vUserName;
            _vTimeStamp = System.DateTime.Now;
            _vStatus = vStatus;
            _vTheDetails = vTheDetails;
        }
    }
}
