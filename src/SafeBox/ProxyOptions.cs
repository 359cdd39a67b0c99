/*
 * Lists three proxy choices; since no values are given explicitly, NoProxy is zero and is the
 * enum's default.
 */
namespace SafeBox
{
    public enum ProxyOptions
    {
        NoProxy,
        ImportProxy,
        CustomProxy
    }
}
