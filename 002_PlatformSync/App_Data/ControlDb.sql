CREATE TABLE [PlatformConfig] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ProviderId] int NOT NULL, [FormSyncConfig] nvarchar(max) NULL);
CREATE TABLE [FormScreenDesign] ([FormId] uniqueidentifier NOT NULL PRIMARY KEY, [ProviderId] int NOT NULL, [ExternalId] nvarchar(200) NULL, [Version] int NOT NULL, [Design] nvarchar(max) NULL);
CREATE TABLE [MediaRetryAttempts] ([Url] nvarchar(max) NULL, [Attempt] int NOT NULL, [ExceptionLog] nvarchar(max) NULL, [LastAttempt] datetime NOT NULL);
