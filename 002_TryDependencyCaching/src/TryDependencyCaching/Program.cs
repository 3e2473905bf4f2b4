/*
 * Subscribes to SQL Server query notifications for three queries on the jobs table and prints each
 * change notification to the console until Enter is pressed. Main starts the notification
 * listener, registers the queries, blocks on ReadLine, then stops the listener.
 */
using System;
using System.Linq;

using System.Data.SqlClient;

namespace DependencyTestTemplates
{
    class Program
    {
        static void Main(string[] args)
        {
            StartListener();
            RegisterDependencies();
            Console.ReadLine();
            StopListener();
        }

        private static void StartListener()
        {
            string connectionString = @"server=.;database=pubs;integrated security=sspi";

            // This must run before any command with an attached SqlDependency executes, or
            // execution throws; Stop must get the same connection string.
            SqlDependency.Start(connectionString);
        }

        private static void StopListener()
        {
            string connectionString = @"server=.;database=pubs;integrated security=sspi";

            SqlDependency.Stop(connectionString);
        }

        private static void RegisterDependencies()
        {
            using (var sqlConnection = new SqlConnection(@"server=.;database=pubs;integrated security=sspi"))
            using (var sqlCommand1 = new SqlCommand())
            using (var sqlCommand2 = new SqlCommand())
            using (var sqlCommand3 = new SqlCommand())
            {
                sqlCommand1.Connection = sqlConnection;
                sqlCommand2.Connection = sqlConnection;
                sqlCommand3.Connection = sqlConnection;

                sqlCommand1.CommandText = "select job_id, job_desc from dbo.jobs where job_id > 4";
                sqlCommand2.CommandText = "select job_id, job_desc from dbo.jobs where job_id > 7";
                sqlCommand3.CommandText = "select job_id, job_desc from dbo.jobs where job_id > 10";

                // Each dependency binds to its command before execution; executing the command is
                // what creates the server-side subscription.
                var myDependency1 = new SqlDependency(sqlCommand1);
                myDependency1.OnChange += MyOnChanged;
                var myDependency2 = new SqlDependency(sqlCommand2);
                myDependency2.OnChange += MyOnChanged;
                var myDependency3 = new SqlDependency(sqlCommand3);
                myDependency3.OnChange += MyOnChanged;


                sqlConnection.Open();

                // Rows are not read; each reader is closed at once because only the execution
                // matters for subscribing.
                var result = sqlCommand1.ExecuteReader();
                result.Close();
                result = sqlCommand2.ExecuteReader();
                result.Close();
                result = sqlCommand3.ExecuteReader();
                result.Close();
            }
        }

        /// <summary>
        /// Called on a background thread; a SqlDependency fires once, so later changes are not
        /// reported unless the query is registered again.
        /// </summary>
        static void MyOnChanged(object caller, SqlNotificationEventArgs e)
        {
            Console.WriteLine("hit my on changed");

            Console.WriteLine("Source " + e.Source);
            Console.WriteLine("Type " + e.Type);
            Console.WriteLine("Info " + e.Info);

            Console.WriteLine(caller.GetType());
        }
    }
}
