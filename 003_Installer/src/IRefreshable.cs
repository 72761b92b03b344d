/// <summary>
/// Contract for any object that offers one parameterless Refresh operation.
/// </summary>
internal interface IRefreshable
{
	void Refresh();
}
