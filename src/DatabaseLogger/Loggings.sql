CREATE TABLE Loggings
(
    [ServerName] NVARCHAR(255),
    [LoggingDate] DATETIME,
    [ProcessId] INT,
    [ThreadId] INT,
    [Category] NVARCHAR(255),
    [Level] INT,
    [EventId] INT,
    [EventName] NVARCHAR(255),
    [Message] NTEXT,
    [Exception] NTEXT
);
