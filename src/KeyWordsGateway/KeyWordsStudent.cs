/*
 * Represents one row of the Student table as a fixed array of twelve SqlField entries, indexed by
 * the *_FIELD constants and named after the table's columns. Lookup methods build a where list
 * from the current field values, and GetStudent fetches every column through the shared
 * SqlDataBaseInterface and copies part of the row back into the fields. Setter methods change one
 * field and write just that column back, keyed by the student id, so a lookup (or setting id) must
 * come first. Database calls exchange flat string arrays of type tag, column name and value
 * triples, closed by "End".
 */
using System;

namespace KeyWordsGateway
{
    class KeyWordsStudent
    {
        //table field indices

        const int ID_FIELD          = 0;
        const int FNAME_FIELD       = 1;
        const int LNAME_FIELD       = 2;
        const int PASSWORD_FIELD    = 3;
        const int RPID_FIELD        = 4;
        const int LASTLESSON_FIELD  = 5;
        const int UPDATED_FIELD     = 6;
        const int CHECKED_FIELD     = 7;
        const int DEVICE_FIELD      = 8;
        const int FILENUMBER_FIELD  = 9;
        const int USERNAME_FIELD    = 10;
        const int RPSTUDENT_FIELD   = 11;

        /// <summary>
        /// Number of entries in mFields and in the results buffer; GetStudentFieldList returns one
        /// more entry for the closing "End" marker.
        /// </summary>
        const int STUDENT_FIELD_COUNT = 12;

        const int NO_DEVICE_SET = -1;

        const string kStudentTable      = "Student";
        const string kStudentFieldID    = "studentID";
        const string kStudentFieldFName = "firstName";
        const string kStudentFieldLName = "lastName";
        const string kStudentFieldPassword = "password";
        const string kStudentFieldRpID  = "rpID";
        const string kStudentFieldLatestLesson = "latestLessonID";
        const string kStudentFieldUpdated      = "isUpdated";
        const string kStudentFieldChecked      = "isChecked";
        const string kStudentFieldDevice       = "deviceNumber";
        const string kStudentFieldFileNumber   = "fileNumber";
        const string kStudentUserName          = "username";
        const string kStudentRPStudent         = "isRPStudent";
        const string kStudentTableEnd          = "End";

        const string kEmpty         = "";
        /// <summary>
        /// Equals the 10-character right-aligned text SqlField produces for -1, so it matches an
        /// integer field left at its default.
        /// </summary>
        const string kMinusOne      = "        -1";

        /// <summary>
        /// Type tags that open each triple in the arrays passed to the database calls.
        /// </summary>
        const string kSqlString     = "SqlString";
        const string kSqlInt        = "SqlInt";


        /// <summary>
        /// Created by SetupFields in every constructor; each slot pairs a column name with its
        /// current value held as a string.
        /// </summary>
        private SqlField[] mFields; 
        private bool mResetDevices;
        
        public KeyWordsStudent
        (
            String firstName, 
            String lastName, 
            String password, 
            int deviceNumber, 
            int fileNumber,
            bool resetDevices = true
        )
        {
            SetupFields();
        }

        /// <summary>
        /// Prepares a lookup by user name; the rp flag is set to 1 so that GetStudentByRPUserName
        /// searches for rows whose isRPStudent equals 1.
        /// </summary>
        public KeyWordsStudent
        (
            String userName,
            String password,
            String userID = kMinusOne
        )
        {
            SetupFields();

            mFields[USERNAME_FIELD].stringValue = userName;
            mFields[PASSWORD_FIELD].stringValue = password;
            // The id arrives as a string; the default kMinusOne keeps the padded -1 form used for
            // integer fields.
            mFields[RPID_FIELD].stringValue = userID;
            mFields[RPSTUDENT_FIELD].intValue = 1;

        }

        /// <summary>
        /// Values arrive as strings and are stored unchanged, without the 10-wide padding the
        /// integer path applies; the updated, checked and rp flags all start at 0.
        /// </summary>
        public KeyWordsStudent
        (
            String firstName, 
            String lastName, 
            String password, 
            String rpId, 
            String deviceNumber,
            String fileNumber,
            bool resetDevices = true
        )
        {
            SetupFields();

            mFields[FNAME_FIELD].stringValue = firstName;
            mFields[LNAME_FIELD].stringValue = lastName;
            mFields[PASSWORD_FIELD].stringValue = password;
            mFields[RPID_FIELD].stringValue = rpId;
            mFields[DEVICE_FIELD].stringValue = deviceNumber;
            mFields[FILENUMBER_FIELD].stringValue = fileNumber;
            mFields[UPDATED_FIELD].intValue = 0;
            mFields[CHECKED_FIELD].intValue = 0;
            mFields[RPSTUDENT_FIELD].intValue = 0;
            mResetDevices = resetDevices;
        }

