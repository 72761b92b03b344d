/// <summary>
/// 看板上各流程阶段（ST01 待分配 … ST04 已结算）的前景色。
/// </summary>
internal static class StageColors
{
    public static string Fg(string stageCode)
    {
        switch (stageCode)
        {
            case "ST01": return "#F59E0B";
            case "ST02": return "#3B82F6";
            case "ST03": return "#8B5CF6";
            case "ST04": return "#22C55E";
            // Any other code, including null, gets this colour.
            default: return "#6B7280";
        }
    }
}
