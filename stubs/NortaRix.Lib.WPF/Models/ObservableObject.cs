// 厂商库 NortaRix.Lib.WPF 的替代实现：属性通知基类 ObservableObject（不含公开属性，子类会被 JSON 序列化和映射到数据库）
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NortaRix.Lib.WPF.Models
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 值有变化时赋值并通知，返回 true；否则返回 false
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