        /// <summary>
        /// String columns start empty and integer columns start at padded -1, so a student that has
        /// not been loaded has id -1.
        /// </summary>
        private void SetupFields()
        {
            mFields = new SqlField[STUDENT_FIELD_COUNT];
            mFields[ID_FIELD]       = new SqlField(kStudentFieldID, -1);
            mFields[FNAME_FIELD]    = new SqlField(kStudentFieldFName, kEmpty);
            mFields[LNAME_FIELD]    = new SqlField(kStudentFieldLName, kEmpty);
            mFields[PASSWORD_FIELD] = new SqlField(kStudentFieldPassword, kEmpty);
            mFields[RPID_FIELD]     = new SqlField(kStudentFieldRpID, -1);
            mFields[LASTLESSON_FIELD] = new SqlField(kStudentFieldLatestLesson, -1);
            mFields[UPDATED_FIELD]  = new SqlField(kStudentFieldUpdated, -1);
            mFields[CHECKED_FIELD] = new SqlField(kStudentFieldChecked, -1);
            mFields[DEVICE_FIELD] = new SqlField(kStudentFieldDevice, -1);
            mFields[FILENUMBER_FIELD] = new SqlField(kStudentFieldFileNumber, -1);
            mFields[USERNAME_FIELD] = new SqlField(kStudentUserName, kEmpty);
            mFields[RPSTUDENT_FIELD] = new SqlField(kStudentRPStudent, -1);
        }


        /// <summary>
        /// idString and id share one slot; id parses the padded string, while idString returns it
        /// raw.
        /// </summary>
        public String idString
        {
            get { return mFields[ID_FIELD].stringValue; }
            set { mFields[ID_FIELD].stringValue = value; }
        }

        public int id
        {
            get { return mFields[ID_FIELD].intValue; }
            set { mFields[ID_FIELD].intValue = value; }
        }

        public String firstName
        {
            get { return mFields[FNAME_FIELD].stringValue; }
            set { mFields[FNAME_FIELD].stringValue = value; }
        }

        public String lastName
        {
            get { return mFields[LNAME_FIELD].stringValue; }
            set { mFields[LNAME_FIELD].stringValue = value; }
        }

        public String password
        {
            get { return mFields[PASSWORD_FIELD].stringValue; }
            set { mFields[PASSWORD_FIELD].stringValue = value; }
        }

        public String rpId
        {
            get { return mFields[RPID_FIELD].stringValue; }
            set { mFields[RPID_FIELD].stringValue = value; }
        }
        public String userName
        {
            get { return mFields[USERNAME_FIELD].stringValue; }
            set { mFields[USERNAME_FIELD].stringValue = value; }
        }

        /// <summary>
        /// Exposed as a string even though the column holds an integer; after a lookup, the raw
        /// result text lands here.
        /// </summary>
        public String rpStudent
        {
            get { return mFields[RPSTUDENT_FIELD].stringValue; }
            set { mFields[RPSTUDENT_FIELD].stringValue = value; }
        }

        /// <summary>
        /// Sets the flag in memory first, then writes only the isUpdated column back to the row
        /// that matches the current id.
        /// </summary>
        public void SetUpdatedFlag(bool update)
        {
            this.Update = update;
            String[] setFields = { kSqlInt, mFields[UPDATED_FIELD].name, mFields[UPDATED_FIELD].stringValue, kStudentTableEnd };
            UpdateStudent(setFields);
        }


        /// <summary>
        /// Same column order as the *_FIELD indices, followed by "End": 13 entries in all.
        /// </summary>
        public static String[] GetStudentFieldList()
        {
            string[] results = new string[STUDENT_FIELD_COUNT+1];
            int i = 0;
            results[i++] = kStudentFieldID;
            results[i++] = kStudentFieldFName;
            results[i++] = kStudentFieldLName;
            results[i++] = kStudentFieldPassword;
            results[i++] = kStudentFieldRpID;
            results[i++] = kStudentFieldLatestLesson;
            results[i++] = kStudentFieldUpdated;
            results[i++] = kStudentFieldChecked;
            results[i++] = kStudentFieldDevice;
            results[i++] = kStudentFieldFileNumber;
            results[i++] = kStudentUserName;
            results[i++] = kStudentRPStudent;
            results[i++] = kStudentTableEnd;
            return results;
        }
           
        public bool Update
        {
            // Only 1 reads as true; the default -1 and 0 both read as false.
            get { return (mFields[UPDATED_FIELD].intValue == 1); }
            set {
                if (value)
                {
                    mFields[UPDATED_FIELD].intValue = 1;
                }
                else
                {
                    mFields[UPDATED_FIELD].intValue = 0;
                }
            }
        }

        public int GetStudentByRPUserName()
        {
            int result = 0;

            
            // Matches on both the user name and the current value of the rp flag.
            String[] whereFields = 
			{
                kSqlString, mFields[USERNAME_FIELD].name, mFields[USERNAME_FIELD].stringValue,
                kSqlInt, mFields[RPSTUDENT_FIELD].name, mFields[RPSTUDENT_FIELD].stringValue,
                kStudentTableEnd
            };
            
            // Returns 1 only when exactly one row matched and the loaded row's flag is 1; any
            // other count, including -1 from a missing library, gives 0.
            if (GetStudent(whereFields) == 1 && mFields[RPSTUDENT_FIELD].intValue == 1)
            {
                result = 1;
            }
            return result;
        }

