/*
 * Used for its side effects rather than its result: it always returns
 * DependencyProperty.UnsetValue. For a bound ObjectReference<VideoInfo>, it looks up each download
 * URL of the referenced video with DownloadTaskManager.FindDownloadFile and sets the video's
 * selectable flags. When a download file is found, that file is linked back to the video and the
 * flag is cleared. Otherwise the flag is set to true only for a non-blank URL.
 */
using RenmeNo.Helpers;
using RenmeNo.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenmeNo.Converters
{
    public class VideoInfoSelectableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            ObjectReference<VideoInfo> source = value as ObjectReference<VideoInfo>;
            if (source == null)
            {
                return DependencyProperty.UnsetValue;
            }

            DownloadFile downloadFile = null;

            GambitVideoInfo gambitVideoInfo;
            LittleVideoInfo littleVideoInfo;
            // Gambit videos carry two URLs, original and cut, each checked independently. Little
            // videos carry one.
            if ((gambitVideoInfo = source.Ref as GambitVideoInfo) != null)
            {
                if ((downloadFile = DownloadTaskManager.FindDownloadFile(gambitVideoInfo.OriginalDownloadUrl)) != null)
                {
                    // Pointing the found download file at this video object keeps the two linked
                    // whenever the binding re-evaluates.
                    downloadFile.VideoInfo = source.Ref; gambitVideoInfo.IsOriginalSelectable = false;
                }
                else
                {
                    // With no matching file and a blank URL, the flag is left at whatever value it
                    // already had rather than set false.
                    if (!string.IsNullOrWhiteSpace(gambitVideoInfo.OriginalDownloadUrl))
                        gambitVideoInfo.IsOriginalSelectable = true;
                }

                if ((downloadFile = DownloadTaskManager.FindDownloadFile(gambitVideoInfo.CutDownloadUrl)) != null)
                {
                    downloadFile.VideoInfo = source.Ref; gambitVideoInfo.IsCutSelectable = false;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(gambitVideoInfo.CutDownloadUrl))
                        gambitVideoInfo.IsCutSelectable = true;
                }
            }
            else if ((littleVideoInfo = source.Ref as LittleVideoInfo) != null)
            {
                if ((downloadFile = DownloadTaskManager.FindDownloadFile(littleVideoInfo.OriginalDownloadUrl)) != null)
                {
                    downloadFile.VideoInfo = source.Ref; littleVideoInfo.IsSelectable = false;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(littleVideoInfo.OriginalDownloadUrl))
                        littleVideoInfo.IsSelectable = true;
                }
            }

            // Every path ends with UnsetValue, so the binding target falls back to its default
            // value.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
