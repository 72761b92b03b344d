/// <summary>
/// Contract for objects that hand out an IInstallStatus instance on request.
/// </summary>
internal interface IStatusSource
{
	IInstallStatus GetInstallStatus();
}
