-- IRIS_Core: the audit trail that IRISBackupRestore writes one row at a time (Utility.LeaveAuditTrail).
CREATE TABLE dbo.app_audit_trail
(
    ProcName varchar(255) NULL,
    TimeStamp datetime NULL,
    UserName varchar(255) NULL,
    Status int NULL,
    TheDetails varchar(max) NULL
);
GO

CREATE PROCEDURE dbo.app_leave_audit_trail
    @ProcName varchar(255),
    @TimeStamp datetime,
    @UserName varchar(255),
    @Status int,
    @TheDetails varchar(max)
AS
    INSERT INTO dbo.app_audit_trail (ProcName, TimeStamp, UserName, Status, TheDetails)
    VALUES (@ProcName, @TimeStamp, @UserName, @Status, @TheDetails);
GO
