/*
 * Runs an SQL query against a SQLite database file and writes the result to a UTF-8 CSV file with
 * a header row. The constructor stores the directory first, then InitDB builds a connection and
 * one reusable command for the file inside it. Each export opens that connection, reads rows
 * through the shared command and closes it in a finally block, so exports can run one after
 * another.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace DatabaseCore
{
    public class ExportCSV
    {
        #region "CSVexport"

        public string ExportDir { get; set; }
        private SQLiteConnection dbConnection;
        /// <summary>
        /// Bound to dbConnection once; each export replaces only its CommandText.
        /// </summary>
        private SQLiteCommand sqlCmd;

        public ExportCSV(string exportdir, string dbName)
        {
            // Must be set before InitDB, which combines it with the database name.
            this.ExportDir = exportdir;
            InitDB(dbName);
        }

        public void InitDB(string dbName)
        {
            try
            {
                string CombineDir = Path.Combine(ExportDir, dbName);
                CombineDir = CombineDir.Replace(@"file://", "");
                dbConnection = new SQLiteConnection("Data Source=" + CombineDir + ";Version=3;");

                if (dbConnection == null) throw new Exception("Database won't open");
                // Open sqlCmd in this scope (for multiple queries)
                sqlCmd = new SQLiteCommand(dbConnection);
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                s = "db error!";
                // Rethrows the original exception to the caller.
                throw;
            }
        }



        ///Exports the query to a CSV file
        ///<param name="fileOut">Full path to the file output</param>
        ///<param name="sqlQuery">SQL Query - ex:  SELECT * FROM PEOPLE</param>
        public void exportToCSVfile(string fileOut, string sqlQuery)
        {
            string delimiter = ",";
            try
            {

                dbConnection.Open();
                sqlCmd.CommandText = sqlQuery;
                SQLiteDataReader sqlReader = sqlCmd.ExecuteReader();

                DataTable schemaTable = sqlReader.GetSchemaTable();

                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                using (StreamWriter sw = new StreamWriter(fileOut, false, enc))
                {
                    sw.WriteLine(this.columnNames(schemaTable, delimiter));
                    while (sqlReader.Read())
                    {
                        string myLine = "";
                        for (int i = 0; i < sqlReader.FieldCount; i++)
                        {
                            if (!sqlReader.IsDBNull(i))
                            {
                                string s = string.Empty;
                                try
                                {
                                    // Chooses a typed getter by the field's type name; numbers use
                                    // culture-dependent ToString, so 1.5 in a comma-decimal
                                    // culture becomes "1,5" and is quoted below.
                                    if (sqlReader.GetFieldType(i).ToString().Equals("System.Int64"))
                                        s = sqlReader.GetInt64(i).ToString();
                                    else if (sqlReader.GetFieldType(i).ToString().Equals("System.Int32"))
                                        s = sqlReader.GetInt32(i).ToString();
                                    else if (sqlReader.GetFieldType(i).ToString().Equals("System.Double"))
                                        s = sqlReader.GetDouble(i).ToString();
                                    else
                                        s = sqlReader.GetString(i);
                                }
                                catch
                                {
                                    // A value the getter can't read becomes an empty field instead
                                    // of ending the export.
                                    s = string.Empty;
                                }

                                // Embedded quotes are dropped and line breaks become spaces, so
                                // every record stays on one line.
                                s = s.Replace("\"", "");
                                s = s.Replace("\n", " ");
                                s = s.Replace("\r", " ");

                                // Quotes were stripped above, so wrapping in quotes is enough;
                                // e.g. fields 5, null and a,b yield 5,,"a,b".
                                if (s.Contains(","))
                                    myLine += "\"" + s + "\"";
                                else
                                    myLine += s;
                            }

                            // A delimiter follows every field but the last, including null ones,
                            // so each line keeps the header's column count.
                            if (i < sqlReader.FieldCount - 1)
                            {
                                myLine += delimiter;
                            }
                        }
                        sw.WriteLine(myLine);
                    }
                }
                sqlReader.Close();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on success and failure so a later export can open the connection again.
                dbConnection.Close();
            }
        }

        private string columnNames(DataTable dtSchemaTable, string delimiter)
        {
            string sOut = "";

            // The word tab in any case becomes a tab character; other delimiters are used as
            // given.
            if (delimiter.ToLower() == "tab")
            {
                delimiter = "\t";
            }

            for (int i = 0; i < dtSchemaTable.Rows.Count; i++)
            {
                // Takes the first field of each schema row, one row per result column.
                sOut += dtSchemaTable.Rows[i][0].ToString();
                if (i < dtSchemaTable.Rows.Count - 1)
                {
                    sOut += delimiter;
                }
            }
            return sOut;
        }
        #endregion
    }
}
