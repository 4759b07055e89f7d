-- Project.Orleans: the program's own tables.
CREATE SCHEMA [cloud]
GO
CREATE TABLE [cloud].[Function]
(
    [modulePath] NVARCHAR(450) NOT NULL PRIMARY KEY,
    [scriptContent] NVARCHAR(MAX) NOT NULL
);
CREATE TABLE [cloud].[NodePackage]
(
    [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [packageName] NVARCHAR(214) NOT NULL,
    [drName] NVARCHAR(214) NOT NULL,
    [version] NVARCHAR(64) NULL,
    -- 0 not yet installed, 1 installed, -1 the install failed
    [state] INT NOT NULL DEFAULT 0
);
GO
