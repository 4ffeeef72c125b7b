/*
 * Creates, opens and closes ADO.NET connections for the plugin, with the MySQL client factory as
 * the one provider it accepts. A static constructor first installs an assembly resolver, so the
 * provider assembly can be loaded from resources embedded in this plugin when its type is resolved
 * by name. Callers get an opened connection and hand it back to close in a finally block.
 */
using System;
using System.Reflection;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;

namespace DatabaseCommands
{
    class DbUtils
    {
        static DbUtils()
        {
            // Runs once, before any DbUtils member is first used. A request for 'MySql.Data,
            // Version=..., Culture=neutral' maps to the resource
            // 'DatabaseCommands.MySql.Data.dll'. Returning null lets the load fail as it would
            // without the handler.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                {
                    String resourceName = "DatabaseCommands." + new AssemblyName(args.Name).Name + ".dll";
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        if (stream == null)
                        {
                            return null;
                        }
                        Byte[] assemblyData = new Byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                };
        }

        public static DbProviderFactory getDbProviderFactory(String factory)
        {
            // The match is exact and case-sensitive; any other name reaches the throw below.
            if (factory.Equals("mysql"))
            {
                // GetFactory(DataRow) resolves the type named in the AssemblyQualifiedName column
                // and returns its provider instance, so no provider registration in configuration
                // is looked up.
                return DbProviderFactories.GetFactory(
                    new DataTable()
                    {
                        Columns =
                        {
                            "Name",
                            "Description",
                            "InvariantName",
                            "AssemblyQualifiedName"
                        },
                        Rows =
                        {
                            new Object[]
                            {
                                "Mysql something",
                                "mysql more",
                                "mysqlClient",
                                "MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data, Version=6.5.4.0, Culture=neutral, PublicKeyToken=c5687fc88969c44d"
                            }
                        }
                    }.Rows[0]);
            }
            throw new Exception("Invalid database type provided.");
        }

        public static DbConnection getConnection(DbProviderFactory factory, String connectionUrl)
        {
            var conn = factory.CreateConnection();
            conn.ConnectionString = connectionUrl;
            conn.Open();
            return conn;
        }

        public static DbConnection getConnection(String factory, String connectionUrl)
        {
            return getConnection(getDbProviderFactory(factory), connectionUrl);
        }

        /// <summary>
        /// Accepts null and swallows any exception from Close, so it can sit in a finally block
        /// without replacing an exception already in flight.
        /// </summary>
        public static void close(DbConnection sqlConnection)
        {
            if (sqlConnection != null)
            {
                try
                {
                    sqlConnection.Close();
                    sqlConnection = null;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
