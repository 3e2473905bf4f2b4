/*
 * Prints the row count of the jobs table, then prints it again each time a query notification
 * reports a change, re-subscribing on every count.
 */
using System;
using System.Data.SqlClient;

namespace SqlDependsRereg
{
	class SqlJobCountWatcher
	{
		[STAThread]
		static void Main(string[] args)
		{
			// Must run before any command bound to a SqlDependency executes.
			SqlDependency.Start("server=.;integrated security=sspi;database=pubs");
			DisplayJobCount();
			Console.WriteLine("Press Enter to to stop");
			Console.ReadLine();
		}
		static void MyOnChange(object caller, SqlNotificationEventArgs e)
		{
			Console.WriteLine("hit my on changed");
			Console.WriteLine("Source " + e.Source);
			Console.WriteLine("Type " + e.Type);
			Console.WriteLine("Info " + e.Info);

			Console.WriteLine(caller.GetType());
            DisplayJobCount();
		}
		private static void DisplayJobCount()
		{
			SqlConnection con = new SqlConnection("server=.;integrated security=sspi;database=pubs");
			SqlCommand com = new SqlCommand("Select job_id from dbo.jobs",con);
			// Binding before ExecuteReader registers the query; a dependency fires only once,
			// hence a new one per call.
			SqlDependency dep = new SqlDependency(com);
			dep.OnChange +=new OnChangeEventHandler(MyOnChange);
			con.Open();
			SqlDataReader r = com.ExecuteReader();
			int count = 0;
			while(r.Read())
			{
				count ++;
			}
			Console.WriteLine(count);
			r.Close();
			con.Close();
		}
	}
}
