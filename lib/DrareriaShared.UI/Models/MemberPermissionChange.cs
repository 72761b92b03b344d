namespace DrareriaShared.UI.Models
{
    /// <summary>One member's permission that a role change adds or removes.</summary>
    public class MemberPermissionChange
    {
        public int MemberId { get; set; }
        public string Nickname { get; set; }
        public string Permission { get; set; }
        public bool IsRemoval { get; set; }
    }
}
