/// <summary>
/// Contract with three members: an installed check, an untyped result getter, and a parameterless
/// action.
/// </summary>
internal interface IInstallStatus
{
	bool IsInstalled();

	object GetResult();

	void Execute();
}
