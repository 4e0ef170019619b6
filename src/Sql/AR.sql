-- AR database objects that AR_TaskHandler calls: the Process monitoring table and its procedures
-- (TaskItem.MonitoringOpen, MonitoringUpdate, MonitoringClose), and the tables of TaskItemARReport's default deals query.
-- ilStatus: 1 running, 2 finished, 3 failed, 4 finished with a mail recipient failure.
CREATE TABLE Process (
    ProcessId int IDENTITY(1,1) PRIMARY KEY,
    sDealId nvarchar(20),
    lDealId int,
    iCount int,
    sGroupText nvarchar(255),
    sName nvarchar(255),
    lMainId int,
    iCurrent int,
    iError int,
    iFatal int,
    iIgnored int,
    iInserted int,
    iUpdated int,
    iCnt int,
    ilStatus int,
    dtStart datetime,
    dtEnd datetime
);

CREATE TABLE Pyramid (
    [Responsible Entity Name] nvarchar(255),
    cost decimal(18,2),
    mark_for_report bit
);

CREATE TABLE ReportRecipients (
    Customer_Name nvarchar(255),
    Customer_Abbr nvarchar(50),
    Recipients nvarchar(1000),
    Recipient_Friendly_Name nvarchar(255),
    Analyst_Email nvarchar(255),
    Analyst_Name nvarchar(255)
);
GO

CREATE PROCEDURE sp_Process_Insert
    @sDealId nvarchar(20), @lDealId int, @iCount int, @sGroupText nvarchar(255), @sName nvarchar(255), @lMainId int
AS
BEGIN
    INSERT INTO Process (sDealId, lDealId, iCount, sGroupText, sName, lMainId, iCurrent, ilStatus, dtStart)
    VALUES (@sDealId, @lDealId, @iCount, @sGroupText, @sName, @lMainId, 0, 1, CURRENT_TIMESTAMP);
    RETURN SCOPE_IDENTITY();
END
GO

CREATE PROCEDURE sp_Process_Update
    @iProcessId int, @iCurrent int, @iError int, @iFatal int, @iIgnored int, @iInserted int, @iUpdated int, @iCnt int = NULL
AS
BEGIN
    UPDATE Process
    SET iCurrent = @iCurrent, iError = @iError, iFatal = @iFatal, iIgnored = @iIgnored,
        iInserted = @iInserted, iUpdated = @iUpdated, iCnt = isnull(@iCnt, iCnt)
    WHERE ProcessId = @iProcessId;
END
GO

CREATE PROCEDURE sp_Process_Finish
    @iProcessId int, @ilStatus int
AS
BEGIN
    UPDATE Process SET ilStatus = @ilStatus, dtEnd = CURRENT_TIMESTAMP WHERE ProcessId = @iProcessId;
END
GO
