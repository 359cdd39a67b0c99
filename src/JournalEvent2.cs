/*
 * A journal entry keyed by a numeric Id with a file string, held as public fields for Json.NET.
 */
using Newtonsoft.Json;

[JsonObject]
public class JournalEvent2
{
    public long Id;
    public short Event;
    public string File;

    public JournalEvent2(long Id, short Event, string File)
    {
        this.Id = Id;
        this.Event = Event;
        this.File = File;
    }
}
