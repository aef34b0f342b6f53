/*
 * Plain name and URL pair with no change notification.
 */
namespace RenmeNo.Models
{
    /// <summary>
    /// 友情链接信息
    /// </summary>
    public class FriendLinkInfo
    {
        public string Name { get; set; }

        public string Url { get; set; }
    }
}
