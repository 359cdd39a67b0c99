/// <summary>
/// Byte-backed object action codes; the values from 200 upward sit apart from the low range of 0 to
/// 7.
/// </summary>
public enum ObjectAction : byte
{
    Create = 0,
    Edit = 1,
    Rename = 2,
    Delete = 3,
    Undelete = 4,
    DeletePermanently = 5,
    CreatePublicSF = 6,
    DeletePublicSF = 7,
    RenameOld = 200,
    RenameNew = 201,
    ListFromServer = 254,
    ListFromClient = 255

}
