/*
 * Mutable data holder for one notification; its string properties start empty rather than null, so
 * readers need no null checks.
 */
namespace ElsaVo.Core.Models
{
    public sealed class NotificationItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public string Type { get; set; } = "";
        public int Priority { get; set; }
    }
}
