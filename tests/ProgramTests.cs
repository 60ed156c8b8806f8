/*
 * These tests exercise the console program end to end. Each test writes SQL column-list files into
 * its own fresh temporary folder and runs the built executable under mono. It feeds the folder,
 * the staging folder name and the main folder name on standard input, then checks the files the
 * program wrote. Those are Raw and SetOrReplace files per input, plus one text file each under
 * MainTables, StagingTables and DeleteStagingTables. The expected output shows columns sorted by
 * name, an added InsertDateTime column, and SQL types mapped to Kusto types.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleApp1.Tests
{
    // Runs the built ConsoleApp1.exe under Mono, as the README starts it, and reads what it wrote.
    public class ProgramTests
    {
        /// <summary>
        /// Columns are deliberately out of order, so the sorted output proves the program sorts
        /// them.
        /// </summary>
        const string Orders = "[Name] [nvarchar](50)\n[Id] [int]\n";
        /// <summary>
        /// Both columns map to Kusto int. The file is named Items.v2.sql, so the table name is
        /// expected to stop at the first dot, giving Items.
        /// </summary>
        const string Items = "[Beta] [tinyint]\n[Alpha] [smallint]\n";

        /// <summary>
        /// Arguments alternate between file name and file text. An odd count throws when the last
        /// name has no text.
        /// </summary>
        static string NewFolder(params string[] namesAndTexts)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, namesAndTexts[i]), namesAndTexts[i + 1]);
            return dir;
        }

        /// <summary>
        /// The three answers are sent in the order the program asks for them: folder, then staging
        /// folder, then main folder.
        /// </summary>
        static void Run(string dir, string staging = "Stg", string main = "Main")
        {
            // The path climbs from the test output directory to the repository root, then into the
            // src Debug build.
            string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/ConsoleApp1.exe"));
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["MONO_IOMAP"] = "all";
            using var process = Process.Start(start);
            process.StandardInput.Write(dir + "\n" + staging + "\n" + main + "\n");
            // Closing input gives the program end-of-input if it reads past the three answers.
            process.StandardInput.Close();
            // Standard error is read asynchronously while standard output is drained. This keeps
            // either full pipe from blocking the child process.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // On failure, whatever the program wrote to standard error becomes the assertion
            // message.
            Assert.True(process.ExitCode == 0, error.Result);
        }

        /// <summary>
        /// Ordinal sorting makes the check independent of the order in which the program writes
        /// lines.
        /// </summary>
        static string[] Sorted(string dir, string file) => File.ReadAllLines(Path.Combine(dir, file)).OrderBy(l => l, StringComparer.Ordinal).ToArray();

        static string TwoFiles()
        {
            string dir = NewFolder("Orders.sql", Orders, "Items.v2.sql", Items);
            Run(dir);
            return dir;
        }

        [Fact]
        public void RawHoldsSortedColumnsWithKustoTypes()
        {
            string dir = TwoFiles();
            Assert.Equal(new[] { "Id:int,InsertDateTime:datetime,Name:string" }, File.ReadAllLines(Path.Combine(dir, "Raw", "Orders.sql")));
            Assert.Equal(new[] { "Alpha:int,Beta:int,InsertDateTime:datetime" }, File.ReadAllLines(Path.Combine(dir, "Raw", "Items.v2.sql")));
            // A folder typed with a trailing separator still gets its outputs inside Raw and SetOrReplace.
            string trailing = NewFolder("Orders.sql", Orders);
            Run(trailing + Path.DirectorySeparatorChar);
            Assert.True(File.Exists(Path.Combine(trailing, "Raw", "Orders.sql")));
            Assert.True(File.Exists(Path.Combine(trailing, "SetOrReplace", "Orders.sql")));
        }

        [Fact]
        public void MainTablesCreatesOneTablePerFile()
        {
            Assert.Equal(new[]
            {
                ".create table Items(Alpha:int,Beta:int,InsertDateTime:datetime) with(folder=\"Main\")",
                ".create table Orders(Id:int,InsertDateTime:datetime,Name:string) with(folder=\"Main\")",
            }, Sorted(TwoFiles(), "MainTables/MainTables.txt"));
        }

        [Fact]
        public void StagingTablesLeaveOutInsertDateTimeWhereverItSorts()
        {
            Assert.Equal(new[]
            {
                ".create table Items_Staging(Alpha:int,Beta:int) with(folder=\"Stg\")",
                ".create table Orders_Staging(Id:int,Name:string) with(folder=\"Stg\")",
            }, Sorted(TwoFiles(), "StagingTables/StagingTables.txt"));
        }

        [Fact]
        public void SetOrReplaceFillsTheTableFromItsStagingTable()
        {
            // Exact whitespace matters here: two spaces after the table name and a trailing space
            // after the pipe.
            Assert.Equal(new[]
            {
                ".set-or-replace Orders  <| ",
                "   Orders_Staging",
                "   | extend InsertDateTime = now()",
                "   |project Id,InsertDateTime,Name",
            }, File.ReadAllLines(Path.Combine(TwoFiles(), "SetOrReplace", "Orders.sql")));
        }

        [Fact]
        public void DeleteStagingTablesListsEveryStagingTable()
        {
            Assert.Equal(new[] { "Items_Staging", "Orders_Staging" }, Sorted(TwoFiles(), "DeleteStagingTables/DeleteStagingTables.txt"));
        }

        [Fact]
        public void EverySqlTypeMapsToItsKustoType()
        {
            // This covers sized types such as nvarchar(50) and an uppercase DECIMAL with precision
            // and scale.
            string dir = NewFolder("T.sql", "[A] [nvarchar](50)\n[B] [varchar](10)\n[C] [smalldatetime]\n[D] [datetime]\n[E] [float]\n[F] [bit]\n"
                + "[G] [bigint]\n[H] [smallint]\n[I] [tinyint]\n[J] [int]\n[K] [DECIMAL](18, 2)\n");
            Run(dir);
            Assert.Equal("A:string,B:string,C:datetime,D:datetime,E:real,F:bool,G:long,H:int,I:int,InsertDateTime:datetime,J:int,K:decimal",
                File.ReadAllText(Path.Combine(dir, "Raw", "T.sql")).TrimEnd());
        }

        [Fact]
        public void EmptyAnswersKeepTheKustoFolderDefaults()
        {
            string dir = NewFolder("Orders.sql", Orders);
            Run(dir, "", "");
            // In the file the folder text carries doubled backslashes, because the C# literal
            // escapes each one.
            Assert.EndsWith(" with(folder=\"\\\\DataFox\")", File.ReadAllText(Path.Combine(dir, "MainTables", "MainTables.txt")).TrimEnd());
            Assert.EndsWith(" with(folder=\"\\\\DataFox\\\\Internal Use\")", File.ReadAllText(Path.Combine(dir, "StagingTables", "StagingTables.txt")).TrimEnd());
        }

        [Fact]
        public void ASecondRunStartsAfresh()
        {
            string dir = NewFolder("Orders.sql", Orders);
            Run(dir);
            // A stale file is planted so the second run must clear Raw. The single-line checks
            // below show the list files are rewritten, not appended to.
            File.WriteAllText(Path.Combine(dir, "Raw", "Old.sql"), "old");
            Run(dir);
            Assert.Equal(new[] { "Orders.sql" }, Directory.GetFiles(Path.Combine(dir, "Raw")).Select(Path.GetFileName));
            foreach (string file in new[] { "MainTables/MainTables.txt", "StagingTables/StagingTables.txt", "DeleteStagingTables/DeleteStagingTables.txt" })
                Assert.Single(File.ReadAllLines(Path.Combine(dir, file)));
        }
    }
}
