using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Prisafen.CloudBackup.Common.Activation
{
    /// <summary>
    /// The licence API call named in the request's "method".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Method
    {
        Register,
        Login,
        SetDescription,
        Notify,
        Info,
        GetStats,
        GetRecords,
        ValidateToken,
        GetConfig,
        GenerateTrialToken,
        GeneratePaymentToken
    }

    /// <summary>
    /// The operation a notification reports; the names are the values sent.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NotifyAction
    {
        restore,
        Dashboard,
        ChangeBlockSize,
        ChangePassword
    }

    public enum HistoryRecordStatus
    {
        Done,
        Error
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum UpdateType
    {
        Optional,
        Mandatory
    }

    /// <summary>
    /// What a one-time token is validated for.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TokenContext
    {
        DeleteCopy,
        ChangePassword,
        ChangeDblockSize
    }
}
