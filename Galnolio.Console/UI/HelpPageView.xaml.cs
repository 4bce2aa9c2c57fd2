using System.Windows.Controls;
namespace KidTimeGuard.Win.UI;
public partial class HelpPageView : UserControl { public HelpPageView() => InitializeComponent(); }
