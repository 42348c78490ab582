CREATE PROCEDURE [dbo].[InsertQuoteFromXML] @sXML ntext
AS
DECLARE @hDoc int
EXEC sp_xml_preparedocument @hDoc OUTPUT, @sXML
INSERT INTO [dbo].[QUOTE]
SELECT * FROM OPENXML(@hDoc, '/QUOTES/QUOTE', 1) WITH [dbo].[QUOTE]
EXEC sp_xml_removedocument @hDoc
