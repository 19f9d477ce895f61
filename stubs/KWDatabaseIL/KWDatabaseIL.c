/*
 * Stand-in for the native KWDatabaseIL library, over SQLite: the eight functions that
 * SqlDataBaseInterface imports. Field lists are (type, name, value) triples ending with "End";
 * SqlInt values bind as integers, any other as text. Every value is bound as a parameter.
 * The database is the file named by KWDATABASE, else KeyWords.db in the working directory.
 */
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static sqlite3 *db;
static char **recordValues;     /* GetRecord's last results, kept until its next call */
static int recordCount;
static char **queryCells;       /* DoQuery's rows, queryColumns cells each */
static int queryRows, queryColumns;

static int failed(void)
{
    fprintf(stderr, "KWDatabaseIL: %s\n", sqlite3_errmsg(db));
    return -1;
}

static void freeCells(char **cells, int count)
{
    for (int i = 0; i < count; i++)
        free(cells[i]);
    free(cells);
}

static char *copyText(const unsigned char *text, const char *fallback)
{
    return strdup(text ? (const char *)text : fallback);
}

/* Appends each triple's name in format, the first after first, the rest after separator;
   returns how many triples the list holds. */
static int appendNames(sqlite3_str *sql, char **fields, const char *first, const char *separator,
                       const char *format)
{
    int count = 0;
    for (; fields && fields[3 * count] && strcmp(fields[3 * count], "End") != 0; count++) {
        sqlite3_str_appendall(sql, count ? separator : first);
        sqlite3_str_appendf(sql, format, fields[3 * count + 1]);
    }
    return count;
}

/* Binds the values of count triples from parameter number next on; returns the next number. */
static int bindValues(sqlite3_stmt *statement, char **fields, int count, int next)
{
    for (int i = 0; i < count; i++, next++) {
        const char *value = fields[3 * i + 2];
        if (strcmp(fields[3 * i], "SqlInt") == 0)
            sqlite3_bind_int64(statement, next, value ? atoll(value) : 0);
        else
            sqlite3_bind_text(statement, next, value ? value : "", -1, SQLITE_TRANSIENT);
    }
    return next;
}

static sqlite3_stmt *prepare(sqlite3_str *sql)
{
    char *text = sqlite3_str_finish(sql);
    sqlite3_stmt *statement = NULL;
    if (sqlite3_prepare_v2(db, text ? text : "", -1, &statement, NULL) != SQLITE_OK)
        failed();
    sqlite3_free(text);
    return statement;
}

/* Runs a statement that returns no rows; returns the rows it changed, or -1. */
static int change(sqlite3_stmt *statement)
{
    int result = sqlite3_step(statement) == SQLITE_DONE ? sqlite3_changes(db) : failed();
    sqlite3_finalize(statement);
    return result;
}

void Load(void)
{
    if (db == NULL) {
        const char *path = getenv("KWDATABASE");
        if (sqlite3_open(path ? path : "KeyWords.db", &db) != SQLITE_OK)
            failed();
    }
}

int GetRecord(const char *table, char **whereFields, char **getFields, char **resultsFields)
{
    sqlite3_str *sql = sqlite3_str_new(db);
    int gets = appendNames(sql, getFields, "SELECT ", ", ", "\"%w\"");
    sqlite3_str_appendf(sql, " FROM \"%w\"", table);
    int wheres = appendNames(sql, whereFields, " WHERE ", " AND ", "\"%w\" = ?");
    sqlite3_str_appendall(sql, " LIMIT 1");
    sqlite3_stmt *statement = prepare(sql);
    if (statement == NULL)
        return -1;
    bindValues(statement, whereFields, wheres, 1);

    int result = sqlite3_step(statement);
    if (result == SQLITE_ROW) {
        freeCells(recordValues, recordCount);
        recordValues = malloc(gets * sizeof(char *));
        recordCount = gets;
        for (int i = 0; i < gets; i++)
            resultsFields[i] = recordValues[i] =
                copyText(sqlite3_column_text(statement, i), getFields[3 * i + 2]);
        result = 1;
    }
    else
        result = result == SQLITE_DONE ? 0 : failed();
    sqlite3_finalize(statement);
    return result;
}

int DoQuery(const char *query)
{
    freeCells(queryCells, queryRows * queryColumns);
    queryCells = NULL;
    queryRows = 0;
    sqlite3_stmt *statement = NULL;
    if (sqlite3_prepare_v2(db, query, -1, &statement, NULL) != SQLITE_OK)
        return failed();
    queryColumns = sqlite3_column_count(statement);

    int result;
    while ((result = sqlite3_step(statement)) == SQLITE_ROW) {
        queryCells = realloc(queryCells, (queryRows + 1) * queryColumns * sizeof(char *));
        for (int i = 0; i < queryColumns; i++)
            queryCells[queryRows * queryColumns + i] = copyText(sqlite3_column_text(statement, i), "");
        queryRows++;
    }
    sqlite3_finalize(statement);
    return result == SQLITE_DONE ? queryRows : failed();
}

/* A copy the caller frees, or NULL past the last row or column. */
char *GetQueryValueElement(int row, int item)
{
    if (row < 0 || row >= queryRows || item < 0 || item >= queryColumns)
        return NULL;
    return strdup(queryCells[row * queryColumns + item]);
}

int UpdateRecord(const char *table, char **whereFields, char **setFields)
{
    sqlite3_str *sql = sqlite3_str_new(db);
    sqlite3_str_appendf(sql, "UPDATE \"%w\"", table);
    int sets = appendNames(sql, setFields, " SET ", ", ", "\"%w\" = ?");
    int wheres = appendNames(sql, whereFields, " WHERE ", " AND ", "\"%w\" = ?");
    sqlite3_stmt *statement = prepare(sql);
    if (statement == NULL)
        return -1;
    bindValues(statement, whereFields, wheres, bindValues(statement, setFields, sets, 1));
    return change(statement);
}

/* Returns the new row's id, or -1. */
int InsertRecord(const char *table, char **setFields)
{
    sqlite3_str *sql = sqlite3_str_new(db);
    sqlite3_str_appendf(sql, "INSERT INTO \"%w\"", table);
    int sets = appendNames(sql, setFields, " (", ", ", "\"%w\"");
    for (int i = 0; i < sets; i++)
        sqlite3_str_appendall(sql, i ? ", ?" : ") VALUES (?");
    sqlite3_str_appendall(sql, ")");
    sqlite3_stmt *statement = prepare(sql);
    if (statement == NULL)
        return -1;
    bindValues(statement, setFields, sets, 1);
    return change(statement) < 0 ? -1 : (int)sqlite3_last_insert_rowid(db);
}

/* Runs one or more statements; returns the rows they changed, or -1. */
int DoExecDML(const char *msg)
{
    int before = sqlite3_total_changes(db);
    if (sqlite3_exec(db, msg, NULL, NULL, NULL) != SQLITE_OK)
        return failed();
    return sqlite3_total_changes(db) - before;
}

int lastRowId(void)
{
    return (int)sqlite3_last_insert_rowid(db);
}
