-- Request/reply messaging on SQL Server Service Broker for BelroMex.SqlServerServiceBroker (SBClient, SBServer).
-- Run once in the application's database, with Service Broker enabled (ALTER DATABASE ... SET ENABLE_BROKER).
--   uspQSend  @queueName, @content, @answer OUTPUT    sends a request to the queue's service and waits for its reply
--   uspQRead  @queueName, @content OUTPUT, @handle OUTPUT    waits a few seconds for one request on the queue
--   uspQReply @replyId, @reply                       sends the reply on the request's conversation and ends it
-- Each queue name gets a queue and a service named Q_<queue name>, made on first use by uspQEnsure.

IF NOT EXISTS (SELECT * FROM sys.service_message_types WHERE name = N'QMessage')
    CREATE MESSAGE TYPE [QMessage] VALIDATION = NONE;
GO
IF NOT EXISTS (SELECT * FROM sys.service_contracts WHERE name = N'QContract')
    CREATE CONTRACT [QContract] ([QMessage] SENT BY ANY);
GO
-- replies come back to the senders on one queue, each sender receiving on its own conversation
IF NOT EXISTS (SELECT * FROM sys.service_queues WHERE name = N'QReplyQueue')
    CREATE QUEUE [QReplyQueue];
GO
IF NOT EXISTS (SELECT * FROM sys.services WHERE name = N'QReplyService')
    CREATE SERVICE [QReplyService] ON QUEUE [QReplyQueue] ([QContract]);
GO

CREATE OR ALTER PROCEDURE uspQEnsure @queueName sysname
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @name sysname = N'Q_' + @queueName, @sql nvarchar(max);
    IF NOT EXISTS (SELECT * FROM sys.service_queues WHERE name = @name)
    BEGIN
        SET @sql = N'CREATE QUEUE ' + QUOTENAME(@name) + N'; '
                 + N'CREATE SERVICE ' + QUOTENAME(@name) + N' ON QUEUE ' + QUOTENAME(@name) + N' ([QContract]);';
        EXEC sp_executesql @sql;
    END
END
GO

-- waits under SBBase.Timeout (62 s) for the reply; @answer stays NULL when none came
CREATE OR ALTER PROCEDURE uspQSend @queueName sysname, @content varchar(max), @answer varchar(max) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @handle uniqueidentifier, @service nvarchar(256) = N'Q_' + @queueName, @reply varbinary(max);
    EXEC uspQEnsure @queueName;

    BEGIN DIALOG CONVERSATION @handle
        FROM SERVICE [QReplyService]
        TO SERVICE @service
        ON CONTRACT [QContract]
        WITH ENCRYPTION = OFF;
    SEND ON CONVERSATION @handle MESSAGE TYPE [QMessage] (CAST(@content AS varbinary(max)));

    WAITFOR (
        RECEIVE TOP (1) @reply = message_body
        FROM [QReplyQueue]
        WHERE conversation_handle = @handle
    ), TIMEOUT 60000;

    SET @answer = CAST(@reply AS varchar(max));
    END CONVERSATION @handle;
END
GO

-- @content and @handle stay NULL when no request came within 5 s
CREATE OR ALTER PROCEDURE uspQRead @queueName sysname, @content varchar(max) OUTPUT, @handle varchar(36) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @body varbinary(max), @conversation uniqueidentifier, @type sysname, @sql nvarchar(max);
    EXEC uspQEnsure @queueName;

    SET @sql = N'WAITFOR (RECEIVE TOP (1) @body = message_body, @conversation = conversation_handle, '
             + N'@type = message_type_name FROM ' + QUOTENAME(N'Q_' + @queueName) + N'), TIMEOUT 5000;';
    EXEC sp_executesql @sql, N'@body varbinary(max) OUTPUT, @conversation uniqueidentifier OUTPUT, @type sysname OUTPUT',
        @body OUTPUT, @conversation OUTPUT, @type OUTPUT;

    IF @type = N'QMessage'
    BEGIN
        SET @content = CAST(@body AS varchar(max));
        SET @handle = CAST(@conversation AS varchar(36));
    END
    ELSE IF @conversation IS NOT NULL
        END CONVERSATION @conversation;     -- end-dialog and error messages close their conversation
END
GO

CREATE OR ALTER PROCEDURE uspQReply @replyId varchar(36), @reply varchar(max)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @handle uniqueidentifier = CAST(@replyId AS uniqueidentifier);
    SEND ON CONVERSATION @handle MESSAGE TYPE [QMessage] (CAST(@reply AS varbinary(max)));
    END CONVERSATION @handle;
END
GO
