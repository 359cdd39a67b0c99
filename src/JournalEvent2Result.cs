/*
 * Pairs a validity flag with an array of JournalEvent2 entries for Json.NET serialization.
 */
using Newtonsoft.Json;

[JsonObject]
public class JournalEvent2Result
{
    public bool Valid;
    public JournalEvent2[] Events;

    public JournalEvent2Result(bool _Valid, JournalEvent2[] _Events)
    {
        Valid = _Valid;
        Events = _Events;
    }
}
