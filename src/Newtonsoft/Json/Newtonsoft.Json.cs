namespace Newtonsoft.Json
{
    /// <summary>
    /// Arrays from Rent are handed back through Return for reuse.
    /// </summary>
    public interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);

        void Return(T[] array);
    }

    public enum ConstructorHandling
    {
        Default,
        AllowNonPublicDefaultConstructor,
    }

    public enum DateFormatHandling
    {
        IsoDateFormat,
        MicrosoftDateFormat
    }

    public enum DateParseHandling
    {
        None,
        DateTime,
        DateTimeOffset
    }

    public enum DateTimeZoneHandling
    {
        Local,
        Utc,
        Unspecified,
        RoundtripKind
    }

    /// <summary>
    /// Implicit values 0 to 3 make IgnoreAndPopulate equal Ignore | Populate, while Include is 0
    /// and cannot be tested as a flag.
    /// </summary>
    [System.Flags()]
    public enum DefaultValueHandling
    {
        Include,
        Ignore,
        Populate,
        IgnoreAndPopulate
    }

    public enum FloatFormatHandling
    {
        String,
        Symbol,
        DefaultValue
    }

    public enum FloatParseHandling
    {
        Double,
        Decimal
    }

    public enum Formatting
    {
        None,
        Indented
    }
}
