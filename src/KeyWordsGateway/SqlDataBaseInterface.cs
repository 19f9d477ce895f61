/*
 * Wraps a native database library behind one lazily created shared instance. Creating the instance
 * and every call into the library take the same padlock, so native calls are serialized across
 * threads. Record calls pass field lists as flat string arrays, and most of them catch only
 * DllNotFoundException, returning -1 when the library is missing. The instance also holds a fixed
 * table that maps lesson numbers to lesson names.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace KeyWordsGateway
{
    class SqlDataBaseInterface
    {
        /// <summary>
        /// Index 0 holds a placeholder so that lesson numbers 1 through 21 index the array
        /// directly; the array has 22 entries.
        /// </summary>
        private SqlDataBaseInterface() 
        {
            lessonArray = new String[] {
                "x",
                "ASKL",
                "DJF",
                "TH",
                "GO",
                "EI",
                "PR",
                "QU",
                "WY",
                "Z?",
                "X.",
                "C,",
                "MV",
                "NB",
                "\" ' !",
                "Numbers",
                "Pre B",
                "Pre I",
                "Pre A",
                "Post B",
                "Post I",
                "Post A"
            };
        }

        /// <summary>
        /// The results array receives native string pointers rather than strings; GetSqlRecord
        /// converts them.
        /// </summary>
        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern int GetRecord([In] String table
                                          ,[In] String[] whereFields
                                          ,[In] String[] getFields
                                          ,[Out,MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] resultsFields);


        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern int DoQuery([In] String query);

        /// <summary>
        /// GetSqlQuery treats a null return as the end of a row's items.
        /// </summary>
        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern String GetQueryValueElement([In] Int32 row
                                          , [In] Int32 item);

        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern int UpdateRecord([In] String table
                                          , [In] String[] whereFields
                                          , [In] String[] setFields);

        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern int InsertRecord([In] String table
                                            , [In] String[] setFields);

        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern void Load();

        [DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
        public static extern int DoExecDML([In] String msg);

		[DllImport("KWDatabaseIL.dll", CharSet = CharSet.Ansi)]
		internal static extern int lastRowId();

        /// <summary>
        /// Catches any failure to start the library and reports it with a warning box and console
        /// output instead of throwing.
        /// </summary>
        public static void LoadDatabaseDll()
        {
            try { Load(); }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("DatabaseGateway Dll Not Started", "DatabaseGateway", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Console.WriteLine(ex.ToString());
            }
        }

        private static SqlDataBaseInterface instance = null;

        private String[] lessonArray;
        /// <summary>
        /// Highest lesson number GetLessonIndex searches; it equals the last index of lessonArray.
        /// </summary>
        private const int keywords_max_lessons = 21;

        /// <summary>
        /// One lock object guards both creation of the singleton and every native call below.
        /// </summary>
        private static readonly object padlock = new object();

        public static SqlDataBaseInterface Instance
        {
            get
            {
                // This double checking avoids using a lock unless the single 
                // instance has not yet been created.
        
                if (instance == null)
                {

                    // Get the lock and check again.  
                    // allows only one thread to create the single instance.

                    lock (SqlDataBaseInterface.padlock)
                    {
                        if (instance == null)
                        {
                            try
                            {
                                // Load runs before the object is built. If it throws, instance
                                // stays null, a warning box is shown and this getter returns null;
                                // a later call tries again.
                                Load();
                                instance = new SqlDataBaseInterface();
                            }
                            catch (Exception ex)
                            {
                                instance = null;
                                MessageBox.Show(ex.Message, "DatabaseGateway", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                Console.WriteLine(ex.ToString());
                            }
                        }
                    }
                }
                return instance;
            }
        }

        public int UpdateSQLRecord(String tableName, String[] wFields, String[] sFields)
        {
            int Records = -1;


            // protects instance and dll usage
            lock (SqlDataBaseInterface.padlock)
            {
                try
                {
                    // Only DllNotFoundException is caught; any other failure from the native call
                    // propagates to the caller.
                    Records = UpdateRecord(tableName, wFields, sFields);
                }
                catch (DllNotFoundException e)
                {
                    Console.WriteLine(e.ToString());
                }
            }

            return Records;
        }

        public int GetSqlRecord(String tableName, String[] wFields, String[] gFields, String[] rFields)
        {
            int Records = -1;

            lock (SqlDataBaseInterface.padlock)
            {
                try
                {
                    // Mono copies no [Out] String[] back, so the results come as pointers.
                    IntPtr[] results = new IntPtr[rFields.Length];
                    // rFields must already be allocated, and its length sets how many result slots
                    // the native call receives.
                    Records = GetRecord(tableName, wFields, gFields, results);
                    // Conversion runs whatever count GetRecord returned; a zero pointer becomes
                    // null in rFields.
                    for (int i = 0; i < results.Length; i++)
                    {
                        rFields[i] = Marshal.PtrToStringAnsi(results[i]);
                    }
                }
                catch (DllNotFoundException e)
                {
                    Console.WriteLine(e.ToString());
                }

            }

            return Records;
        }


        public int GetSqlQuery(String sqlQuery, String[] rFields, ref int records, ref int fields)
        {
            int returnValue = -1;
            // protects instance and dll usage
            lock (SqlDataBaseInterface.padlock)
            {
                try
                {
                    // On any exception, records keeps the caller's value and the method returns
                    // -1, but the read loop below still runs with that value.
                    records = DoQuery(sqlQuery);
                    returnValue = 1;

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }

                int i;
                int j = 0;
                int k = 0;

                // Rows are flattened into rFields one after another: each row is read item by item
                // until a null, and k keeps counting across rows. With 2 rows of 3 items, values
                // land at 0..5 and the final null at 6, so rFields needs at least rows*items+1
                // slots.
                for (i = 0; i < records; i++)
                {
                    for (j = 0; ; j++)
                    {
                        rFields[k] = GetQueryValueElement(i, j);

                        if (rFields[k] == null)
                            break;

                        k++;
                    }
                }


                // Reports the item count of the last row read, or 0 when there were no rows.
                fields = j;

            }

            return returnValue;
        }

        public int InsertSqlRecord(String tableName, String[] sFields)
        {
            int Status = -1;
            // protects dll usage
            lock (SqlDataBaseInterface.padlock)
            {
                try
                {
                    Status = InsertRecord(tableName, sFields);
                }
                catch (DllNotFoundException e)
                {
                    Console.WriteLine(e.ToString());
                }
            }

            return Status;
        }

        public int RunSql(String msg)
        {
            int Status = -1;
            // protects dll usage
            lock (SqlDataBaseInterface.padlock)
            {

                // Unlike the record methods, nothing is caught here, so a missing library throws
                // to the caller.
                Status = DoExecDML(msg);

            }
            return Status;
        }

		public int GetLastRowID ()
		{
			int Status = -1;
			// protects dll usage
			lock (SqlDataBaseInterface.padlock) {

				// Same as RunSql: locked, with no exception handling.
				Status = lastRowId ();

			}
			return Status;
		}

        public int GetLessonIndex(String lessonName)
        {
            // Searches indices 1..21 with exact, case-sensitive comparison, so the placeholder at
            // 0 is never matched; "TH" returns 3, and an unknown name returns -1.
            for (int i = 1; i <= keywords_max_lessons; i++)
            {
                if (lessonArray[i] == lessonName)
                {
                    return i;
                }
            }
            return -1;
        }

        public String GetLessonName(int index)
        {
            // Out-of-range indices give an empty string; index 0 returns the placeholder entry.
            if (index < 0 || index >= lessonArray.Length)
            {
                return string.Empty;
            }
            return lessonArray[index];
        }
    }
}
