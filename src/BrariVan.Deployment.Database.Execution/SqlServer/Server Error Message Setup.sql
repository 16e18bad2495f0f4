-- The server error messages that the BrariVan! database scripts raise.
EXEC sp_addmessage @msgnum = 50001, @severity = 16, @msgtext = N'BrariVan!: the record was changed by another user.', @replace = 'replace'
GO
EXEC sp_addmessage @msgnum = 50002, @severity = 16, @msgtext = N'BrariVan!: the record is in use and cannot be deleted.', @replace = 'replace'
GO
EXEC sp_addmessage @msgnum = 50003, @severity = 16, @msgtext = N'BrariVan!: %s', @replace = 'replace'
GO