        public int GetStudentByUserNameAndPW()
        {
            String[] whereFields = 
			{
                kSqlString, mFields[USERNAME_FIELD].name, mFields[USERNAME_FIELD].stringValue,
                kSqlString, mFields[PASSWORD_FIELD].name, mFields[PASSWORD_FIELD].stringValue,
                kStudentTableEnd
            };
            
            // Returns GetStudent's count unchanged, so callers can see 0, 1, a larger count, or
            // -1.
            return GetStudent(whereFields);
        }

        public int GetStudentByUserName()
        {
            int result = 0;


            String[] whereFields = 
			{
                kSqlString, mFields[USERNAME_FIELD].name, mFields[USERNAME_FIELD].stringValue,
                kStudentTableEnd
            };

            // Collapses every result other than exactly one match to 0.
            if (GetStudent(whereFields) == 1)
            {
                result = 1;
            }
            return result;
        }

        public int GetStudentByRPID()
        {
            String[] whereFields = 
			{
                kSqlString, mFields[RPID_FIELD].name, mFields[RPID_FIELD].stringValue,
                kStudentTableEnd
            };

            return GetStudent(whereFields);
        }

        /// <summary>
        /// Results come back in the same order as getFields, so the *_FIELD constants index both
        /// arrays; each getFields triple also carries a default value for its column.
        /// </summary>
        private int GetStudent(String[] whereFields)
        {
            int result;

            String[] resultsFields = new String[STUDENT_FIELD_COUNT];

            String[] getFields =
			{
                kSqlInt, kStudentFieldID, kMinusOne,
                kSqlString, kStudentFieldFName, kEmpty,
                kSqlString, kStudentFieldLName, kEmpty,
                kSqlString, kStudentFieldPassword, kEmpty,
                kSqlInt, kStudentFieldRpID, kMinusOne,
                kSqlInt, kStudentFieldLatestLesson, kMinusOne,
                kSqlInt, kStudentFieldUpdated, kMinusOne,
                kSqlInt, kStudentFieldChecked, kMinusOne,
                kSqlInt, kStudentFieldDevice, kMinusOne,
                kSqlInt, kStudentFieldFileNumber, kMinusOne,
                kSqlString, kStudentUserName, kEmpty,
                kSqlInt, kStudentRPStudent, kMinusOne,
                kStudentTableEnd
            };

            // If the database library failed to load, Instance is null and the next line throws
            // NullReferenceException.
            SqlDataBaseInterface sqlDB = SqlDataBaseInterface.Instance;
            result = sqlDB.GetSqlRecord(kStudentTable, whereFields, getFields, resultsFields);

            // Only an exact single match loads the row; otherwise the fields keep their earlier
            // values. Only id, names, password, rp id, user name and rp flag are copied; lesson,
            // flags, device and file number stay as they were.
            if (1 == result)
            {
                // sets all the student fields from the result
                this.idString               = resultsFields[ID_FIELD];
                this.firstName              = resultsFields[FNAME_FIELD];
                this.lastName               = resultsFields[LNAME_FIELD];
                this.password               = resultsFields[PASSWORD_FIELD];
                this.rpId                   = resultsFields[RPID_FIELD];
                this.userName               = resultsFields[USERNAME_FIELD];
                this.rpStudent              = resultsFields[RPSTUDENT_FIELD];
            }

            return result;
        }

        /// <summary>
        /// Stores the id padded to 10 characters, then writes only the rpID column, keyed by the
        /// current id.
        /// </summary>
        public void SetRPID(int id)
        {
            mFields[RPID_FIELD].intValue = id;
            String[] setFields = { kSqlInt, mFields[RPID_FIELD].name, mFields[RPID_FIELD].stringValue, kStudentTableEnd };
            UpdateStudent(setFields);
        }

        /// <summary>
        /// Stores the lesson number, then writes only latestLessonID, keyed by the current id.
        /// </summary>
        public void SetLastLesson(int lesson)
        {
            mFields[LASTLESSON_FIELD].intValue = lesson;
            String[] setFields = { kSqlInt, mFields[LASTLESSON_FIELD].name, mFields[LASTLESSON_FIELD].stringValue, kStudentTableEnd };
            UpdateStudent(setFields);
        }

        private void UpdateStudent(String[] setFields)
        {
            SqlDataBaseInterface sqlDB = SqlDataBaseInterface.Instance;
            // The where clause uses the id as its padded string; before any lookup this is the
            // default -1.
            String[] whereFields = { kSqlInt, mFields[ID_FIELD].name, mFields[ID_FIELD].stringValue, kStudentTableEnd };
            sqlDB.UpdateSQLRecord(kStudentTable, whereFields, setFields);
        }
    }
}
