/*
 * Turns a folder of column-definition files into Kusto table scripts. Main asks for the input
 * folder and two Kusto folder names, wipes and recreates five output subfolders, and creates empty
 * shared script files before passing each top-level file to Convert. Convert parses a bracketed
 * column name and SQL-style type from each line. It maps them to Kusto types in name order, adds
 * an InsertDateTime column, writes a per-file header and set-or-replace script, and appends lines
 * to the shared main, staging and delete scripts. The shared files must be emptied first because
 * Convert only appends to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ConsoleApp1
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Please set the raw folder(default: E:\\MyC#\\test)");
            // Each prompt keeps its default when the reply is empty or when ReadLine returns null
            // at end of input. Any other reply is used exactly as typed, without trimming.
            string path = Console.ReadLine();
            string folderPath = "E:\\MyC#\\test";
            if (path != null && path != "")
            {
                folderPath = path;
            }
            Console.WriteLine("Please set the staging table folder in kusto(default: \\\\DataFox\\\\Internal Use)");
            string stagingTableFolder = "\\\\DataFox\\\\Internal Use";
            string path1 = Console.ReadLine();
            if (path1 != null && path1 != "")
            {
                stagingTableFolder = path1;
            }

            Console.WriteLine("Please set the main table folder in kusto(default: \\\\DataFox)");
            string mainTableFolder = "\\\\DataFox";
            string path2 = Console.ReadLine();
            if (path2 != null && path2 != "")
            {
                mainTableFolder = path2;
            }



            //Generate raw data csv files
            if (Directory.Exists(folderPath + "\\" + "Raw"))
            {
                // Recursive deletion discards every output of an earlier run, so scripts for
                // source files that are no longer present do not linger.
                Directory.Delete(folderPath + "\\" + "Raw", true);
            }
            Directory.CreateDirectory(folderPath + "\\" + "Raw");

            //Generate Staging tables
            if (Directory.Exists(folderPath + "\\" + "StagingTables"))
            {
                Directory.Delete(folderPath + "\\" + "StagingTables", true);
            }
            Directory.CreateDirectory(folderPath + "\\" + "StagingTables");

            //Generate Main tables
            if (Directory.Exists(folderPath + "\\" + "MainTables"))
            {
                Directory.Delete(folderPath + "\\" + "MainTables", true);
            }
            Directory.CreateDirectory(folderPath + "\\" + "MainTables");

            //Generate set or replace script
            if (Directory.Exists(folderPath + "\\" + "SetOrReplace"))
            {
                Directory.Delete(folderPath + "\\" + "SetOrReplace", true);
            }
            Directory.CreateDirectory(folderPath + "\\" + "SetOrReplace");

            //Generate delete staging tables script
            if (Directory.Exists(folderPath + "\\" + "DeleteStagingTables"))
            {
                Directory.Delete(folderPath + "\\" + "DeleteStagingTables", true);
            }
            Directory.CreateDirectory(folderPath + "\\" + "DeleteStagingTables");

            if (File.Exists(folderPath + "\\MainTables" + "\\MainTables.txt"))
            {
                File.Delete(folderPath + "\\MainTables" + "\\MainTables.txt");
            }
            // Convert appends one line per source file to each of these three files, so they must
            // exist and be empty before the loop starts.
            File.CreateText(folderPath + "\\MainTables" + "\\MainTables.txt").Close();

            if (File.Exists(folderPath + "\\StagingTables" + "\\StagingTables.txt"))
            {
                File.Delete(folderPath + "\\StagingTables" + "\\StagingTables.txt");
            }
            File.CreateText(folderPath + "\\StagingTables" + "\\StagingTables.txt").Close();

            if (File.Exists(folderPath + "\\DeleteStagingTables" + "\\DeleteStagingTables.txt"))
            {
                File.Delete(folderPath + "\\DeleteStagingTables" + "\\DeleteStagingTables.txt");
            }
            File.CreateText(folderPath + "\\DeleteStagingTables" + "\\DeleteStagingTables.txt").Close();


            //Loop thru files in a directory
            IEnumerable<string> files = Directory.EnumerateFiles(folderPath);
            // EnumerateFiles without a search option lists only files directly in folderPath, so
            // the output subfolders just created are not read back. Every such file is treated as
            // a column-definition file.
            foreach (string file in files)
            {
                // The path is rebuilt from folderPath so that it starts with that exact text.
                // Convert strips it with Replace to get the "\name.ext" part used for output paths
                // and table names.
                Convert(folderPath, folderPath + "\\" + Path.GetFileName(file), stagingTableFolder, mainTableFolder);
            }
        }

        /// <summary>
        /// Any exception here, such as a malformed line or a repeated column name, escapes Main's
        /// loop, so later files are not processed.
        /// </summary>
        static void Convert(string folderPath, string filePath, string stagingTableFolder, string mainTableFolder)
        {
            //open a file
            StreamReader file = File.OpenText(filePath);

            string str;

            //read the file line by line
            Dictionary<string, string> Dic = new Dictionary<string, string>();
            // Every line, blank ones included, must hold two bracketed parts; otherwise the
            // indexing below throws IndexOutOfRangeException.
            while ((str = file.ReadLine()) != null)
            {
                // Splitting "[Age] [int] NULL" on "[" gives "", "Age] " and "int] NULL", and
                // cutting each at "]" yields Age and int.
                string name = str.Split("[".ToCharArray())[1].Split("]".ToCharArray())[0];
                string type = str.Split("[".ToCharArray())[2].Split("]".ToCharArray())[0];
                // Add throws on a repeated name, and so does the later InsertDateTime entry if the
                // file already defines that column.
                Dic.Add(name, type);
            }

            //add the insert time to the end
            Dic.Add("InsertDateTime", "datetime");

            //order the dictionary by key
            var sortedDictionary = Dic.OrderBy(pair => pair.Key);
            string dictionaryValue = "";
            foreach (var pair in sortedDictionary)
            {
                // Types are matched by substring in this order, so nvarchar becomes string and
                // smalldatetime becomes datetime. A type that no test catches, such as int or
                // decimal, is passed through lowercased.
                if (pair.Value.Trim().ToLower().Contains("char"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":string" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("datetime"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":datetime" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("float"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":real" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("bit"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":bool" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("bigint"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":long" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("smallint"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":int" + ",";
                }
                else if (pair.Value.Trim().ToLower().Contains("tinyint"))
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":int" + ",";
                }
                else
                {
                    dictionaryValue = dictionaryValue + pair.Key + ":" + pair.Value.ToLower() + ",";
                }
                

            }
                
            //delete the last comma
            dictionaryValue = dictionaryValue.Substring(0, dictionaryValue.Length - 1);

            //close the file
            file.Close();

            //write the raw data file head
            using (System.IO.StreamWriter outfile = System.IO.File.CreateText(folderPath + "\\Raw" + filePath.Replace(folderPath,"")))
            {
                // The raw file has the source file's name under Raw and holds only this header
                // line, for example "Age:int,InsertDateTime:datetime,Name:string".
                outfile.WriteLine(dictionaryValue);
                outfile.Close();
            }

            //write the main table script
            using (StreamWriter mainTable = File.AppendText(folderPath + "\\" + "MainTables" + "\\" + "MainTables.txt"))
            {
                // The table name is the file name up to its first dot, so "\Customer.sql" gives
                // Customer. The folder is placed in the with clause as given.
                mainTable.WriteLine(".create table " + filePath.Replace(folderPath, "").Replace("\\","").Split(".".ToCharArray())[0].Trim() + "(" + dictionaryValue + ") with(folder=\""+ mainTableFolder + "\")");
                mainTable.Close();
            }

            //write the staging table script
            using (StreamWriter stagingTable = File.AppendText(folderPath + "\\" + "StagingTables" + "\\" + "StagingTables.txt"))
            {
                // InsertDateTime is removed with the comma after it, or with the comma before it
                // when it sorts last.
                stagingTable.WriteLine((".create table " + filePath.Replace(folderPath, "").Replace("\\", "").Split(".".ToCharArray())[0].Trim() + "_Staging(" + dictionaryValue + ")").Replace("InsertDateTime:datetime,","").Replace(",InsertDateTime:datetime)",")") + " with(folder=\"" + stagingTableFolder + "\")");
                stagingTable.Close();
            }

            //Write the set or replace script
            using (StreamWriter setOrReplace = System.IO.File.CreateText(folderPath + "\\SetOrReplace" + filePath.Replace(folderPath, "")))
            {
                string setOrReplaceValue = "";
                foreach(string value in dictionaryValue.Split(",".ToCharArray()))
                {
                    // Only the name before each colon is kept, so the project list follows the
                    // main table's column order with InsertDateTime included, for example
                    // "Age,InsertDateTime,Name".
                    setOrReplaceValue = setOrReplaceValue + value.Split(":".ToCharArray())[0] + ",";
                }
                setOrReplaceValue = setOrReplaceValue.Substring(0, setOrReplaceValue.Length - 1);
                // The script fills the main table from its _Staging table, which has no
                // InsertDateTime column. The extend line stamps that column with now() before
                // project puts the columns in the main table's order.
                setOrReplace.WriteLine(".set-or-replace " + filePath.Replace(folderPath, "").Replace("\\", "").Split(".".ToCharArray())[0].Trim() + "  <| ");
                setOrReplace.WriteLine("   " + filePath.Replace(folderPath, "").Replace("\\", "").Split(".".ToCharArray())[0].Trim() + "_Staging");
                setOrReplace.WriteLine("   | extend InsertDateTime = now()");
                setOrReplace.WriteLine("   |project " + setOrReplaceValue);
                setOrReplace.Close();
            }

            //write the delete staging tables script
            using (StreamWriter deleteStagingTable = File.AppendText(folderPath + "\\" + "DeleteStagingTables" + "\\" + "DeleteStagingTables.txt"))
            {
                // Each source file adds one staging table name per line, matching the _Staging
                // names written to StagingTables.txt.
                deleteStagingTable.WriteLine(filePath.Replace(folderPath, "").Replace("\\", "").Split(".".ToCharArray())[0].Trim() + "_Staging");
                deleteStagingTable.Close();
            }


        }
    }
}
