namespace Nucleus.Bridge
{
    /// <summary>The typed event sender that services emit the contract's events through.</summary>
    public interface IBridgeEvents
    {
        void Emit<TEvent>(TEvent payload) where TEvent : class;
    }

    public enum BridgeLogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>The kinds of failure the page is told of; each value is the JSON-RPC error code.</summary>
    public enum BridgeErrorKind
    {
        Parse = -32700,
        InvalidRequest = -32600,
        MethodNotFound = -32601,
        InvalidParams = -32602,
        Internal = -32603,
        Cancelled = -32800,
        Unavailable = -32001,
        NotFound = -32002,
        Conflict = -32003,
        Upstream = -32004,
        HubUnavailable = -32005,
        GameNotFound = -32006,
        GameNotLoaded = -32007,
        FolderNotFound = -32008,
        ItemUnavailable = -32009,
        ActionFailed = -32010,
        DeviceRequired = -32011,
        UnknownPlayer = -32012
    }
}

namespace Nucleus.Bridge.Model
{
    internal enum NullState
    {
        Unknown = 0,
        NotNull = 1,
        Nullable = 2
    }

    public enum TypeRefKind
    {
        String,
        Number,
        Boolean,
        DateTime,
        Array,
        Map,
        Named
    }
}
