using System;
using Newtonsoft.Json;

/// <summary>
/// JSON shape of a backup schedule; the property names are the wire keys, so renaming a C# property
/// is fine but changing a PropertyName breaks stored or exchanged data.
/// </summary>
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

/// <summary>
/// JSON pair of a version number and the time it was recorded.
/// </summary>
public class VersionData
{
    [JsonProperty(PropertyName = "version")] 
    public long Version { get; set; }
    [JsonProperty(PropertyName = "time")] 
    public DateTime Time { get; set; }
}
