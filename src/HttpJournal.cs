using System;
using System.Collections.Generic;
using Amazon.S3;

/// <summary>
/// Journal calls never throw to the caller: a failed write is dropped and a failed read looks like
/// an empty page.
/// </summary>
public class HttpJournal : IJournal
{
    AmazonS3Client df;
    public HttpJournal(AmazonS3Client _amazon)
    {
        df = _amazon;
    }
    public void Write(string username, ObjectAction Event, string Description, long size, DateTime Time,string Meta)
    {
        try
        {
            df.authClient.WriteJournalEvent(username, Event, Description, size, Time, Meta);
        }
        catch (Exception)
        {
        }
    }
    public JournalEvent[] List(string username,long marker, long count)
    {
        try
        {
            JournalEvent[] list_journal = df.authClient.ListJournalEvents(username, marker, count);
            return list_journal;
        }
        catch (Exception)
        {
            // Callers cannot tell a service failure from having no more events.
            return new JournalEvent[0];
        }
    }
}
