using System;
using System.Text;

namespace KeyWordsGateway
{
    /// <summary>
    /// Parses one device message for a student and saves a StudentLesson row for each lesson in its
    /// passed list.
    /// </summary>
    class ILessonTransfer
    {
        private const int RP_USERNAME_LENGTH = 51; // rp_length username
        private const int RP_FIRSTNAME_LENGTH = 35; // rp_length of firstname
        private const int RP_LASTNAME_LENGTH = 35; // rp_length of lastname
        private const int RP_PASSWORD_LENGTH = 20; // rp_length username password
        private const int RP_USER_ID_LENGTH = 34; // rp_length username_id

        private const int KEYWORDS_MAX_STUDENTS = 8; // rp_max_users
        private const int KEYWORDS_MAX_LESSONS = 21; // rp_max_lessons
        private const int KEYWORDS_MIN_PASSWORD_LENGTH = 2; // rp_min_pwlen
        private const int KEYWORDS_MAX_PASSWORD_LENGTH = 21; // rp_max_pwlen
        private const int KEYWORDS_MAX_FIRST_NAME_LENGTH = 36; // rp_fname_len
        private const int KEYWORDS_MAX_LAST_NAME_LENGTH = 36; // rp_lname_len
        private const int KEYWORDS_MAX_PASSAGES = 6; // rp_max_passes
        private const int KEYWORDS_MAX_TESTS = 4; // rp_max_tests
        private const int KEYWORDS_LESSON_NAME_LENGTH = 10; // rp_length lessonname
        
        KeyWordsStudent kwStudent;
 
        /// <summary>
        /// @~english
        /// Initialize a new instance of the LessonTransfer Class
        /// </summary>
        public ILessonTransfer()
        {
        }
 
        public bool LessonSend(string username, byte[] msg)
        { 
            // True only when the user name lookup returns 1. QueryOneDeviceForKWData's return
            // value is ignored.
            bool studentFound = false;


            kwStudent = new KeyWordsStudent(username, "", "        -1");

            if (kwStudent.GetStudentByUserName() == 1)
            {

                QueryOneDeviceForKWData(msg);

                 studentFound = true;
            }

            return studentFound;
        }
 
