CREATE PROCEDURE [dbo].[InsertAccountProfileFromXML] @sXML ntext
AS
DECLARE @hDoc int
EXEC sp_xml_preparedocument @hDoc OUTPUT, @sXML
INSERT INTO [dbo].[ACCOUNTPROFILE]
SELECT * FROM OPENXML(@hDoc, '/ACCOUNTPROFILES/ACCOUNTPROFILE', 1) WITH [dbo].[ACCOUNTPROFILE]
EXEC sp_xml_removedocument @hDoc
