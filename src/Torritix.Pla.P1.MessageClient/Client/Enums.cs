namespace Torritix.Pla.P1.MessageClient
{
    public enum EventSentType
    {
        RealTime,
        StoreAndFwd
    }

    internal enum SoftwareEventType
    {
        HB,
        OTP
    }

    internal enum HardwareEventType
    {
        DdvAlert,
        DdvSummaryDaily
    }

    /// <summary>
    /// The SDK log's level, in the order of Serilog's levels.
    /// </summary>
    public enum SDKLogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
