/// <summary>
/// Has no state or behaviour; its only constructor does nothing.
/// </summary>
sealed class EmptyHolder
{
    public EmptyHolder()
    {
    }
}
