/*
 * Forwards journal writes and listings to the authClient of the AmazonS3Client passed at
 * construction, catching any exception it throws.
 */
using System;
using System.Collections.Generic;
using Amazon.S3;

public class HttpJournal : IJournal
{
    AmazonS3Client amazon;
    public HttpJournal(AmazonS3Client _amazon)
    {
        amazon = _amazon;
    }
    public void Write(string username, ObjectAction Event, string Description, long size, DateTime Time,string Meta)
    {
        try
        {
            amazon.authClient.WriteJournalEvent(username, Event, Description, size, Time, Meta);
        }
        catch (Exception)
        {
        }
    }
    public JournalEvent[] List(string username,long marker, long count)
    {
        try
        {
            return amazon.authClient.ListJournalEvents(username, marker, count);
        }
        catch (Exception)
        {
            // A failed listing yields an empty array, so callers cannot tell it from an empty
            // journal.
            return new JournalEvent[0];
        }
    }
}
