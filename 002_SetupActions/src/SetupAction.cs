/*
 * Builds the StockTraderDB SQL Server database from nothing, using connection settings from app
 * config and SQL script and XML files found under installPath. Install runs four steps in a fixed
 * order. It recreates the database, login, user and tables; creates the XML load procedures; loads
 * five XML files through them; and creates and fills DBCONFIG. Each step opens and disposes its
 * own connection, built by GetConnectionString, which chooses Windows or SQL authentication from
 * authType. Any exception leaves Install at once, so a failed run leaves a partly built database,
 * which the next run drops and rebuilds.
 */
namespace SetupActions
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;

    internal sealed class SetupAction
    {
        private readonly string _dbServer;
        private readonly string _installPath;
        private readonly string _dbAdmin;
        private readonly string _dbPassword;
        private readonly string _authType;
        private string _connectionString;
        /// <summary>
        /// Placeholders are server, database, user and password in that order; for example,
        /// dbServer "srv" and database "master" give "server=srv;Database=master;Integrated
        /// Security=SSPI;" in the Windows form.
        /// </summary>
        private readonly string CONNSTRING_SQLAUTH = "server={0};Database={1};user id={2};password={3};Pooling=false;";
        private readonly string CONNSTRING_WINAUTH = "server={0};Database={1};Integrated Security=SSPI;";

        /// <summary>
        /// Each of these relative paths is joined to _installPath with Path.Combine before reading,
        /// so a null installPath setting makes Path.Combine throw.
        /// </summary>
        private readonly string TRADEDB_CREATE_FILE = @"setup_utilities\DataLoad\createdb.sql";
        private readonly string TRADEDB_CREATE_DBCONFIG = @"setup_utilities\DataLoad\createdbconfig.sql";
        private readonly string TRADEDB_INSERT_DBCONFIG = @"setup_utilities\DataLoad\insertdbconfig.sql";

        /// <summary>
        /// Run in list order over one connection, before any data load calls the procedures by
        /// name.
        /// </summary>
        private readonly List<string> CREATE_PROC_SCRIPTS = new List<string>() 
                                 { @"setup_utilities\DataLoad\CreateInsertXMLAccountProfileProc.sql",
                                   @"setup_utilities\DataLoad\CreateInsertXMLAccountProc.sql",
                                   @"setup_utilities\DataLoad\CreateInsertXMLHoldingProc.sql",
                                   @"setup_utilities\DataLoad\CreateInsertXMLOrdersProc.sql",
                                   @"setup_utilities\DataLoad\CreateInsertXMLQuoteProc.sql"};

        /// <summary>
        /// Entries with Table set get IDENTITY_INSERT switched on around their load; the two
        /// without Table are loaded with no identity change.
        /// </summary>
        private readonly List<XmlLoadData> XML_LOAD_DATA = new List<XmlLoadData>() 
                                 { new XmlLoadData() { Filename = @"setup_utilities\DataLoad\StockTraderDB\Account.xml"       , StoredProcName = "InsertAccountFromXML"        ,  Table="dbo.ACCOUNT"},
                                   new XmlLoadData() { Filename = @"setup_utilities\DataLoad\StockTraderDB\AccountProfile.xml", StoredProcName = "InsertAccountProfileFromXML"},
                                   new XmlLoadData() { Filename = @"setup_utilities\DataLoad\StockTraderDB\Holding.xml"       , StoredProcName = "InsertHoldingFromXML"        ,  Table="dbo.HOLDING"},
                                   new XmlLoadData() { Filename = @"setup_utilities\DataLoad\StockTraderDB\Quote.xml"         , StoredProcName = "InsertQuoteFromXML"          },
                                   new XmlLoadData() { Filename = @"setup_utilities\DataLoad\StockTraderDB\Orders.xml"        , StoredProcName = "InsertOrdersFromXML"         ,  Table="dbo.ORDERS"}};

        /// <summary>
        /// Prefix for the exception raised when the connection as the trade user cannot be opened.
        /// </summary>
        private readonly string CREATE_LOGIN_FAILED_MSG = "Unable to login with the newly created trade user account."; //Will only be used if create fails

        /// <summary>
        /// The login name, password and database name that Install passes to every step.
        /// </summary>
        private readonly string _tradeUser = "trade";
        private readonly string _tradePassword = "yyy";
        private readonly string _tradeDb = "StockTraderDB";

        /// <summary>
        /// Each value is null when its key is absent; a null authType falls through to SQL
        /// authentication.
        /// </summary>
        public SetupAction()
        {
            _dbServer = ConfigurationManager.AppSettings.Get("dbServer");
            _installPath = ConfigurationManager.AppSettings.Get("installPath");
            _dbAdmin = ConfigurationManager.AppSettings.Get("dbAdmin");
            _dbPassword = ConfigurationManager.AppSettings.Get("dbPassword");
            _authType = ConfigurationManager.AppSettings.Get("authType");
        }

        /// <summary>
        /// The order matters, because each step connects to the database, tables or procedures
        /// created by the step before it.
        /// </summary>
        public void Install()
        {
            CreateDatabase(_tradeDb, _tradeUser, _tradePassword);
            CreateLoadXmlStoredProcs(_tradeDb);
            LoadStockTraderDB(_tradeDb);

            AddDBConfig(_tradeDb);
        }

        /// <summary>
        /// Uses the admin credentials from config, as every step does except the final connection
        /// in CreateDatabase.
        /// </summary>
        private string GetConnectionString(string databaseName)
        {
            return GetConnectionString(databaseName, _dbAdmin, _dbPassword);
        }
        private string GetConnectionString(string databaseName, string username, string password)
        {
            if (_authType != null && _authType.Equals("Integrated", System.StringComparison.InvariantCultureIgnoreCase))
                return string.Format(this.CONNSTRING_WINAUTH, _dbServer, databaseName);
            else
                return string.Format(this.CONNSTRING_SQLAUTH, _dbServer, databaseName, username, password);
        }

        /// <summary>
        ///  Create a DB for the repository
        /// </summary>
        private void CreateDatabase(string databaseName, string userid, string password)
        {
            // Need to open master DB to start
            _connectionString = GetConnectionString("master");
            // Connects to master first, since the target database may not exist yet and is about
            // to be dropped.
            SqlConnection conn = new SqlConnection(_connectionString);

            try
            {
                conn.Open();

                // The realistic solution is to destroy and recreate the DB
                string DROP_DB = "IF  EXISTS (SELECT name FROM sys.databases WHERE name = N'" + databaseName + "') DROP DATABASE [" + databaseName + "]";
                // Dropping any existing database of that name makes reruns start from an empty
                // database; the pool clearing in finally releases sessions that a previous run may
                // still hold open in it.
                SqlCommand cmd = new SqlCommand(DROP_DB, conn);
                cmd.ExecuteNonQuery();

                //  create DB script
                string CREATE_DB = "CREATE DATABASE [" + databaseName + "];";
                // The same command object is reused, with only its text changed, while it is still
                // bound to the master connection.
                cmd.CommandText = CREATE_DB;
                cmd.ExecuteNonQuery();
                Console.Write(".");


                // Set Properties
                string SET_DB_PROPS = "IF (1 = FULLTEXTSERVICEPROPERTY('IsFullTextInstalled')) EXEC ["
                    + databaseName
                    + "].[dbo].[sp_fulltext_database] @action = 'enable';"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ANSI_NULL_DEFAULT OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ANSI_NULLS OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ANSI_PADDING OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ANSI_WARNINGS OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ARITHABORT OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET AUTO_CLOSE OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET AUTO_CREATE_STATISTICS ON;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET AUTO_SHRINK OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET AUTO_UPDATE_STATISTICS ON;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET CURSOR_CLOSE_ON_COMMIT OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET CURSOR_DEFAULT  GLOBAL;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET CONCAT_NULL_YIELDS_NULL OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET NUMERIC_ROUNDABORT OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET QUOTED_IDENTIFIER OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET RECURSIVE_TRIGGERS OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET  ENABLE_BROKER;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET AUTO_UPDATE_STATISTICS_ASYNC OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET DATE_CORRELATION_OPTIMIZATION OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET TRUSTWORTHY OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET ALLOW_SNAPSHOT_ISOLATION OFF;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET PARAMETERIZATION SIMPLE;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET  READ_WRITE;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET RECOVERY FULL;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET  MULTI_USER;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET PAGE_VERIFY CHECKSUM;"
                    + "ALTER DATABASE ["
                    + databaseName
                    + "] SET DB_CHAINING OFF;";

                // All options go to the server as one batch; full-text is enabled only when the
                // server reports it installed.
                cmd.CommandText = SET_DB_PROPS;
                cmd.ExecuteNonQuery();
                Console.Write(".");

                // Login
                string CREATE_LOGIN = "IF NOT EXISTS (SELECT * FROM sys.server_principals WHERE name = N'" + userid + "')"
                                    + " CREATE LOGIN [" + userid + "]"
                                    + " WITH PASSWORD='" + password
                                    + "', DEFAULT_DATABASE=[" + databaseName
                                    + "], DEFAULT_LANGUAGE=[us_english], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF;"
                                    ;
                // The login is created only if no server principal has that name, so an existing
                // login keeps its old password and default database, and the trade-user connection
                // later may then fail.
                cmd.CommandText = CREATE_LOGIN;
                cmd.ExecuteNonQuery();
                Console.Write(".");

                // switch to new db
                conn.Close();
                // Reconnects as admin, now inside the new database, because CREATE USER acts on
                // the current database.
                _connectionString = GetConnectionString(databaseName);
                conn = new SqlConnection(_connectionString);
                conn.Open();

                // Create user and add 
                string CREATE_USER =
                    "IF NOT EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" + userid + "')"
                    + " CREATE USER[" + userid + "]"
                    + " FOR LOGIN [" + userid + "]"
                    + " WITH DEFAULT_SCHEMA=[dbo];";

                // A new command is needed because the old one is bound to the closed master
                // connection.
                cmd = new SqlCommand(CREATE_USER, conn);
                cmd.ExecuteNonQuery();
                Console.Write(".");

                // Grant rights to trade user
                string GRANT_USER_ACCESS = "EXEC sp_addrolemember 'db_owner', '" + userid + "'";
                // sp_addrolemember puts the user in db_owner, which gives it enough rights to run
                // the table-creation script next.
                cmd.CommandText = GRANT_USER_ACCESS;
                cmd.ExecuteNonQuery();
                Console.Write(".");

                // reconnect to the new db as the trade user
                conn.Close();
                // With SQL authentication this connection proves that the new login works; with
                // Integrated it connects as the Windows identity instead.
                _connectionString = GetConnectionString(databaseName, userid, password);
                conn = new SqlConnection(_connectionString);

                try
                {
                    // Only the inner message is kept; the original exception and its stack trace
                    // are not attached.
                    conn.Open();
                }
                catch (Exception ex)
                {
                    throw (new Exception(this.CREATE_LOGIN_FAILED_MSG + "  Error: " + ex.Message));
                }

                // The whole file is sent as one command text, so it must be a single batch that
                // SqlCommand can run.
                string CREATE_STOCKTRADER_DB_SCRIPT = ReadTextFile(Path.Combine(_installPath, this.TRADEDB_CREATE_FILE));

                // Create tables
                cmd = new SqlCommand(CREATE_STOCKTRADER_DB_SCRIPT, conn);
                cmd.ExecuteNonQuery();
                Console.Write(".");
            }
            finally
            {
                // Close the connection to release it back to the pool
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                // conn always holds the connection assigned last, because each earlier one was
                // closed before being replaced.
                conn.Dispose();
                // Call ClearAllPools to Clear pool and release the DB connection to allow DB removal without Detach
                SqlConnection.ClearAllPools();
            }
        }

        /// <summary>
        /// Connects to the new database with the admin credentials and runs each procedure script;
        /// a failing script stops the rest.
        /// </summary>
        private void CreateLoadXmlStoredProcs(string databaseName)
        {
            this._connectionString = GetConnectionString(databaseName);
            SqlConnection conn = new SqlConnection(_connectionString);

            try
            {
                conn.Open();

                foreach (string sProc in this.CREATE_PROC_SCRIPTS)
                {
                    // A file that is missing throws here and ends the install.
                    string CREATE_PROC_SCRIPT = ReadTextFile(Path.Combine(_installPath, sProc));
                    //  Create StoredProc to Load from an XML file
                    SqlCommand cmd = new SqlCommand(CREATE_PROC_SCRIPT, conn);
                    cmd.ExecuteNonQuery();
                    Console.Write(".");
                }
            }
            finally
            {
                // Close the connection to release it back to the pool
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        /// <summary>
        /// Loads each XML file by passing its full text to its stored procedure, and wraps the
        /// three tables with identity columns in IDENTITY_INSERT on and off.
        /// </summary>
        private void LoadStockTraderDB(string repository)
        {
            this._connectionString = GetConnectionString(repository);
            SqlConnection conn = new SqlConnection(_connectionString);

            try
            {
                conn.Open();

                foreach (XmlLoadData loadData in this.XML_LOAD_DATA)
                {
                    if (loadData.Table != null) {
                        //  override OrderId's for load
                        SqlCommand cmd = new SqlCommand("SET IDENTITY_INSERT " + loadData.Table + " ON", conn);
                        cmd.ExecuteNonQuery();
                        Console.Write(".");
                    }

                    // The whole file is passed as a single NText value with a declared size of
                    // 60,000,000.
                    SqlParameter param = new SqlParameter("sXML", System.Data.SqlDbType.NText, 60000000);
                    param.Value = ReadTextFile(Path.Combine(_installPath, loadData.Filename));

                    SqlCommand loadCmd = new SqlCommand(loadData.StoredProcName, conn);
                    // With CommandType.StoredProcedure the command text is used as the procedure
                    // name, not as SQL.
                    loadCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    loadCmd.Parameters.Add(param);
                    loadCmd.ExecuteNonQuery();
                    Console.Write(".");

                    if (loadData.Table != null)
                    {
                        // If the load above throws, this is skipped, and the setting ends with the
                        // connection closed in finally.
                        SqlCommand cmd = new SqlCommand("SET IDENTITY_INSERT " + loadData.Table + " OFF", conn);
                        cmd.ExecuteNonQuery();
                        Console.Write(".");
                    }
                }
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        /// <summary>
        /// Create a DBCONFIG table to hold schema version number
        /// </summary>
        /// <param name="databaseName"></param>
        private void AddDBConfig(string databaseName)
        {
            // Runs the create script first and then the insert script, both from files and with
            // the admin credentials.
            this._connectionString = GetConnectionString(databaseName);
            SqlConnection conn = new SqlConnection(_connectionString);

            try
            {
                conn.Open();

                //  Create DBCONFIG
                string CREATE_DBCONFIG_TABLE = ReadTextFile(Path.Combine(_installPath, TRADEDB_CREATE_DBCONFIG));
                SqlCommand cmd = new SqlCommand(CREATE_DBCONFIG_TABLE, conn);
                cmd.ExecuteNonQuery();
                Console.Write(".");

                // Insert  value DBCONFIG with specific Schema Version
                string INSERT_DBCONFIG_TABLE = ReadTextFile(Path.Combine(_installPath, this.TRADEDB_INSERT_DBCONFIG));
                cmd = new SqlCommand(INSERT_DBCONFIG_TABLE, conn);
                cmd.ExecuteNonQuery();
                Console.Write(".");
            }
            finally
            {
                // Close the connection to release it back to the pool
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        private static string ReadTextFile(string filename)
        {
            string fileContents = string.Empty;
            // StreamReader detects the encoding from a byte-order mark and otherwise reads UTF-8;
            // a missing file throws here.
            using (StreamReader strmReader = new StreamReader(filename))
            {
                fileContents = strmReader.ReadToEnd();
                strmReader.Close();
            }
            // Returns the file's full text as a single string.
            return fileContents;
        }
    }

    /// <summary>
    /// Describes one XML load: the file path relative to installPath, the procedure that consumes
    /// it, and an optional table whose identity column receives explicit values.
    /// </summary>
    internal class XmlLoadData
    {
        public string Filename
        {
            get;
            set;
        }
        public string StoredProcName
        {
            get;
            set;
        }
        /// <summary>
        /// Null means the load runs without any IDENTITY_INSERT statements.
        /// </summary>
        public string Table
        {
            get;
            set;
        }
    }
}
