/*
 * Each test starts one sample with dotnet run, drives it by typing SQL at a separate server
 * process, and reads the sample's output line by line to check what it prints. Start launches that
 * server on first use, waits until it prints Listening, and keeps it for the following tests. The
 * no-server test disposes the shared server and clears the field, so the next Start launches a
 * fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    // Each program runs as the README starts it, against one SQL Server stand-in that the tests share
    public class ProgramTests
    {
        const string QNSecurity = "003_QueryNotifManual/src/C_Sharp_Samples_cs/QueryNotifManual";
        static Child server;

        /// <summary>
        /// The shared server outlives every test, so apart from the no-server test it is killed
        /// only when the test process exits.
        /// </summary>
        static ProgramTests() => AppDomain.CurrentDomain.ProcessExit += (s, e) => server?.Dispose();

        static Child Start(string project, params string[] texts)
        {
            // The server is up before the sample starts, so the sample can connect as soon as it
            // runs.
            server ??= new Child("stubs/SqlServer", "Listening");
            return new Child(project, texts);
        }

        [Fact]
        public void SqlNotificationRequestExPrintsANotificationAndReadsAgain()
        {
            using var program = Start("001_SqlNotificationRequestEx/src/SqlNotificationRequestEx", "Read completed");
            server.Type("update jobs set job_desc = 'Publisher' where job_id = 5");
            program.WaitFor("info=\"update\"", "Read completed");
        }

        [Fact]
        public void TryDependencyCachingFiresTheDependenciesThatSelectTheRow()
        {
            using var program = Start("002_TryDependencyCaching/src/TryDependencyCaching");
            // The server prints each subscription it takes, so this waits until the sample has
            // subscribed the query that filters on job_id > 10.
            server.WaitFor("job_id > 10");
            server.Type("update jobs set job_desc = 'Managing Editor' where job_id = 6");
            program.WaitFor("Info Update");
            // Job 6 is not above 10, so no second Info Update should come; the sleep gives a
            // wrongly fired notification time to arrive before Holds looks.
            Thread.Sleep(1000);
            Assert.False(program.Holds("Info Update"));
            server.Type("update jobs set job_desc = 'Editor' where job_id = 12");
            program.WaitFor("Info Update", "Info Update");
            // An empty line is Enter, after which the sample is expected to exit within ten
            // seconds.
            program.Type("");
            Assert.True(program.Exited());
        }

        [Fact]
        public void QNSecurityPrintsTheJobIdsAndAChange()
        {
            using var program = Start(QNSecurity, "before executereader", "14", "Press Enter");
            server.Type("update jobs set job_desc = 'Designer' where job_id = 14");
            program.WaitFor("Source Data", "Type Change", "Info Update");
            program.Type("");
            Assert.True(program.Exited());
        }

        [Fact]
        public void QNSecurityPrintsTheErrorWithNoServer()
        {
            // With nothing listening on the port, the sample's connection fails and it prints the
            // error instead.
            server?.Dispose();
            server = null;
            using var program = new Child(QNSecurity, "error occurred while establishing a connection");
            Assert.True(program.Exited());
        }

        [Fact]
        public void SqlJobCountWatcherPrintsTheCountOnEachChange()
        {
            using var program = Start("004_Things/src/Things", "14");
            server.Type("insert into jobs values (15, 'Tester')");
            program.WaitFor("Info Insert", "15");
            server.Type("delete from jobs where job_id = 15");
            program.WaitFor("Info Delete", "14");
        }
    }

    // A program that dotnet run starts in the project's root, once its first lines hold the texts given
    sealed class Child : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new();

        public Child(string project, params string[] texts)
        {
            // Four levels above the test output folder is the folder that holds Tests in the usual
            // bin/configuration/framework layout, so project paths are relative to it.
            process = Process.Start(new ProcessStartInfo("dotnet", "run --project " + project)
            {
                WorkingDirectory = AppContext.BaseDirectory + "../../../..",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // At the end of output Data is null; it is queued as an empty line.
            process.OutputDataReceived += (s, e) => lines.Add(e.Data ?? "");
            process.BeginOutputReadLine();
            WaitFor(texts);
        }

        // Waits for the next lines that hold each text in turn; gives the last of them
        public string WaitFor(params string[] texts)
        {
            // Lines skipped while searching are dropped, and each text needs a later line than the
            // previous one, so texts found on one line still need separate lines; no texts gives
            // null.
            string line = null;
            foreach (var text in texts)
                do
                    Assert.True(lines.TryTake(out line, 60000), "No line with " + text);
                while (!line.Contains(text));
            return line;
        }

        // Whether a line not yet waited for holds the text
        public bool Holds(string text) => lines.Any(l => l.Contains(text));

        public void Type(string line) => process.StandardInput.WriteLine(line);

        public bool Exited() => process.WaitForExit(10000);

        public void Dispose()
        {
            // dotnet run starts the sample as its own child, so the whole tree is killed, and the
            // wait lets it finish exiting before the next test.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
