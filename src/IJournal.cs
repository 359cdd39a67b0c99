/*
 * Defines writing one journal event for a user and paging through stored events.
 */
using System;
using System.Collections.Generic;

public interface IJournal
{
    void Write(string username,ObjectAction Event,string Description,long size,DateTime Time,string Meta);
    JournalEvent[] List(string username, long marker, long count);
}
