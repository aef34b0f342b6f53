// 厂商库 NortaRix.Lib.WPF 的替代实现：命令 RelayCommand / RelayCommand<T>（强引用回调，始终可执行）
using System;
using System.Windows.Input;

namespace NortaRix.Lib.WPF.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action m_Execute;

        /// <param name="keepTargetAlive">仅为兼容保留：回调始终为强引用</param>
        public RelayCommand(Action execute, bool keepTargetAlive = false)
        {
            m_Execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => m_Execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_Execute;

        /// <param name="keepTargetAlive">仅为兼容保留：回调始终为强引用</param>
        public RelayCommand(Action<T> execute, bool keepTargetAlive = false)
        {
            m_Execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// null 参数传 default(T)；枚举类型也接受 XAML 传入的字符串或整数
        /// </summary>
        public void Execute(object parameter)
        {
            T value;
            if (parameter is T t)
                value = t;
            else if (parameter == null)
                value = default;
            else if (typeof(T).IsEnum)
                value = (T)(parameter is string s ? Enum.Parse(typeof(T), s, true) : Enum.ToObject(typeof(T), parameter));
            else
                value = (T)parameter;
            m_Execute(value);
        }
    }
}
