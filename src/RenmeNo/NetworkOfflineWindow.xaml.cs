namespace RenmeNo { public class NetworkOfflineWindow : System.Windows.Window { public bool IsDiposed { get; set; } public void SetOwner(System.Windows.Window w) { } } }
