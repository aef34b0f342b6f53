/*
 * Maps a download Status to several UI values, chosen by a numeric ConverterParameter. The codes
 * -1 to -5 select a caption string, a scanning flag, a top overlay visibility, a progress bar
 * brush or a selection overlay visibility. Any other integer gives Visible only when it equals the
 * status's numeric value. A null value or a non-integer parameter gives UnsetValue.
 */
using RenmeNo.Helpers;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace RenmeNo.Converters
{
    public class DownloadFileStateConverter : IValueConverter
    {
        private static readonly Brush ProgressBar_Error_Foreground = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#FFFF5656"));
        /// <summary>
        /// Read from application resources when the class is first used, so the resource must exist
        /// by then. A missing entry, or one that is not a SolidColorBrush, leaves this null.
        /// </summary>
        private static readonly Brush ProgressBar_Normal_Foreground = Application.Current.Resources["BaseThemeColor"] as SolidColorBrush;


        #region IValueConverter 接口

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            int type;
            // The parameter usually arrives from XAML as a string, so it is parsed rather than
            // cast.
            if(!int.TryParse(parameter?.ToString(), out type))
            {
                return DependencyProperty.UnsetValue;
            }

            // A non-null value that is not a Status throws InvalidCastException here.
            var state = (Status) value;
            if(type == -1)
            {
                //-1 表示Grid_Content显示的文字
                if(state == Status.Wait)
                    return "等待下载中…";
                if(state == Status.Compose)
                    return "正在合成视频，请稍候…";
                if(state == Status.TransCode)
                    return "正在编码...";
                if (state == Status.Pause)
                    return "已暂停下载...";
                // Every other state gets an empty caption.
                return "";
            }
            else if(type == -2)
            {
                //-2 表示是否处理扫描状态
                return state == Status.Compose;
            }
            else if(type == -3)
            {
                //-3 单个下载项目是否显示顶部遮罩
                if(state == Status.Wait || state == Status.Pause || state== Status.Stop)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
            else if(type == -4)
            {
                //-4 进度条前景色
                if(state == Status.Fail)
                    return ProgressBar_Error_Foreground;
                else
                    return ProgressBar_Normal_Foreground;
            }
            else if(type == -5)//显示项目选中遮罩
            {
                // Visible for the three active states: composing, transcoding and running.
                return state == Status.Compose || state == Status.TransCode || state == Status.Running ? Visibility.Visible : Visibility.Collapsed;
            }

            // Example: parameter "2" yields Visible only for the state whose integer value is 2,
            // so each state can own a separate element.
            return (int) state == type ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion IValueConverter 接口
    }
}
