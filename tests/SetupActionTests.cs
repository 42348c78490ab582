/*
 * Checks SetupAction. Running Install twice in a row must leave the expected account, order and
 * schema-version rows. An install directory with no data file must stop it with
 * FileNotFoundException.
 */
using System;
using System.IO;
using SetupActions;
using Xunit;

namespace Trade.Tests
{
    public class SetupActionTests
    {
        [Fact]
        public void InstallLoadsTheXmlDataAndTheSchemaVersion()
        {
            StandIn.Install();
            // The second call checks that installing over an already built database succeeds and
            // leaves the same rows.
            StandIn.Install();

            Assert.Equal("Bob Carter", StandIn.Scalar("SELECT FULLNAME FROM ACCOUNTPROFILE WHERE USERID = @id", "@id", "uid:1"));
            Assert.Equal("s:1", StandIn.Scalar("SELECT QUOTE_SYMBOL FROM ORDERS WHERE ORDERID = @id", "@id", 32));
            Assert.Equal("5.0", StandIn.Scalar("SELECT SCHEMAVERSION FROM DBCONFIG WHERE SCHEMAVERSION = @v", "@v", "5.0"));
        }

        [Fact]
        public void AMissingDataFileStopsTheInstall()
        {
            // Start has an empty body, so calling it only runs StandIn's static constructor, which
            // starts the server on the dbServer port.
            StandIn.Start();
            string emptyInstall = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(emptyInstall, "setup_utilities", "DataLoad"));
            var action = new SetupAction();
            // Setting the private _installPath to a fresh temp directory with only an empty
            // DataLoad folder makes Install fail to find its data file.
            typeof(SetupAction).GetField("_installPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(action, emptyInstall);

            Assert.Throws<FileNotFoundException>(() => action.Install());
        }
    }
}
