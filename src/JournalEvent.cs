/*
 * Carries one user journal entry as public fields for Json.NET; the constructor marks its time as
 * UTC.
 */
using System;
using Newtonsoft.Json;

[JsonObject]
public class JournalEvent
{
    public Guid UserId;
    public short Event;
    public string Description;
    public DateTime Time;

    public JournalEvent(Guid UserId, short Event, string Description, DateTime Time)
    {
        this.UserId = UserId;
        this.Event = Event;
        this.Description = Description;
        // SpecifyKind only relabels the kind, so the clock value is kept without any time-zone
        // conversion.
        this.Time = DateTime.SpecifyKind(Time, DateTimeKind.Utc);
    }
}
