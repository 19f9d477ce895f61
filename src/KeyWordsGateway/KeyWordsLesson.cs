namespace KeyWordsGateway
{
/// <summary>
/// @~english
/// A student's lesson scores, stored in the StudentLesson table.
/// </summary>
    class KeyWordsLesson
{
        /// <summary>
        /// The indexes below are positions in mFields, 0 to 15, so the count must stay one above
        /// the highest index.
        /// </summary>
        private const int LESSON_FIELD_COUNT = 16;
        private const int STUDENTLESSON_ID_FIELD = 0;
        private const int STUDENT_ID_FIELD = 1;
        private const int LESSON_ID_FIELD = 2;
        private const int WPM_GOAL_FIELD = 3;
        private const int ERRORS_GOAL_FIELD = 4;
        private const int WPM_ACTUAL_FIELD = 5;
        private const int ERRORS_ACTUAL_FIELD = 6;
        private const int PASSED_FIELD = 7;
        /// <summary>
        /// Not set by the constructor and not written by Save, so it stays -1 in memory.
        /// </summary>
        private const int SYNCH_DATE_FIELD = 8;
        private const int PRACTICE1_FIELD = 9;
        private const int PRACTICE2_FIELD = 10;
        private const int PRACTICE3_FIELD = 11;
        private const int PRACTICE4_FIELD = 12;
        private const int PRACTICE5_FIELD = 13;
        private const int PRACTICE6_FIELD = 14;
        private const int SORT_ORDER_FIELD = 15;
       
        private const string kStudentLessonTable = "StudentLesson";
        private const string kStudentLessonStudentLessonID = "studentLessonID";
        private const string kStudentLessonStudentID = "studentID";
        private const string kStudentLessonLessonID = "lessonID";
        private const string kStudentLessonGoalWPM = "goalWPM";
        private const string kStudentLessonGoalErrors = "goalErrors";
        private const string kStudentLessonActualWPM = "actualWPM";
        private const string kStudentLessonActualErrors  = "actualErrors";
        private const string kStudentLessonPassed = "passed";
        private const string kStudentLessonSynchDate = "synchDate";
        private const string kStudentLessonPractice1 = "practice1Completed";
        private const string kStudentLessonPractice2 = "practice2Completed";
        private const string kStudentLessonPractice3 = "practice3Completed";
        private const string kStudentLessonPractice4 = "practice4Completed";
        private const string kStudentLessonPractice5 = "practice5Completed";
        private const string kStudentLessonPractice6 = "practice6Completed";
        private const string kStudentLessonSortOrder = "sortOrder";
       
        private const string kStudentLessonTableEnd = "End";
        private const string kEmpty = "";
        private const string kMinusOne = "        -1";
        private const string kSqlString = "SqlString";
        private const string kSqlInt = "SqlInt";
         
        private SqlField[] mFields; 
        private string mName;

        /// <summary>
        ///  @~english
        ///  @brief Create a Lesson object
        ///  
        ///  @param name              lessons name
        ///  
        ///  @param practice1         did the student do the practice for this lesson
        ///  @param practice2         did the student do the practice for this lesson
        ///  @param practice3         did the student do the practice for this lesson
        ///  @param practice4         did the student do the practice for this lesson
        ///  @param practice5         did the student do the practice for this lesson
        ///  @param practice6         did the student do the practice for this lesson
        ///  @param studentID         users id
        ///  @param sortOrder         lesson order
        ///  @param wpmActual         words per minute
        ///  @param wpmGoal           target words per minute
        ///  @param errorsActual      errors made
        ///  @param errorsGoal        target errors to be made
        /// </summary>
        public KeyWordsLesson(
            string name = kEmpty,
            bool practice1 = false,
            bool practice2 = false,
            bool practice3 = false,
            bool practice4 = false,
            bool practice5 = false,
            bool practice6 = false,
            int studentID = 0,
            int sortOrder = -1,
            int wpmActual = -1,
            int wpmGoal = -1,
            int errorsActual = -1,
            int errorsGoal = -1)
        {
            // Fetched before the fields are set so the lesson ID can be resolved from the name at
            // the end.
            SqlDataBaseInterface db = SqlDataBaseInterface .Instance ;
            
            SetupFields();

            mName = name;
            mFields[WPM_ACTUAL_FIELD].intValue = wpmActual;
            mFields[WPM_GOAL_FIELD].intValue = wpmGoal;
            mFields[ERRORS_ACTUAL_FIELD].intValue = errorsActual;
            mFields[ERRORS_GOAL_FIELD].intValue = errorsGoal;
            // Passing needs WPM at or above goal, WPM above zero, and errors at or below goal. WPM
            // 30 against a goal of 25, with 2 errors against 3, passes. WPM 0 against a goal of 0
            // fails. With the -1 defaults the WPM test fails, so passed is 0.
            bool passed = (wpmActual >= wpmGoal && wpmActual >0 && (errorsActual <= errorsGoal));
            mFields[PASSED_FIELD].intValue = (passed) ? 1 : 0;
            mFields[STUDENT_ID_FIELD].intValue = studentID;
            // The lesson ID is resolved from the name rather than passed in.
            mFields[LESSON_ID_FIELD].intValue = db.GetLessonIndex(name);
            mFields[PRACTICE1_FIELD].intValue = (practice1) ? 1 : 0;
            mFields[PRACTICE2_FIELD].intValue = (practice2) ? 1 : 0;
            mFields[PRACTICE3_FIELD].intValue = (practice3) ? 1 : 0;
            mFields[PRACTICE4_FIELD].intValue = (practice4) ? 1 : 0;
            mFields[PRACTICE5_FIELD].intValue = (practice5) ? 1 : 0;
            mFields[PRACTICE6_FIELD].intValue = (practice6) ? 1 : 0;
            mFields[SORT_ORDER_FIELD].intValue = sortOrder;
        }

       
        /// <summary>
        /// Every column starts at -1. The row ID stays -1 until Exists or InsertRecord sets it.
        /// </summary>
        private void SetupFields()
        {
            mFields = new SqlField[LESSON_FIELD_COUNT];
            mFields[STUDENTLESSON_ID_FIELD] = new SqlField(kStudentLessonStudentLessonID, -1);
            mFields[STUDENT_ID_FIELD] = new SqlField(kStudentLessonStudentID, -1);
            mFields[LESSON_ID_FIELD] = new SqlField(kStudentLessonLessonID, -1);
            mFields[WPM_GOAL_FIELD] = new SqlField(kStudentLessonGoalWPM, -1);
            mFields[ERRORS_GOAL_FIELD] = new SqlField(kStudentLessonGoalErrors, -1);
            mFields[WPM_ACTUAL_FIELD] = new SqlField(kStudentLessonActualWPM, -1);
            mFields[ERRORS_ACTUAL_FIELD] = new SqlField(kStudentLessonActualErrors, -1);
            mFields[PASSED_FIELD] = new SqlField(kStudentLessonPassed, -1);
            mFields[SYNCH_DATE_FIELD] = new SqlField(kStudentLessonSynchDate, -1);
            mFields[PRACTICE1_FIELD] = new SqlField(kStudentLessonPractice1, -1);
            mFields[PRACTICE2_FIELD] = new SqlField(kStudentLessonPractice2, -1);
            mFields[PRACTICE3_FIELD] = new SqlField(kStudentLessonPractice3, -1);
            mFields[PRACTICE4_FIELD] = new SqlField(kStudentLessonPractice4, -1);
            mFields[PRACTICE5_FIELD] = new SqlField(kStudentLessonPractice5, -1);
            mFields[PRACTICE6_FIELD] = new SqlField(kStudentLessonPractice6, -1);
            mFields[SORT_ORDER_FIELD] = new SqlField(kStudentLessonSortOrder, -1);
        }

        /// <summary>
        /// @~english
        /// Save the lesson to the database.  The lesson may be created or updated.
        /// </summary>	
        public void Save()
        {
            // Exists must run first because it fills in the studentLessonID that UpdateRecord keys
            // on. Rows match on student and lesson ID only, so one row is kept per student and
            // lesson.
            if(Exists() == 1)
            {
                // Flat triples of type, column and value, closed by "End". Every column except the
                // row ID and synch date is rewritten.
                string[] whereArray= new string[]
                {
                    kSqlInt,    //condition type
                    mFields[STUDENT_ID_FIELD].name,
                    mFields[STUDENT_ID_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[LESSON_ID_FIELD].name,
                    mFields[LESSON_ID_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[WPM_GOAL_FIELD].name,
                    mFields[WPM_GOAL_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[ERRORS_GOAL_FIELD].name,
                    mFields[ERRORS_GOAL_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[WPM_ACTUAL_FIELD].name,
                    mFields[WPM_ACTUAL_FIELD].stringValue, 


                    kSqlInt,    //condition type
                    mFields[ERRORS_ACTUAL_FIELD].name,
                    mFields[ERRORS_ACTUAL_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PASSED_FIELD].name,
                    mFields[PASSED_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE1_FIELD].name,
                    mFields[PRACTICE1_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE2_FIELD].name,
                    mFields[PRACTICE2_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE3_FIELD].name,
                    mFields[PRACTICE3_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE4_FIELD].name,
                    mFields[PRACTICE4_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE5_FIELD].name,
                    mFields[PRACTICE5_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[PRACTICE6_FIELD].name,
                    mFields[PRACTICE6_FIELD].stringValue,
                    kSqlInt,    //condition type
                    mFields[SORT_ORDER_FIELD].name,
                    mFields[SORT_ORDER_FIELD].stringValue,
                    kStudentLessonTableEnd
                };

                UpdateRecord(whereArray);
            }
            else
            {
                InsertRecord();
            }
        }

        /// <summary>
        /// @~english
        /// Update an existing lesson.  This will write new data to the the database for this lesson.
        /// </summary>
        /// <param name="setField">List of lesson data fields</param>
        private void UpdateRecord(string [] setField)
        {
            // Keyed by the row ID alone, which Exists fills in before Save calls this.
            string[] whereString= new string[]{kSqlInt,
                        mFields[STUDENTLESSON_ID_FIELD].name,
                        mFields[STUDENTLESSON_ID_FIELD].stringValue,
                        kStudentLessonTableEnd};

            SqlDataBaseInterface db = SqlDataBaseInterface.Instance;

            db.UpdateSQLRecord(kStudentLessonTable, whereString, setField);
        }

        /// <summary>
        /// @~english
        /// Add a new lesson.  This will create an entry in the database for this lesson.
        /// </summary>
        private void InsertRecord()
        {
            // Same columns as the update set. The database assigns the row ID.
            string[] Fields = new string[]
            {
                kSqlInt,    //condition type
                mFields[STUDENT_ID_FIELD].name,
                mFields[STUDENT_ID_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[LESSON_ID_FIELD].name,
                mFields[LESSON_ID_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[WPM_GOAL_FIELD].name,
                mFields[WPM_GOAL_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[ERRORS_GOAL_FIELD].name,
                mFields[ERRORS_GOAL_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[WPM_ACTUAL_FIELD].name,
                mFields[WPM_ACTUAL_FIELD].stringValue, 

                kSqlInt,    //condition type
                mFields[ERRORS_ACTUAL_FIELD].name,
                mFields[ERRORS_ACTUAL_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PASSED_FIELD].name,
                mFields[PASSED_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE1_FIELD].name,
                mFields[PRACTICE1_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE2_FIELD].name,
                mFields[PRACTICE2_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE3_FIELD].name,
                mFields[PRACTICE3_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE4_FIELD].name,
                mFields[PRACTICE4_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE5_FIELD].name,
                mFields[PRACTICE5_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[PRACTICE6_FIELD].name,
                mFields[PRACTICE6_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[SORT_ORDER_FIELD].name,
                mFields[SORT_ORDER_FIELD].stringValue,
                kStudentLessonTableEnd
            };
            SqlDataBaseInterface db = SqlDataBaseInterface.Instance;

            int newID  = db.InsertSqlRecord(kStudentLessonTable, Fields);
            // Kept so the object knows its row after the insert.
            mFields[STUDENTLESSON_ID_FIELD].intValue = newID;
        }

        /// <summary>
        /// @~english
        /// Determine if this lesson has been saved.
        /// </summary>
        /// <returns>1 if the lesson already exists.</returns>		
        private int Exists()
        {
            int status;
            string[] resultsFields = new string[12];
            // Requests the single field studentLessonID, with a placeholder value.
            string[] getFields = new string[]
            {
                kSqlInt,    //condition type
                kStudentLessonStudentLessonID,
                kMinusOne,
                kStudentLessonTableEnd
            };

            string[] whereArray = new string[]
            {
                kSqlInt,    //condition type
                mFields[STUDENT_ID_FIELD].name,
                mFields[STUDENT_ID_FIELD].stringValue,
                kSqlInt,    //condition type
                mFields[LESSON_ID_FIELD].name,
                mFields[LESSON_ID_FIELD].stringValue,
                kStudentLessonTableEnd
            };

            SqlDataBaseInterface db = SqlDataBaseInterface.Instance;
            

            status = db.GetSqlRecord(kStudentLessonTable, whereArray, getFields, resultsFields);
            // Only a status of 1 counts as found; any other value is returned unchanged and makes
            // Save insert. Slot 0 is the requested field's value, which lines up with
            // STUDENTLESSON_ID_FIELD being 0.
            if (status == 1)
                mFields[STUDENTLESSON_ID_FIELD].stringValue = resultsFields[STUDENTLESSON_ID_FIELD];
            return status;
        }        
    }
}
