/*
 * Extends JournalEvent with a Meta string; the base constructor still marks Time as UTC.
 */
using System;
using Newtonsoft.Json;

[JsonObject]
public class JournalEventEx : JournalEvent
{
    public string Meta;

    public JournalEventEx(Guid UserId, short Event, string Description, DateTime Time, string Meta) : base(UserId, Event, Description, Time)
    {
        this.Meta = Meta;
    }
}
