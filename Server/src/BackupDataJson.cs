/*
 * Plain data classes that Newtonsoft.Json maps to and from backup records. A BackupData holds an
 * id, a name, string metadata, one schedule and a list of versions, and each JSON field name is
 * set explicitly in lower camel case.
 */
using System;
using Newtonsoft.Json;

public class BackupDataSchedule
{
    [JsonProperty(PropertyName = "time")] 
    public DateTime Time { get; set; }
    [JsonProperty(PropertyName = "repeat")] 
    public string Repeat { get; set; }
    [JsonProperty(PropertyName = "lastRun")] 
    public DateTime LastRun { get; set; }
    [JsonProperty(PropertyName = "rule")] 
    public string Rule { get; set; }
}

public class VersionData
{
    [JsonProperty(PropertyName = "version")] 
    public long Version { get; set; }
    [JsonProperty(PropertyName = "time")] 
    public DateTime Time { get; set; }
}

public class BackupData
{
    [JsonProperty(PropertyName = "id")] 
    public string Id { get; set; }

    [JsonProperty(PropertyName = "name")] 
    public string Name { get; set; }

    /// <summary>
    /// No initializer is set, so when the JSON has no metadata, schedule or versions field, these
    /// properties stay null after deserialization.
    /// </summary>
    [JsonProperty(PropertyName = "metadata")] 
    public System.Collections.Generic.IDictionary<string, string> Metadata { get; set; }

    [JsonProperty(PropertyName = "schedule")] 
    public BackupDataSchedule BackupDataSchedule { get; set; }

    [JsonProperty(PropertyName = "versions")] 
    public System.Collections.Generic.List<VersionData> Versions { get; set; }
}
