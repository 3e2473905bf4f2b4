using System;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Threading;

namespace SqlNotificationRequestEx
{
    class Program
    {
        private static readonly string connstring = 
            "server=.;"
            + "database=pubs;"
            + "integrated security=sspi";
        
        static void Main(string[] args)
        {
            GetData();

            //  Prevent the console window from
            // terminating since all work is
            // performed in worker threads.
            while (true) Thread.Sleep(0);
        }

        private static void GetData()
        {
            // sample query. Modify according
            // to database, security, and
            // other requirements.
            const string commandText =
            "select job_id, job_desc from dbo.jobs "
            + "where job_id = 5";

            using (SqlConnection connection 
                = new SqlConnection(connstring))
            {
                SqlCommand command 
                    = new SqlCommand(
                        commandText, 
                        connection);

                // Create a new notification request
                // and bind it to the command
                SqlNotificationRequest request = new SqlNotificationRequest();
                // The notification message is delivered to the Service Broker service named here,
                // in the pubs database.
                request.Options = "service=MyService;local database=pubs";
                // Timeout is in seconds, so int.MaxValue keeps the subscription from expiring in
                // practice.
                request.Timeout = int.MaxValue;
                // A new GUID on every registration lets each notification be matched to the
                // request that produced it.
                request.UserData = Guid.NewGuid().ToString();
                // The subscription is registered only when the command executes, so this must be
                // set first.
                command.Notification = request;
                
                connection.Open();

                // Execute the query to start
                // notification. Results are not 
                // important for this sample.
                command.ExecuteNonQuery();
                Console.WriteLine(
                    "Read completed at {0}", 
                    DateTime.Now);
 
                // Create a thread to wait for notification.
                // Thread begins executing immediately.
                Thread thread = new Thread(WaitForNotification);
                // This connection is disposed right after Start, so the worker opens its own.
                thread.Start();
            }
        }
        
        // Process notifications on
        // a separate worker thread
        private static void WaitForNotification()
        {
            using (SqlConnection connection 
                = new SqlConnection(connstring))
            {
                // Wait for a message without a command timeout.
                SqlCommand waitsqlcmd 
                    = new SqlCommand(
                        "waitfor(receive top(1) cast(message_body as xml) from dbo.MyQueue)",
                        connection);

                // Zero means wait indefinitely; the default 30 seconds would abort the WAITFOR.
                waitsqlcmd.CommandTimeout = 0;

                connection.Open();
                using (SqlDataReader reader = waitsqlcmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Console.WriteLine("\n{0} received:\n{1}",
                            DateTime.Now, reader.GetSqlXml(0).Value);
                    }
                }
                // A notification fires only once, so each one must be followed by a new
                // registration.
                GetData(); // Call GetData to repeatedly register for notification.
            }
        }
    }
}
