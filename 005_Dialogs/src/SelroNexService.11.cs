using CoraShared.UI.Services;

internal sealed partial class SelroNexService : ISelroNexService
{
}
