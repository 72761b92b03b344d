using DrareriaShared.UI.Services;

internal sealed partial class SelroNexService : ISelroNexService
{
}
