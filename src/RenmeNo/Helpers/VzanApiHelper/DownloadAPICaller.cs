/*
 * Wraps the download and archive HTTP APIs behind IDownloadAPICaller. Each call opens its own
 * HttpClient and posts to a URL built from a configured base and an endpoint name. Most calls send
 * multipart form fields, and the archive check sends JSON. Every call requires a success HTTP
 * status, then unwraps the ApiResult envelope through DeserializeResult, or through direct
 * deserialization plus CheckCode. The user's UID and Sign are read from the shared VMUserInfo view
 * model at call time rather than passed in. The paged list calls write the server's total back
 * into the caller's PagerInfo and report server failures as a single FailResultVideoInfo item.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NortaRix.Lib.WPF.Models;
using RenmeNo.Helpers;
using RenmeNo.Interfaces;
using RenmeNo.Models;
using static RenmeNo.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RenmeNo.Helpers
{
    /// <summary>
    /// Holds no instance state, since every method reads configuration and identity from static
    /// view models, so one instance can serve any number of calls.
    /// </summary>
    public class DownloadAPICaller : IDownloadAPICaller
    {


        private static string GetRequestUrl(string apiName)
        {
            var endpragma = ViewModels.VMConfig.DownloadApiUrl;
            var url = new StringBuilder(endpragma);
            if (!endpragma.EndsWith("/"))
            {
                url.Append("/");
            }
            url.Append(apiName);
            return url.ToString();
        }
        /// <summary>
        /// Same joining as GetRequestUrl but against the archive base; apiName may itself contain
        /// slashes, as "filestorage/isurlarchive" does.
        /// </summary>
        private static string GetArchiveRequestUrl(string apiName)
        {
            var endpragma = ViewModels.VMConfig.ArchiveApiUrl;
            var url = new StringBuilder(endpragma);
            if (!endpragma.EndsWith("/"))
            {
                url.Append("/");
            }
            url.Append(apiName);
            return url.ToString();
        }
        /// <summary>
        /// Unwraps the ApiResult envelope. JSON that deserializes to null, such as the literal
        /// "null", yields default(T) and leaves code untouched. Otherwise code receives the
        /// envelope's Code and Result is returned. When IsOk is false, CheckCode runs first and may
        /// throw, so with isThrowError true a failed result never reaches the caller; obj only
        /// rides along on a thrown ApiException.
        /// </summary>
        private static T DeserializeResult<T>(string json, ref string code, bool isThrowError = true,object obj=null)
        {
            var ret = JsonConvert.DeserializeObject<ApiResult<T>>(json);
            if (ret == null)
            {
                return default(T);
            }
            if (!ret.IsOk)
            {
                // CheckCode runs before code is assigned, so if it throws, the caller's code keeps
                // its previous value.
                CheckCode(ret,isThrowError,obj);
                code = ret.Code;
                return ret.Result;
            }
            code = ret.Code;
            return ret.Result;
        }

        /// <summary>
        /// Code "1004" throws even when isThrowError is false, with the exception's flag argument
        /// set true; any other failure code throws only when isThrowError is true. A null result
        /// returns silently. Callers pass false to tolerate ordinary failures while still surfacing
        /// the "1004" case.
        /// </summary>
        private static void CheckCode<T>(ApiResult<T> ret, bool isThrowError = true,object obj=null)
        {
            if (ret == null)
            {
                return;
            }
            var isToken = ret.Code == "1004";
            if (isToken)
            {
                throw new ApiException(ret.Message, isToken) { Code = ret.Code,Object=obj };
            }
            if (isThrowError)
            {
                throw new ApiException(ret.Message, isToken) { Code = ret.Code, Object = obj };
            }
        }
        #region  获取数据

        /// <summary>
        /// Returns a fixed in-memory list of five links without any network call.
        /// </summary>
        public Task<IEnumerable<FriendLinkInfo>> GetFriendLinkList()
        {
            var newdata = new FriendLinkInfo[]
            {
                new FriendLinkInfo
                {
                    Name="芯象官网",
                    Url="http://www.nortarix.com"
                },
                new FriendLinkInfo
                {
                    Name="微赞直播",
                    Url="https://live.vzan.com"
                },
                new FriendLinkInfo
                {
                    Name="导播助手",
                    Url="https://www.vzan.com/appDown"
                },
                 new FriendLinkInfo
                {
                     Name="芯象便携编码器",
                     Url="https://item.taobao.com/item.htm?spm=a1z10.1-c.w4004-21183835658.2.1b37268bK1KGeQ&id=594931603220"
                },
                new FriendLinkInfo
                {
                    Name="芯象导播一体机",
                    Url="https://item.taobao.com/item.htm?spm=a2oq0.12575281.0.0.39af1debemW2Pk&ft=t&id=598601413664"
                }
            };
            // The explicit type argument is needed because Task<T> is not covariant; without it
            // the result would be Task<FriendLinkInfo[]>, which does not match the return type.
            return Task.FromResult<IEnumerable<FriendLinkInfo>>(newdata);
        }
        /// <summary>
        /// A blank sign short-circuits to an empty string with no request. Any failed envelope
        /// throws ApiException, because isThrowError keeps its default of true.
        /// </summary>
        public async Task<string> GetDownloaderToken(string sign)
        {
            if (string.IsNullOrWhiteSpace(sign))
            {
                return string.Empty;
            }
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(sign), nameof(sign));
                    using (var rsp =await client.PostAsync(GetRequestUrl("GetDownloaderToken"), content))
                    {
                        // A non-success HTTP status throws HttpRequestException here, before the
                        // body is read or parsed.
                        rsp.EnsureSuccessStatusCode();
                        string json = await rsp.Content.ReadAsStringAsync();
                        var erroCode = "";
                        return DeserializeResult<string>(json,ref erroCode);
                    }
                }
            }
        }
        /// <summary>
        /// 获取资源状态
        /// </summary>
        public async Task<int> GetArchiveInterface(string url)
        {
            // This endpoint takes a JSON body shaped {"url": ...} instead of form fields.
            var reqDataObj = new
            {
                url = url
            };
            var jsonData = JsonConvert.SerializeObject(reqDataObj);
            using (var client = new HttpClient())
            {
                using (StringContent content = new StringContent(jsonData))
                {
                    // StringContent defaults to text/plain, so the media type is overridden to
                    // application/json.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var rsp = await client.PostAsync(GetArchiveRequestUrl("filestorage/isurlarchive"), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        var json = await rsp.Content.ReadAsStringAsync();
                        var errorCode = "";
                        // A failed envelope throws inside DeserializeResult. On success, the int
                        // returned is the code field of the result object, not the envelope's
                        // Code.
                        var archiveDataObj = DeserializeResult<ArchiveDataObj>(json, ref errorCode);
                        return archiveDataObj.code;
                    }
                }
            }
        }
        /// <summary>
        /// Requires UID, token and macId all to be non-blank; otherwise it returns an empty string
        /// without a request. The Result JObject is serialized back to a JSON string. A failed
        /// envelope other than "1004" does not throw, and a null Result becomes an empty string.
        /// </summary>
        public async Task<string> AutoLogin(string token, string macId)
        {
            string uid = ViewModels.VMLocator.VMUserInfo.UID;
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(macId))
            {
                return string.Empty;
            }
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(uid), nameof(uid));
                    // Form field names differ from the parameters: macId is sent as "machineCode"
                    // and token as "pwdcode".
                    content.Add(new StringContent(macId), "machineCode");
                    content.Add(new StringContent(token), "pwdcode");
                    using (var rsp =await client.PostAsync(GetRequestUrl("GetLoginInfoByCode"), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        string json = await rsp.Content.ReadAsStringAsync();
                        var erroCode = "";
                        return DeserializeResult<JObject>(json, ref erroCode, false)?.ToString()??string.Empty;
                    }
                }
            }
        }
        /// <summary>
        /// A blank sign returns false without a request. Otherwise the result is true whenever the
        /// HTTP status succeeds and the envelope code is not "1004", because all other failure
        /// codes are ignored.
        /// </summary>
        public async Task<bool> DownloaderCheckOut(string sign)
        {
            if (string.IsNullOrWhiteSpace(sign))
            {
                return false;
            }
            using (var client = new HttpClient())
            {
                // Caps the wait at 5 seconds instead of HttpClient's default of 100. A slower
                // reply surfaces as a TaskCanceledException from PostAsync.
                client.Timeout = TimeSpan.FromSeconds(5);
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(sign), nameof(sign));
                    using (var rsp =await client.PostAsync(GetRequestUrl("DownloaderCheckOut"), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        var json = await rsp.Content.ReadAsStringAsync();
                        var erroCode = "";
                        DeserializeResult<string>(json, ref erroCode, false);
                        return true;
                    }
                }
            }
        }
        public async Task<IDictionary<LiveRoomGroupType, IEnumerable<LiveRoomInfo>>> GetMyManageLiveList()
        {
            string sign = ViewModels.VMLocator.VMUserInfo.Sign;
            string uid = ViewModels.VMLocator.VMUserInfo.UID;
            // Every LiveRoomGroupType value gets an empty list up front, so callers can index any
            // group even when sign is blank or the reply is empty. The capacity of 3 is only a
            // sizing hint.
            IDictionary<LiveRoomGroupType, IEnumerable<LiveRoomInfo>> ret = new Dictionary<LiveRoomGroupType, IEnumerable<LiveRoomInfo>>(3);
            foreach (var groupType in Enum.GetValues(typeof(LiveRoomGroupType)))
            {
                ret.Add((LiveRoomGroupType)groupType, new List<LiveRoomInfo>(0));
            }
            if (string.IsNullOrWhiteSpace(sign))
            {
                return ret;
            }
            var json = "";
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(uid), nameof(uid));
                    content.Add(new StringContent(sign), nameof(sign));
                    using (var rsp = await client.PostAsync(GetRequestUrl(nameof(GetMyManageLiveList)), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        json = (await rsp.Content.ReadAsStringAsync());
                        var erroCode = "";
                        // Re-serializes Result to a string so parsing can run off the request
                        // path. A null Result, or a failed envelope carrying none, leaves json
                        // null, which the check below catches.
                        json = DeserializeResult<JObject>(json, ref erroCode, false)?.ToString();
                
                    }
                }
            }
            if (string.IsNullOrEmpty(json))
            {
                return ret;
            }
            // Parsing runs on a thread-pool task. Each of the three keys replaces the matching
            // empty list and stamps every item with its group, so items keep their origin once
            // lists are merged. A missing key or a null value leaves that group's empty list in
            // place.
            await Task.Factory.StartNew(() => 
            {
                var jo = JObject.Parse(json);
                JToken token;
                if (jo.TryGetValue("createData",out token))
                {
                    var createData = token.ToObject<IEnumerable<LiveRoomInfo>>();
                    if (createData != null)
                    {
                        ret[LiveRoomGroupType.MyCreateLiveRoom] = createData;
                        foreach (var item in createData)
                        {
                            item.LiveRoomGroupType = LiveRoomGroupType.MyCreateLiveRoom;
                        }
                    }
                    
                }
                if (jo.TryGetValue("manageData",out token))
                {
                    var manageData = token.ToObject<IEnumerable<LiveRoomInfo>>();
                    if (manageData != null)
                    {
                        ret[LiveRoomGroupType.MyManageLiveRoom] = manageData;
                        foreach (var item in manageData)
                        {
                            item.LiveRoomGroupType = LiveRoomGroupType.MyManageLiveRoom;
                        }
                    }
                    
                }
                if (jo.TryGetValue("channelData",out token))
                {
                    var channelData = token.ToObject<IEnumerable<LiveRoomInfo>>();
                    if (channelData != null)
                    {
                        ret[LiveRoomGroupType.MyManageChannel] = channelData;
                        foreach (var item in channelData)
                        {
                            item.LiveRoomGroupType = LiveRoomGroupType.MyManageChannel;
                        }
                    }
                    
                }
            });

            return ret;
        }
        /// <summary>
        /// Unlike its neighbours, this does not call CheckCode. A failed envelope, including code
        /// "1004", returns null instead of throwing, and so does a body that deserializes to null.
        /// </summary>
        public async Task<IEnumerable<ChannelInfo>> GetChannellist(string zbid)
        {
            string sign = ViewModels.VMLocator.VMUserInfo.Sign;
            string uid = ViewModels.VMLocator.VMUserInfo.UID;
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(uid), nameof(uid));
                    content.Add(new StringContent(sign), nameof(sign));
                    content.Add(new StringContent(zbid), nameof(zbid));
                    using (var rsp = await client.PostAsync(GetRequestUrl(nameof(GetChannellist)), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        string json = await rsp.Content.ReadAsStringAsync();
                        var ret = JsonConvert.DeserializeObject<ApiResult<IEnumerable<ChannelInfo>>>(json);
                        if (ret == null)
                        {
                            return null;
                        }
                        if (!ret.IsOk)
                        {
                            return null;
                        }
                        return ret.Result;
                    }
                }
            }
        }
        /// <summary>
        /// For MyManageChannel, the zbid value is sent under the field "cid" and the cid argument
        /// is dropped. For example, zbid "12" gives the single field cid=12. For other groups, both
        /// zbid and cid are sent under their own names.
        /// </summary>
        public async Task<IEnumerable<VideoInfo>> GetDownloaderTopicList(string zbid, string cid, LiveRoomGroupType groupType, OrderByType orderBy, string orderfiled, string searchKey, PagerInfo pagerInfo)
        {
            string sign = ViewModels.VMLocator.VMUserInfo.Sign;
            string uid = ViewModels.VMLocator.VMUserInfo.UID;
            if (string.IsNullOrWhiteSpace(sign))
            {
                return Array.Empty<VideoInfo>();
            }
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(zbid), groupType == LiveRoomGroupType.MyManageChannel ? "cid" : "zbid");
                    if (groupType != LiveRoomGroupType.MyManageChannel)
                    {
                        content.Add(new StringContent(cid), "cid");
                    }
                    content.Add(new StringContent(uid), nameof(uid));
                    content.Add(new StringContent(sign), nameof(sign));
                    content.Add(new StringContent(pagerInfo.PageIndex.ToString()), "pindex");
                    content.Add(new StringContent(pagerInfo.PageSize.ToString()), "psize");
                    // The sort fields are sent only as a pair, with the enum member's name
                    // lowercased; OrderByType.None omits both.
                    if(orderBy!= OrderByType.None)
                    {
                        content.Add(new StringContent(orderBy.ToString().ToLower()), "orderby");
                        content.Add(new StringContent(orderfiled), nameof(orderfiled));
                    }
                    // A blank or whitespace-only search key is left out entirely rather than sent
                    // empty.
                    if (!string.IsNullOrWhiteSpace(searchKey))
                    {
                        content.Add(new StringContent(searchKey), "key");
                    }
                    using (var rsp = await client.PostAsync(GetRequestUrl(nameof(GetDownloaderTopicList)), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        string json = await rsp.Content.ReadAsStringAsync();
                        // Items deserialize as GambitVideoInfo and are returned as
                        // IEnumerable<VideoInfo> through covariance, which requires
                        // GambitVideoInfo to derive from VideoInfo.
                        var ret = JsonConvert.DeserializeObject<ApiResult<IEnumerable<GambitVideoInfo>>>(json);
                        if (ret == null)
                        {
                            return null;
                        }
                        // With isThrowError false, only code "1004" throws here; other failures
                        // fall through to the IsOk check.
                        CheckCode(ret,false);
                        if (ret.IsOk==false)
                        {
                            pagerInfo.TotalRecordCount = 0;
                            // A failure comes back as a one-item sequence holding the server's
                            // code and message, with the pager total zeroed. Callers must check
                            // the item type to tell an error from data.
                            return new VideoInfo[] { CreateFailResultVideoInfo(ret.Code, ret.Message) };
                        }
                        var rr = ret.Result;
                        if (rr!=null)
                        {
                            // On success the envelope's Code carries the total record count: Code
                            // "57" sets TotalRecordCount to 57. A null Result leaves the previous
                            // total unchanged.
                            pagerInfo.TotalRecordCount = int.Parse(ret.Code);
                        }
                        return rr;
                    }
                }
            }
        }
        /// <summary>
        /// Builds the placeholder error item; it is stored in a VideoInfo[], so FailResultVideoInfo
        /// is a VideoInfo.
        /// </summary>
        FailResultVideoInfo CreateFailResultVideoInfo(string code,string msg)
        {
            return new FailResultVideoInfo { Code = code, FailReason = msg };
        }
        /// <summary>
        /// Mirrors GetDownloaderTopicList against the GetDownloaderVodList endpoint but takes no
        /// cid. For MyManageChannel, zbid is sent as "cid"; otherwise it is sent as "zbid".
        /// </summary>
        public async Task<IEnumerable<VideoInfo>> GetDownloaderVodList(string zbid, LiveRoomGroupType groupType, OrderByType orderBy, string orderfiled, string searchKey, PagerInfo pagerInfo)
        {
            string sign = ViewModels.VMLocator.VMUserInfo.Sign;
            string uid = ViewModels.VMLocator.VMUserInfo.UID;
            if (string.IsNullOrWhiteSpace(sign))
            {
                return Array.Empty<VideoInfo>();
            }
            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    content.Add(new StringContent(zbid), groupType == LiveRoomGroupType.MyManageChannel ? "cid" : "zbid");
                    content.Add(new StringContent(uid), nameof(uid));
                    content.Add(new StringContent(sign), nameof(sign));
                    content.Add(new StringContent(pagerInfo.PageIndex.ToString()), "pindex");
                    content.Add(new StringContent(pagerInfo.PageSize.ToString()), "psize");
                    if (orderBy != OrderByType.None)
                    {
                        content.Add(new StringContent(orderBy.ToString().ToLower()), "orderby");
                        content.Add(new StringContent(orderfiled), nameof(orderfiled));
                    }
                    if (!string.IsNullOrWhiteSpace(searchKey))
                    {
                        content.Add(new StringContent(searchKey), "key");
                    }
                    using (var rsp = await client.PostAsync(GetRequestUrl(nameof(GetDownloaderVodList)), content))
                    {
                        rsp.EnsureSuccessStatusCode();
                        string json = await rsp.Content.ReadAsStringAsync();
                        // Items deserialize as LittleVideoInfo; as in the topic list, failure and
                        // total-count handling follow below.
                        var ret = JsonConvert.DeserializeObject<ApiResult<IEnumerable<LittleVideoInfo>>>(json);
                        if (ret == null)
                        {
                            return null;
                        }
                        CheckCode(ret,false);
                        if (ret.IsOk==false)
                        {
                            pagerInfo.TotalRecordCount = 0;
                            return new VideoInfo[] { CreateFailResultVideoInfo(ret.Code, ret.Message) };
                        }
                        var rr = ret.Result;
                        if (rr != null)
                        {
                            pagerInfo.TotalRecordCount = int.Parse(ret.Code);
                        }
                        return rr;
                    }
                }
            }
        }


        #endregion
    }
}
