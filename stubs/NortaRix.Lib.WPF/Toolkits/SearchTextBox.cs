// 厂商库 NortaRix.Lib.WPF 的替代实现：搜索框 SearchTextBox（回车时以当前文本执行 SearchCommand）
using System.Windows;
using System.Windows.Input;

namespace NortaRix.Lib.WPF.Toolkits
{
    public class SearchTextBox : WatermarkTextBox
    {
        public static readonly DependencyProperty SearchCommandProperty =
            DependencyProperty.Register(nameof(SearchCommand), typeof(ICommand), typeof(SearchTextBox));

        public ICommand SearchCommand
        {
            get => (ICommand)GetValue(SearchCommandProperty);
            set => SetValue(SearchCommandProperty, value);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ICommand command = SearchCommand;
                if (command != null && command.CanExecute(Text))
                {
                    command.Execute(Text);
                }
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
