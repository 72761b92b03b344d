/// <summary>
/// Declares a model with no members and only an empty constructor.
/// </summary>
internal sealed class EmptyModel
{
    public EmptyModel()
    {
    }
}
