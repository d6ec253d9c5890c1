namespace Switch
{
    public partial class TransferWizard : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal global::System.Windows.Controls.Grid LayoutRoot;
        internal global::System.Windows.Controls.Grid TitlePanel;
        internal global::System.Windows.Controls.TextBlock ApplicationTitle1;
        internal global::System.Windows.Controls.TextBlock ApplicationVersion;
        internal global::System.Windows.Controls.TextBlock PageTitle;
        internal global::System.Windows.Controls.Grid ContentPanel;
        internal global::System.Windows.Controls.StackPanel BodyStack1;
        internal global::System.Windows.Controls.TextBlock BodyMessage1;
        internal global::System.Windows.Controls.StackPanel BodyStack2;
        internal global::System.Windows.Controls.TextBlock BodyTitle2;
        internal global::System.Windows.Controls.TextBlock BodyMessage2a;
        internal global::System.Windows.Documents.Run BodyMessage2aRun1;
        internal global::System.Windows.Documents.Run BodyMessage2aRun2;
        internal global::System.Windows.Controls.TextBlock BodyMessage2b;
        internal global::System.Windows.Controls.TextBlock ProgressBar2Title1;
        internal global::System.Windows.Controls.TextBlock ProgressBar2Message1;
        internal global::System.Windows.Controls.TextBlock ProgressBar2Message2;
        internal global::System.Windows.Controls.TextBlock ProgressBar2Percentage;
        internal global::System.Windows.Controls.ProgressBar ProgressBar1;
        internal global::System.Windows.Controls.ProgressBar ProgressBar2;
        internal global::System.Windows.Controls.Button ContinueButton;
        internal global::System.Windows.Controls.Button CancelButton;
        internal global::System.Windows.Controls.Button DoneButton;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            global::System.Windows.Application.LoadComponent(this, new global::System.Uri("/SwitchApp;component/TransferWizard.xaml", global::System.UriKind.Relative));
            this.LayoutRoot = ((global::System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.TitlePanel = ((global::System.Windows.Controls.Grid)(this.FindName("TitlePanel")));
            this.ApplicationTitle1 = ((global::System.Windows.Controls.TextBlock)(this.FindName("ApplicationTitle1")));
            this.ApplicationVersion = ((global::System.Windows.Controls.TextBlock)(this.FindName("ApplicationVersion")));
            this.PageTitle = ((global::System.Windows.Controls.TextBlock)(this.FindName("PageTitle")));
            this.ContentPanel = ((global::System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.BodyStack1 = ((global::System.Windows.Controls.StackPanel)(this.FindName("BodyStack1")));
            this.BodyMessage1 = ((global::System.Windows.Controls.TextBlock)(this.FindName("BodyMessage1")));
            this.BodyStack2 = ((global::System.Windows.Controls.StackPanel)(this.FindName("BodyStack2")));
            this.BodyTitle2 = ((global::System.Windows.Controls.TextBlock)(this.FindName("BodyTitle2")));
            this.BodyMessage2a = ((global::System.Windows.Controls.TextBlock)(this.FindName("BodyMessage2a")));
            this.BodyMessage2aRun1 = ((global::System.Windows.Documents.Run)(this.FindName("BodyMessage2aRun1")));
            this.BodyMessage2aRun2 = ((global::System.Windows.Documents.Run)(this.FindName("BodyMessage2aRun2")));
            this.BodyMessage2b = ((global::System.Windows.Controls.TextBlock)(this.FindName("BodyMessage2b")));
            this.ProgressBar2Title1 = ((global::System.Windows.Controls.TextBlock)(this.FindName("ProgressBar2Title1")));
            this.ProgressBar2Message1 = ((global::System.Windows.Controls.TextBlock)(this.FindName("ProgressBar2Message1")));
            this.ProgressBar2Message2 = ((global::System.Windows.Controls.TextBlock)(this.FindName("ProgressBar2Message2")));
            this.ProgressBar2Percentage = ((global::System.Windows.Controls.TextBlock)(this.FindName("ProgressBar2Percentage")));
            this.ProgressBar1 = ((global::System.Windows.Controls.ProgressBar)(this.FindName("ProgressBar1")));
            this.ProgressBar2 = ((global::System.Windows.Controls.ProgressBar)(this.FindName("ProgressBar2")));
            this.ContinueButton = ((global::System.Windows.Controls.Button)(this.FindName("ContinueButton")));
            this.CancelButton = ((global::System.Windows.Controls.Button)(this.FindName("CancelButton")));
            this.DoneButton = ((global::System.Windows.Controls.Button)(this.FindName("DoneButton")));
        }
    }
}
