/*
 * Dialog code for entering database connection details, building a connection string from the
 * fields and testing it by opening and closing a MySQL connection. The wizard reads
 * sqlConnectionString, and the test button uses the same property, so what is tested is what gets
 * stored.
 */
using System;
using System.Data.SqlClient;
using System.Windows;

namespace DatabaseCommands
{
    public partial class DatabaseConnectionWindow : Window
    {
        /// <summary>
        /// Values are quoted where needed, so a ';' or '=' in a field stays in its value.
        /// pooling=false makes Close end the server session.
        /// </summary>
        public String sqlConnectionString
        {
            get
            {
                // Rebuilt on each read, so the string reflects the fields' current text; the
                // password comes from the PasswordBox's Password property.
                return new System.Data.Common.DbConnectionStringBuilder
                {
                    { "server", txtServer.Text },
                    { "uid", txtUser.Text },
                    { "pwd", txtPassword.Password },
                    { "database", txtDatabase.Text },
                    { "port", txtPort.Text },
                    { "pooling", "false" }
                }.ConnectionString;
            }
        }

        public DatabaseConnectionWindow()
        {
            InitializeComponent();
            txtServer.Focus();
            txtServer.SelectAll();
        }

        private void testConnectionClick(object sender, RoutedEventArgs e)
        {
            System.Data.Common.DbConnection conn = null;
            try
            {
                conn = DbUtils.getConnection("mysql", sqlConnectionString);
                MessageBox.Show("Connection Successful");
            }
            catch (Exception)
            {
                // Any failure, whether an unknown provider, a malformed string or an unreachable
                // server, ends here with the same message, and the exception detail is dropped.
                var errorMsg = "Failed to establish database connection!";
                MessageBox.Show(errorMsg);
            }
            finally
            {
                // close accepts null, which covers the case where getConnection threw before conn
                // was assigned.
                DbUtils.close(conn);
            }
        }

        private void closeWindowClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends a window shown with ShowDialog and becomes its return
            // value; true marks the entered values as accepted.
            DialogResult = true;
            Close();
        }

        private void CancelWindowClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
