/*
 * Describes a publicly shared file as public fields, marked for both binary serialization and
 * Json.NET.
 */
using System;
using Newtonsoft.Json;

[Serializable]
[JsonObject]
public class PublicSharedFileObject
{
    public Guid FileId;
    public string FileName;
    public DateTime CreateDate;
    public DateTime ExpireDate;
    public int Downloads;
    public bool Enabled;
    public string Url;
    /// <summary>
    /// The constructor does not set md5, so it stays null unless it is assigned after construction.
    /// </summary>
    public string md5;

    public PublicSharedFileObject(Guid _FileId, string _FileName, DateTime _CreateDate, DateTime _ExpireDate, int _Downloads, bool _Enabled, string _Url)
    {
        FileId = _FileId;
        FileName = _FileName;
        CreateDate = _CreateDate;
        ExpireDate = _ExpireDate;
        Downloads = _Downloads;
        Enabled = _Enabled;
        Url = _Url;
    }
}
