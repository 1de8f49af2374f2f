CREATE TABLE [PlatformConfig] ([Id] uniqueidentifier primary key, [ProviderId] int, [FormSyncConfig] nvarchar(max));
CREATE TABLE [FormScreenDesign] ([ProviderId] int, [ExternalId] nvarchar(200), [Version] int, [FormId] uniqueidentifier primary key, [Design] nvarchar(max));
CREATE TABLE [MediaRetryAttempts] ([Url] nvarchar(max), [Attempt] int, [ExceptionLog] nvarchar(max), [LastAttempt] datetime);
