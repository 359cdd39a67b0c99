/// <summary>
/// Wraps one CancelContext, created on construction and exposed as a public field.
/// </summary>
public class WrapperCancelContext
{
    public CancelContext _cancelCtx;
    public WrapperCancelContext()
    {
        _cancelCtx = new CancelContext();
    }
}
