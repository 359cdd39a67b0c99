/*
 * Pairs an ObjectInfo array with a NextMarker string, held as public fields for Json.NET.
 */
using Newtonsoft.Json;

[JsonObject]
public class ListEx2Result
{
    public string NextMarker;
    public ObjectInfo[] Objects;

    public ListEx2Result(string _NextMarker, ObjectInfo[] _Objects)
    {
        NextMarker = _NextMarker;
        Objects = _Objects;
    }
}
