namespace RenmeNo.NortaRixVideoDownloader.UI.Windows { public class AppSettingWindow : System.Windows.Window { } }
