/*
 * Enumerates column value kinds, with Unknown as the zero default, and the standard output and
 * error streams.
 */
namespace BelroMex.General
{
    public enum ColumnDataType
    {
        Unknown = 0,
        StringType,
        IntType,
        DateType,
        DoubleType
    }

    public enum StreamTypeID
    {
        StdOut = 0,
        StdErr
    }
}
