using NortaRix.Lib.WPF.Models;
using RenmeNo.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using static RenmeNo.Models.Enums;

namespace RenmeNo.Interfaces
{
    /// <summary>
    /// 下载器API调用服务接口
    /// </summary>
    public interface IDownloadAPICaller
    {
        /// <summary>
        /// 获取友情链接列表
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<FriendLinkInfo>> GetFriendLinkList();

        /// <summary>
        /// 从后台获取sToken
        /// </summary>
        /// <param name="sign"></param>
        /// <returns></returns>
        Task<string> GetDownloaderToken(string sign);

        /// <summary>
        /// 通过url获取文章GUID
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        Task<int> GetArchiveInterface(string url);

        /// <summary>
        /// 获取登录凭证
        /// </summary>
        /// <param name="token"></param>
        /// <param name="macId"></param>
        /// <returns></returns>
        Task<string> AutoLogin(string token, string macId);

        /// <summary>
        /// 验证当前设备绑定是否成功
        /// </summary>
        /// <returns></returns>
        Task<bool> DownloaderCheckOut(string sign);

        /// <summary>
        /// 获取我的直播间列表
        /// </summary>
        /// <returns></returns>
        Task<IDictionary<LiveRoomGroupType, IEnumerable<LiveRoomInfo>>> GetMyManageLiveList();

        /// <summary>
        /// 获取频道列表
        /// </summary>
        /// <param name="zbid"></param>
        /// <returns></returns>
        Task<IEnumerable<ChannelInfo>> GetChannellist(string zbid);

        /// <summary>
        /// 获取直播话题内容
        /// </summary>
        /// <param name="zbid"></param>
        /// <param name="cid"></param>
        /// <param name="groupType"></param>
        /// <param name="orderBy"></param>
        /// <param name="orderfiled"></param>
        /// <param name="searchKey"></param>
        /// <param name="pagerInfo"></param>
        /// <returns></returns>
        Task<IEnumerable<VideoInfo>> GetDownloaderTopicList(string zbid, string cid,
            LiveRoomGroupType groupType,
            OrderByType orderBy, string orderfiled, string searchKey, PagerInfo pagerInfo);

        /// <summary>
        /// 获取指定频道的小视频列表
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="groupType"></param>
        /// <param name="orderBy"></param>
        /// <param name="orderfiled"></param>
        /// <param name="searchKey"></param>
        /// <param name="pagerInfo"></param>
        /// <returns></returns>
        Task<IEnumerable<VideoInfo>> GetDownloaderVodList(string cid,
            LiveRoomGroupType groupType, OrderByType orderBy, string orderfiled, string searchKey, PagerInfo pagerInfo);
    }
}
