namespace Bpm.Npgsql
{
    /// <summary>
    /// Cast types that a join key may name, e.g. "customerId text".
    /// </summary>
    public static class JsonbTypes
    {
        public const string Text = "text";
        public const string Bigint = "bigint";
        public const string Int = "int";
        public const string Integer = "integer";
        public const string Numeric = "numeric";
        public const string Uuid = "uuid";
        public const string Date = "date";
        public const string Timestamp = "timestamp";
        public const string Timestamptz = "timestamptz";
        public const string Boolean = "boolean";
    }
}
