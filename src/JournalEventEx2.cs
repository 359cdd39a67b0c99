/*
 * Adds a numeric Id to JournalEventEx and passes the other values up the constructor chain
 * unchanged.
 */
using System;
using Newtonsoft.Json;

[JsonObject]
public class JournalEventEx2 : JournalEventEx
{
    public long Id;

    public JournalEventEx2(Guid UserId, short Event, string Description, DateTime Time, string Meta, long Id) : base(UserId, Event, Description, Time, Meta)
    {
        this.Id = Id;
    }
}
