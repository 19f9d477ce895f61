/*
 * Holds one named column value as a string together with a type tag. Integer values are stored
 * right-aligned in a 10-character field, so 7 becomes nine spaces then 7, and -1 becomes eight
 * spaces then -1.
 */
using System;

namespace KeyWordsGateway
{
    class SqlField
    {
        private SqlFieldType mType;
        private string mName;
        private string mValue;

        public SqlField(String name, String value = "")
        {
            mName = name;
            mType = SqlFieldType.SqlString;
            mValue = value;
        }

        public SqlField(String name, int value)
        {
            mName = name;
            mType = SqlFieldType.SqlInt;
            mValue = String.Format("{0, 10}", value);
        }

        public SqlFieldType type
        {
            get { return mType; }
            set { mType = value; }
        }

        public String name
        {
            get { return mName; }
            set { mName = value; }
        }

        public String stringValue
        {
            get { return mValue; }
            set { mValue = value; }
        }

        public int intValue 
        {
            // Convert.ToInt32 accepts the padding but throws on an empty or non-numeric string, so
            // reading intValue of a field holding "" fails; null gives 0.
            get { return Convert.ToInt32(mValue); }
            set { mValue = String.Format("{0,10}", value); }
        }
 
       
    }


     
}
