/*
 * Enumerates the two SQL field kinds used here: string and integer.
 */
namespace KeyWordsGateway
{
    enum SqlFieldType { SqlString, SqlInt };
}
