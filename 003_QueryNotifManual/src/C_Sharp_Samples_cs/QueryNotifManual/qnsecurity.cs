using System;
using System.Data.SqlClient;

namespace QNSecurity
{
    class Program
    {
        static void Main(string[] args)
        {
            SqlConnection connection =
            new SqlConnection(
            "server=.;" +
            "database=pubs;" +
            "user id=subscriber;" +
            "password=YOUR_PASSWORD");
            // Query notifications only accept queries that list columns explicitly and use
            // two-part table names such as dbo.jobs; a SELECT * or an unqualified table name makes
            // the subscription fail.
            SqlCommand command = new SqlCommand(
                "Select job_id, job_desc" +
                " from dbo.jobs"
                , connection);
            try
            {
                /*		For results to be returned in the Notification queue, 
                 *		Notifications for the SqlDependency must be Started.
                 */
                SqlDependency.Start(
                "server=.;" +
                "database=pubs;" +
                "integrated security=sspi");

                /* The SqlDependency object encapsulates the creation,
                 * reuse, and removal of the ServiceBroker requirements.
                 * This can be used in both Console Applications and Web Applications.
                 * Setting the SqlCommand as a member is an alternate method of
                 * building the ServiceBroker objects on SQL Server.
                 */
                SqlDependency dependency =
                    new SqlDependency(command);
                // The dependency has to be attached before ExecuteReader, because the subscription
                // is registered when the command runs, and it fires only once.
                dependency.OnChange += new OnChangeEventHandler(MyOnChanged);

                connection.Open();
                Console.WriteLine("before executereader");
                // Execute the command.
                SqlDataReader reader =
                    command.ExecuteReader();
                // Iterate through results, printing each to console.
                while (reader.Read())
                    Console.WriteLine(reader[0]);
                Console.WriteLine("Press Enter to continue");
                // Blocking here keeps the process and the listener alive so OnChange can arrive
                // before Stop runs.
                Console.ReadLine();
                /* Remove the Notification registration.  In case the registration 
                 * could not be removed on the server-side, unregister the 
                 * Notification in Service Broker.  
                 */
                SqlDependency.Stop(
                    "server=.;" +
                    "database=pubs;" +
                    "user id=listener;" +
                    "password=YOUR_PASSWORD");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs on a background thread. A failed subscription also lands here right away, with Type
        /// set to Subscribe.
        /// </summary>
        private static void MyOnChanged(object caller, SqlNotificationEventArgs e)
        {
            Console.WriteLine("hit my on changed");
            Console.WriteLine("Source " + e.Source);
            Console.WriteLine("Type " + e.Type);
            Console.WriteLine("Info " + e.Info);
            Console.WriteLine(caller.GetType());
        }
    }
}
