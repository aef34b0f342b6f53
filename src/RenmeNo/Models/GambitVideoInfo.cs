/*
 * Video entry with original and cut download variants, with the channel name mapped from the JSON
 * field cname. Whether each variant is available depends on VideoState and its URL. The two
 * selectable flags keep the inherited IsSelectable in step.
 */
using Newtonsoft.Json;

using static RenmeNo.Models.Enums;

namespace RenmeNo.Models
{
    public class GambitVideoInfo : VideoInfo
    {
        private string m_Chaanel = null;
        [JsonProperty("cname")]
        public string Channel
        {
            get => m_Chaanel;
            set => Set(ref m_Chaanel, value);
        }

        public bool IsHasOriginal => VideoState != VideoStatus.record && !string.IsNullOrEmpty(OriginalDownloadUrl);

        public bool IsHasCut => VideoState != VideoStatus.record && !string.IsNullOrEmpty(CutDownloadUrl);

        /// <summary>
        /// True only when the video has a push, is not recording, is not merging, and has at least
        /// one variant available.
        /// </summary>
        public bool IsHasVideo => VideoState != VideoStatus.nopush && VideoState != VideoStatus.record && !IsMergeVideo && (IsHasOriginal || IsHasCut);

        public bool IsMergeVideo => VideoState == VideoStatus.mergeing;


        private bool m_IsOriginalSelectable = true;
        public bool IsOriginalSelectable
        {
            get => m_IsOriginalSelectable && IsHasOriginal;
            internal set
            {
                // IsSelectable changes only when one of these flags changes. It goes false when
                // both variants are off, and a variant with no URL counts as off. For example,
                // with no cut URL, turning original off clears IsSelectable.
                if (Set(ref m_IsOriginalSelectable, value))
                {
                    if (!value && !IsCutSelectable)
                        IsSelectable = false;
                    else
                        IsSelectable = true;
                }
            }
        }

        private bool m_IsCutSelectable = true;
        public bool IsCutSelectable
        {
            get => m_IsCutSelectable && IsHasCut;
            internal set
            {
                if (Set(ref m_IsCutSelectable, value))
                {
                    if (!value && !IsOriginalSelectable)
                        IsSelectable = false;
                    else
                        IsSelectable = true;
                }
            }
        }
    }
}
