/*
 * Shows a modal confirmation that asks whether to start migrating user data, with the message and
 * button labels chosen from App.Lang. The constructor sets the title and description and makes the
 * window its own binding source. A bound command passes "OK" or "CANCEL" to ButtonClick, which
 * sets DialogResult to true or false and closes the window. The InHandler flag, read by
 * CanProcessing, disables the command while a click is being handled.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    using System;
    using System.Windows;
    using System.ComponentModel;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Threading.Tasks;
    using System.Diagnostics;

    /// <summary>
    /// OKCancelMsgDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class OKCancelMsgDlg : Window, INotifyPropertyChanged
    {
        #region ICommand

        /// <summary>
        /// The parameter string selects OK or Cancel; CanProcessing decides whether the command is
        /// enabled.
        /// </summary>
        public ICommand ButtonCommand { get; set; }

        #endregion ICommand

        #region Dependency Properties

        /// <summary>ウインドタイトル</summary>
        private string _WindowTitle = "";
        public string WindowTitle
        {
            get { return this._WindowTitle; }
            set
            {
                this._WindowTitle = value;
                this.NotifyPropertyChanged(nameof(this.WindowTitle));
            }
        }

        /// <summary>OKボタンタイトル</summary>
        private string JP_ButtonTitle_OK = "OK";
        private string ENG_ButtonTitle_OK = "OK";
        /// <summary>
        /// Reads App.Lang on every get, so the label follows the current language; here both
        /// strings are the same.
        /// </summary>
        public string ButtonTitle_OK
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_ButtonTitle_OK; }
                return this.ENG_ButtonTitle_OK;
            }
        }

        /// <summary>キャンセルボタンタイトル</summary>
        private string JP_ButtonTitle_Cancel = "キャンセル";
        private string ENG_ButtonTitle_Cancel = "Cancel";
        public string ButtonTitle_Cancel
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_ButtonTitle_Cancel; }
                return this.ENG_ButtonTitle_Cancel;
            }
        }

        /// <summary>ウインド説明</summary>
        private string JP_WindowDescription = "ユーザーデータの移行を開始します。\nよろしいですか？";
        private string ENG_WindowDescription = "Start migrate User-Data.\nAre you sure you?";
        private string _WindowDescription = "";
        /// <summary>
        /// Unlike the button labels, the description is picked once in the constructor from
        /// App.Lang and stored, so it doesn't follow later language changes.
        /// </summary>
        public string WindowDescription
        {
            get { return this._WindowDescription; }
            set
            {
                this._WindowDescription = value;
                this.NotifyPropertyChanged(nameof(this.WindowDescription));
            }
        }
        #endregion

        /// <summary>コンストラクタ</summary>
        /// <param name="_title"></param>
        public OKCancelMsgDlg(string _title)
        {
            // InitializeComponent runs outside the try, so a XAML load failure reaches the caller,
            // while errors in the setup below are only logged.
            InitializeComponent();
            try
            {
                this.WindowTitle = _title;
                if (App.Lang == PassageDrive.Language.Japanese)
                {
                    this.WindowDescription = this.JP_WindowDescription;
                }
                else
                {
                    this.WindowDescription = this.ENG_WindowDescription;
                }
                // Bindings in the XAML resolve against this instance's properties.
                this.DataContext = this;
                this.ButtonCommand = new DelegateCommand<string>(ButtonClick, CanProcessing);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>PropertyChangedイベントハンドラ</summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the event delegate to a local before invoking it, and does nothing when no
        /// handler is attached.
        /// </summary>
        protected virtual void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged == null) return;
            // スレッドセーフのために変数に格納
            var handler = PropertyChanged;
            handler(this, new PropertyChangedEventArgs(name));
        }

        #region Event Handler
        /// <summary>マウス左ボタン</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WindowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // ウィンドウが最大化状態なら解除する
                if (this.WindowState == WindowState.Maximized)
                {
                    // When the window is maximized, it is moved to the top-left and sized to
                    // MaxWidth and MaxHeight, or to the work area's size when a maximum is
                    // unbounded. It is then set to Normal before DragMove.
                    this.Left = 0;
                    this.Top = 0;
                    if (this.MaxWidth == Double.PositiveInfinity)
                    {
                        Rect rc = SystemParameters.WorkArea;
                        this.Width = rc.Width;
                    }
                    else
                    {
                        this.Width = this.MaxWidth;
                    }
                    if (this.MaxHeight == Double.PositiveInfinity)
                    {
                        Rect rc = SystemParameters.WorkArea;
                        this.Height = rc.Height;
                    }
                    else
                    {
                        this.Height = this.MaxHeight;
                    }
                    this.WindowState = WindowState.Normal;
                }
                // DragMove throws InvalidOperationException if the left button isn't down; the
                // catch only logs it.
                this.DragMove();
            }
            catch (Exception ex) { Log.Write(LogLevels.DeepDebug, ex.ToString()); }
        }

        /// <summary>Control-Button</summary>
        private bool InHandler
        {
            get
            {
                return _InHandler;
            }
            set
            {
                // Each set queues InvalidateRequerySuggested so the command re-evaluates
                // CanProcessing, then blocks the calling thread for 50 ms.
                _InHandler = value;
                Dispatcher.BeginInvoke(new Action(() => CommandManager.InvalidateRequerySuggested()));
                Task.Delay(50).Wait();
            }
        }
        bool _InHandler;

        /// <summary>Control</summary>
        /// <returns></returns>
        private bool CanProcessing()
        {
            return !(this.InHandler);
        }

        /// <summary>Control-Button</summary>
        /// <param name="_param"></param>
        public async void ButtonClick(string _param)
        {
            bool closedlg = false;
            // Disables the command until the dispatched action below clears the flag, so repeated
            // presses are ignored.
            this.InHandler = true;
            // Runs on the window's dispatcher thread, and the method awaits the resulting
            // operation.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The comparison ignores case, so "ok" or "Ok" also confirms.
                if (string.Compare(_param, "OK", true) == 0)
                {
                    this.DialogResult = true;
                    closedlg = true;
                }
                else if (string.Compare(_param, "CANCEL", true) == 0)
                {
                    this.DialogResult = false;
                    closedlg = true;
                }
                // Cleared on every path, including an unrecognised parameter that neither sets
                // DialogResult nor closes the window.
                this.InHandler = false;
                if (closedlg) { Close(); }
            }));
        }
        #endregion

        #region Form Event Process
        /// <summary>Form Load-Event</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>Form Closing-Event</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, EventArgs e)
        {
        }
        #endregion
    }
}
