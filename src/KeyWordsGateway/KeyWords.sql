-- The KeyWords database: students and their lesson scores.
-- Create it with: sqlite3 KeyWords.db < KeyWords.sql
CREATE TABLE Student (
    studentID INTEGER PRIMARY KEY,
    firstName TEXT,
    lastName TEXT,
    password TEXT,
    rpID INTEGER,
    latestLessonID INTEGER,
    isUpdated INTEGER,
    isChecked INTEGER,
    deviceNumber INTEGER,
    fileNumber INTEGER,
    username TEXT,
    isRPStudent INTEGER
);

CREATE TABLE StudentLesson (
    studentLessonID INTEGER PRIMARY KEY,
    studentID INTEGER,
    lessonID INTEGER,
    goalWPM INTEGER,
    goalErrors INTEGER,
    actualWPM INTEGER,
    actualErrors INTEGER,
    passed INTEGER,
    synchDate TEXT,
    practice1Completed INTEGER,
    practice2Completed INTEGER,
    practice3Completed INTEGER,
    practice4Completed INTEGER,
    practice5Completed INTEGER,
    practice6Completed INTEGER,
    sortOrder INTEGER
);
