using System.Reflection;
using System.Windows;

namespace EventLogTimesheet
{
    /// <summary>バージョン情報ウィンドウ</summary>
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();

            // Texts come from resources when the window is built, so they follow the language set
            // at that moment.
            Title = Properties.Resources.VersionTitle;
            txtAppName.Text = Properties.Resources.AppName;
            // Version can be null, which leaves the text empty.
            txtVersion.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            btnOK.Content = Properties.Resources.ButtonOK;
        }

        /// <summary>OKボタン</summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
