/*
 * Checks that GetDateTimeFromMetaData gives back the time BuildFreshMetadata was built with.
 */
using System;
using SafeBox;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void FreshMetadataGivesItsTimeBack()
    {
        DateTime time = new DateTime(2026, 12, 14, 6, 48, 58);
        Assert.Equal(time, Utils.GetDateTimeFromMetaData(Utils.BuildFreshMetadata(time)));
    }
}
