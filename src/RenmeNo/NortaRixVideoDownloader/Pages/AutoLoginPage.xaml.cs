/*
 * Runs an automatic login when the page loads, and lets one button both start a login and cancel
 * one in progress. Login drives the flow: it shows a rotating arc and dots animated by a
 * one-second timer, waits briefly, calls the auto-login API with a token, then either passes the
 * result to the user view model or opens the login window. The m_IsCanceling flag links a running
 * Login call with a second call made as a cancel, and decides whether the finally block restores
 * the idle UI. Unloaded stops the timer and tears down the storyboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NortaRix.Lib.WPF.Helpers;
using RenmeNo.Helpers;
using RenmeNo.ViewModels;


namespace RenmeNo.NortaRixVideoDownloader.Pages
{
    /// <summary>
    /// AutoLoginPage.xaml 的交互逻辑
    /// </summary>
    public partial class AutoLoginPage : Page
    {
        public AutoLoginPage()
        {
            InitializeComponent();

            Unloaded += AutoLoginPage_Unloaded;
            Loaded += AutoLoginPage_Loaded;
        }

        private void AutoLoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing at once means the timer is created and the first login started only on
            // the first load; Login is not awaited here, so it handles its own exceptions.
            Loaded -= AutoLoginPage_Loaded;
            m_Timer = new DispatcherTimer(DispatcherPriority.Background);
            m_Timer.Interval = TimeSpan.FromSeconds(1);
            m_Timer.Tick += M_Timer_Tick;

            Login();
        }

        private void M_Timer_Tick(object sender, EventArgs e)
        {
            // The counter cycles 1, 2, 3, 0, giving zero to three dots; for example, 3 becomes 4,
            // wraps to 0, and the text shows no dots.
            m_Tick++;
            if (m_Tick > 3)
                m_Tick = 0;
            string dots = new string(Enumerable.Range(0, m_Tick).Select(s => '.').ToArray());

            // A cancel collapses the tip, so the dots move to the button text instead.
            if (tbLoginingTip.Visibility == Visibility.Visible)
                tbLoginingTip.Text = "正在登录" + dots;
            else if (!btnLogin.IsHitTestVisible)
                btnLogin.Content = "正在取消" + dots;
        }

        private void AutoLoginPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= AutoLoginPage_Unloaded;
            LibHelper.Dispose(this);
            // Removing the storyboard from Waiter and clearing its animation leaves no running
            // clock once the page has gone.
            if (m_SbWaiter != null)
            {
                m_SbWaiter.Remove(Waiter);
                m_SbWaiter.Children.Clear();
                m_SbWaiter = null;
            }

            if (m_Timer != null)
            {
                m_Timer.Tick -= M_Timer_Tick;
                m_Timer.Stop();
                m_Timer = null;
            }
        }

        /// <summary>
        /// The storyboard is built once, on first use, and reused by later logins.
        /// </summary>
        Storyboard m_SbWaiter = null;
        /// <summary>
        /// This is set when a Login call acts as a cancel; the running call checks it after its
        /// waits, and its finally leaves the UI alone while it is set.
        /// </summary>
        bool m_IsCanceling = false;
        int m_Tick = 0;
        DispatcherTimer m_Timer = null;
        private void BeginWaitStoryboard()
        {
            if (m_SbWaiter == null)
            {
                // Dash and gap split the circumference 5% to 95%, drawing one short arc; for a
                // width of 40, w is about 125.7, which gives a dash of about 6.3 and a gap of
                // about 119.4.
                double w = Math.PI * Waiter.ActualWidth;
                Waiter.StrokeDashArray = new DoubleCollection(new double[] { w * 0.05d, w * 0.95d });

                m_SbWaiter = new Storyboard();
                m_SbWaiter.FillBehavior = FillBehavior.Stop;
                m_SbWaiter.RepeatBehavior = RepeatBehavior.Forever;
                DoubleAnimation da = new DoubleAnimation();
                da.From = -90;
                da.To = 270;
                da.Duration = new Duration(TimeSpan.FromSeconds(1));
                da.FillBehavior = FillBehavior.Stop;
                Storyboard.SetTarget(da, Waiter);
                // This path needs Waiter's RenderTransform to be a RotateTransform; the angle
                // sweeps one full turn each second.
                Storyboard.SetTargetProperty(da, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
                m_SbWaiter.Children.Add(da);
            }


            // Resetting the counter before restarting makes each login start its dots from none.
            m_Timer?.Stop();
            m_Tick = 0;
            tbLoginingTip.Visibility = Visibility.Visible;
            m_Timer?.Start();

            Waiter.Visibility = Visibility.Visible;
            // The storyboard begins as controllable, so Login's finally can stop it through
            // Stop(Waiter).
            m_SbWaiter?.Begin(Waiter, true);
        }

        /// <summary>
        /// Being static, this flag limits the re-login balloon to one showing across every instance
        /// of the page.
        /// </summary>
        private static bool m_IsShownReLoginTip = false;
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 防止账户变更后，点击透明的背景，导致登录界面消失
            e.Handled = true;
        }

        private void Border_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // “正在登录”提示显示时，禁止点击更改账户
            if (btnChangeLoginUser.Visibility != Visibility.Visible)
                e.Handled = true;
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ViewModels.LVMLocator.VMMain.CloseSettingLayerCommand.Execute(null);
            UIHelper.BeginInvokeOnUI(() =>
            {
                // The name is cleared before the login window opens and restored if it is still
                // blank afterwards, so dismissing the window keeps the previous account.
                string oldLoginUserName = VMLocator.VMUserInfo.LoginUserName;
                VMLocator.VMUserInfo.LoginUserName = "";
                ViewModels.LVMLocator.VMMain.ShowLoginWindow();
                if (string.IsNullOrWhiteSpace(VMLocator.VMUserInfo.LoginUserName))
                    VMLocator.VMUserInfo.LoginUserName = oldLoginUserName;
            }, DispatcherPriority.Normal);
        }


        private async Task Login()
        {
            try
            {
                // A hidden change-user button means a login is already running, so this call is a
                // cancel: it only flags the running call and returns, and its own finally skips
                // the reset because the flag is now set.
                if (btnChangeLoginUser.Visibility != Visibility.Visible)
                {
                    m_IsCanceling = true;
                    btnLogin.IsHitTestVisible = false;
                    btnLogin.Content = "正在取消";
                    m_Tick = 0;
                    tbLoginingTip.Visibility = Visibility.Collapsed;
                    return;
                }

                btnChangeLoginUser.Visibility = Visibility.Collapsed;
                btnLogin.Content = "取消";
                // Clicks are blocked for the first 800 ms so that a quick second click does not
                // cancel straight away.
                btnLogin.IsHitTestVisible = false;
                BeginWaitStoryboard();

                await Task.Delay(800);

                btnLogin.IsHitTestVisible = true;

                // This further 2000 ms is the time in which a cancel stops the login before any
                // API call is made.
                await Task.Delay(2000);
                if (btnLogin.Content.ToString() == "马上登录" || m_IsCanceling)
                {
                    m_IsCanceling = false;
                    return;
                }

                var client = APICallerFactory.DownloadAPICaller;
                string json_AutoLogin = await client.AutoLogin(await AutoLoginHelper.GetToken(VMLocator.VMUserInfo.UID, RenmeNo.ViewModels.VMConfig.MacId), RenmeNo.ViewModels.VMConfig.MacId);
                // If a cancel or an unload happens during the API call, the result is still passed
                // on, with true as the flag, but closing layers and opening windows are skipped.
                bool isOkayToHandleToken = IsLoaded && !m_IsCanceling;
                if (isOkayToHandleToken)
                    ViewModels.LVMLocator.VMMain.CloseSettingLayerCommand.Execute(null);
                if (!string.IsNullOrWhiteSpace(json_AutoLogin))
                {
                    VMLocator.VMUserInfo.AutoLogin(json_AutoLogin, !isOkayToHandleToken, () => { ViewModels.LVMLocator.VMMain.GotoNewVersion(); });
                }
                else if (isOkayToHandleToken)
                {
                    if (!m_IsShownReLoginTip)
                    {
                        Helpers.SysTrayHelper.Instance.ShowBalloonTip("我们需要重新验证您的身份信息，请重新登录！", $"{NortaRix.Lib.WPF.Helpers.UIHelper.AppName}：验证身份", 2000);
                        m_IsShownReLoginTip = true;
                    }
                    UIHelper.BeginInvokeOnUI(() => { ViewModels.LVMLocator.VMMain.ShowLoginWindow(); }, DispatcherPriority.Normal);
                }
                // Clearing the flag here lets the finally restore the idle UI even when a cancel
                // arrived during the API call.
                m_IsCanceling = false;
            }
            catch (Exception ex)
            {
                m_IsCanceling = false;
                ExceptionHandler.Handle(ex, "AutoLoginPage::BtnLogin_Click", true);
            }
            finally
            {
                if (!m_IsCanceling)
                {
                    m_SbWaiter?.Stop(Waiter);
                    Waiter.Visibility = Visibility.Hidden;
                    btnLogin.Content = "马上登录";
                    m_Timer?.Stop();
                    tbLoginingTip.Visibility = Visibility.Collapsed;
                    btnChangeLoginUser.IsHitTestVisible = true;
                    btnChangeLoginUser.Visibility = Visibility.Visible;
                    btnLogin.IsHitTestVisible = true;
                }
            }
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The same Login call either starts a login or cancels the running one, depending on
            // whether the change-user button is visible.
            await Login();
        }
    }
}