        int QueryOneDeviceForKWData(byte[] strFileContent)
        {
            // Layout: a 238-byte header, then 21 lesson records of 25 bytes each, ending at byte
            // 762. The passed-lesson count sits at byte 364, followed by that many lesson indexes.
            // Messages shorter than 763 bytes are not parsed.
            int fileOffset = 0;
            int usrFileOffset = 0;
            int i;
            byte errct;
            byte wpm, wpmgoal, errgoal;
            bool[] practiceField = new bool[6];
            int lessonCount = 0;
            int[] lessonIndex = new int[KEYWORDS_MAX_LESSONS+1];

            int msgLength = strFileContent.Length;



            // A student already marked updated is skipped, and 0 is returned.
            if (kwStudent.Update)
            {
                return 0;
            }

            if (msgLength >= 763) // the user section's last lesson ends at byte 762
            {
                fileOffset = 1;//Offset for firmware version

                fileOffset++;//Student number (not needed)

                fileOffset += KEYWORDS_MAX_TESTS;                   // TestCompleted[4];
                fileOffset += KEYWORDS_MAX_FIRST_NAME_LENGTH;       // FirstName[36];
                fileOffset += KEYWORDS_MAX_LAST_NAME_LENGTH;        // LastName[36];
                fileOffset++;                                       // char Grade;
                fileOffset += RP_USERNAME_LENGTH;                   // username[51];
                fileOffset += RP_USER_ID_LENGTH;                    // username_id[34];

                                                                    // USER FILE OFFSET (User Section)
                fileOffset += 74;                                   // Which Lessons (actual Passage count) 
                                                                    // Number of times each test has been taken 
                usrFileOffset = fileOffset;

                // Header sum 1+1+4+36+36+1+51+34+74 = 238, kept as usrFileOffset. Adding 21 × 6 =
                // 126 puts the lesson count at byte 364.
                fileOffset += (KEYWORDS_MAX_LESSONS * KEYWORDS_MAX_PASSAGES); //	PassageHistory PassageHist[RP_MAX_LESSONS * RP_MAX_PASSAGES];			
                                                                    // Number Lessons completed [21]; of total students

                lessonCount = strFileContent[fileOffset++];
                // A space byte (32) stands for zero, here and for each index below.
                if (lessonCount == 32)//Space
                    lessonCount = 0;
                for (i = 0; i < lessonCount; i++)
                {             //PassedList[21];
                    lessonIndex[i] = strFileContent[fileOffset++];
                    if (lessonIndex[i] == 32)
                        lessonIndex[i] = 0;

                    // Only the last listed index sets the last lesson, stored one-based, so index
                    // 4 gives 5. An index above 21 falls back to the one before it, and a sole
                    // out-of-range index sets nothing.
                    if (i == (lessonCount - 1))
                    {
                        if (lessonIndex[i] > KEYWORDS_MAX_LESSONS)
                        {
                            if (lessonCount > 1)
                                kwStudent.SetLastLesson(lessonIndex[i - 1] + 1);
                        }
                        else
                        {
                            kwStudent.SetLastLesson(lessonIndex[i] + 1);
                        }
                    }
                }

                if (lessonCount > 0)
                {

                    // Rewinds to the first of the 21 per-lesson records, at byte 238.
                    fileOffset = usrFileOffset; //user file offset

                        for (int j = 0; j < KEYWORDS_MAX_LESSONS; j++)          //find the value in the LessonIndex array for this passage
                        {
                            int passIndex = -1;               //set to a negative, to show that we haven't found a match
                            // Each 25-byte record holds 2 skipped bytes, 6 practice flags, 12
                            // skipped bytes, then the prefix, WPM goal, error goal, WPM and error
                            // count.
                            fileOffset+=2;  //skip the prefix and test values

                            // Only a byte value of exactly 1 counts as done.
                            practiceField[0] = strFileContent[fileOffset++] == 1;
                            practiceField[1] = strFileContent[fileOffset++] == 1;
                            practiceField[2] = strFileContent[fileOffset++] == 1;
                            practiceField[3] = strFileContent[fileOffset++] == 1;
                            practiceField[4] = strFileContent[fileOffset++] == 1;
                            practiceField[5] = strFileContent[fileOffset++] == 1;

                            fileOffset += 12; // for weighted WPM, PF avg pf lw wn
                            byte prefix = strFileContent[fileOffset++]; // for 0-lesson(10)index
                            wpmgoal = strFileContent[fileOffset++];
                            errgoal = strFileContent[fileOffset++];
                            wpm = strFileContent[fileOffset++];
                            errct = strFileContent[fileOffset++];

                            // loop through our found lessons
                            for (i = 0; i < lessonCount; i++)
                            {
                                // A record is saved only when its zero-based position j appears in
                                // the passed list. passIndex, its place in that list, becomes the
                                // sort order.
                                if (lessonIndex[i] == j)
                                {
                                    passIndex = i;

                                    SqlDataBaseInterface db = SqlDataBaseInterface.Instance;

                                    // Lesson names are looked up one-based, so record 0 is lesson
                                    // 1.
                                    string lessonName = db.GetLessonName(j + 1);

                                    KeyWordsLesson aLesson = new KeyWordsLesson(lessonName,
                                       practiceField[0], practiceField[1], practiceField[2],
                                       practiceField[3], practiceField[4], practiceField[5],
                                       kwStudent.id, passIndex, wpm, wpmgoal, errct, errgoal);

                                    aLesson.Save();

                                    break;
                                }
                            }

                            
                        }
                    }
                }
                // Set even when the message was shorter than 763 bytes and nothing was read.
                kwStudent.SetUpdatedFlag(true);

            return 1;
        } // end of QueryOneDeviceForKWData

        /// <summary>
        /// @~english
        /// Convert a string to a byte array
        /// </summary>
        /// <param name="str">String to convert</param>
        /// <returns>The ASCII bytes of the string</returns>
        public static byte[] StrToByteArray(string str)
        {
            // Characters outside ASCII are encoded as '?'.
            return Encoding.ASCII.GetBytes(str);
        }
    } // end ILessonTransfer
 } // end namespace
