CREATE TABLE tblVersion (Version int)
GO
