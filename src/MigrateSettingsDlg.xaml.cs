/*
 * Shows a modal settings dialog in which the user picks three migration behaviours: what to do on
 * an error, what to do when a same-named file exists, and what to do after completion.
 * SetInitValues fills three observable lists with labelled choices in the language App.Lang
 * selects, and the XAML binds to them because DataContext is the dialog itself. A bound command
 * passes a string parameter to ButtonClick. On OK with every selection made, ButtonClick copies
 * each chosen Value into the public behavior fields and sets DialogResult to true. Callers read
 * behaviorError, behaviorOverwrite and behaviorCompletion after the dialog returns, where -1 means
 * never set.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    using System;
    using System.Windows;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Threading.Tasks;
    using System.Diagnostics;

    /// <summary>
    /// MigrateSettingsDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class MigrateSettingsDlg : Window, INotifyPropertyChanged
    {
        #region ICommand

        /// <summary>
        /// Created in the constructor with ButtonClick as the action and CanProcessing as the
        /// enable check; the parameter string decides which button was pressed, "OK" or "CANCEL",
        /// compared without regard to case.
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
        /// Reads App.Lang on every get, so the label follows whichever language is current when the
        /// binding reads it; here both language strings are the same.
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

        // ウインド説明
        public string WindowDescription
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_WindowDescription; }
                return this.ENG_WindowDescription;
            }
        }
        private string JP_WindowDescription = "移行処理のシステム設定";
        private string ENG_WindowDescription = "Migration process System settings";

        // 移行時エラーについて
        public string ITitle_MigrateError
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_ITitle_MigrateError; }
                return this.ENG_ITitle_MigrateError;
            }
        }
        /// <summary>
        /// The list is filled once in SetInitValues by adding entries, so the bindings see this
        /// same collection instance unless List_MigrateError is reassigned.
        /// </summary>
        private ObservableCollection<ChoiceMigrateError> _List_MigrateError = new ObservableCollection<ChoiceMigrateError>();
        private ChoiceMigrateError _Selected_MigrateError;
        /// <summary>
        /// ButtonClick treats a null selection here as not chosen and shows MSG_RequiredAllSetting
        /// instead of closing.
        /// </summary>
        public ChoiceMigrateError Selected_MigrateError
        {
            get { return this._Selected_MigrateError; }
            set
            {
                this._Selected_MigrateError = value;
                this.NotifyPropertyChanged(nameof(this.Selected_MigrateError));
            }
        }
        public ObservableCollection<ChoiceMigrateError> List_MigrateError
        {
            get { return _List_MigrateError; }
            set { _List_MigrateError = value; NotifyPropertyChanged(nameof(this.List_MigrateError)); }
        }
        private string JP_ITitle_MigrateError = "移行中にエラーが発生したらどうしますか";
        private string JP_IValue_MigrateError0 = "移行処理を中断する";
        private string JP_IValue_MigrateError1 = "移行処理を継続する";
        /// <summary>
        /// Result for callers: stays -1 until OK succeeds, then holds 0 (abort) or 1 (continue),
        /// copied from the selected choice's Value.
        /// </summary>
        public int behaviorError = -1;
        private string ENG_ITitle_MigrateError = "What if I get an error during migration";
        private string ENG_IValue_MigrateError0 = "Abort the migration";
        private string ENG_IValue_MigrateError1 = "Continue the migration";

        // 同名のファイルが存在したらどうしますか
        public string ITitle_OverWrite
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_ITitle_OverWrite; }
                return this.ENG_ITitle_OverWrite;
            }
        }
        private ObservableCollection<ChoiceOverWrite> _List_OverWrite = new ObservableCollection<ChoiceOverWrite>();
        private ChoiceOverWrite _Selected_OverWrite;
        public ChoiceOverWrite Selected_OverWrite
        {
            get { return this._Selected_OverWrite; }
            set
            {
                this._Selected_OverWrite = value;
                this.NotifyPropertyChanged(nameof(this.Selected_OverWrite));
            }
        }
        public ObservableCollection<ChoiceOverWrite> List_OverWrite
        {
            get { return _List_OverWrite; }
            set { _List_OverWrite = value; NotifyPropertyChanged(nameof(this.List_OverWrite)); }
        }
        private string JP_ITitle_OverWrite = "同名のファイルが存在したらどうしますか";
        private string JP_IValue_OverWrite0 = "ファイルを置き換えない";
        private string JP_IValue_OverWrite1 = "ファイルを置き換える";
        private string JP_IValue_OverWrite2 = "ダイアログにて選択";
        /// <summary>
        /// Result for callers: -1 until OK succeeds, then 0 (don't replace), 1 (replace) or 2
        /// (choose in a dialog).
        /// </summary>
        public int behaviorOverwrite = -1;
        private string ENG_ITitle_OverWrite = "What if the file with the same name exists";
        private string ENG_IValue_OverWrite0 = "Not replace the file";
        private string ENG_IValue_OverWrite1 = "Recplace the file";
        private string ENG_IValue_OverWrite2 = "Select in dialog";


        // 移行が完了したらどうしますか
        public string ITitle_Completion
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese) { return this.JP_ITitle_Completion; }
                return this.ENG_ITitle_Completion;
            }
        }
        private ObservableCollection<ChoiceCompletion> _List_Completion = new ObservableCollection<ChoiceCompletion>();
        private ChoiceCompletion _Selected_Completion;
        public ChoiceCompletion Selected_Completion
        {
            get { return this._Selected_Completion; }
            set
            {
                this._Selected_Completion = value;
                this.NotifyPropertyChanged(nameof(this.Selected_Completion));
            }
        }
        public ObservableCollection<ChoiceCompletion> List_Completion
        {
            get { return _List_Completion; }
            set { _List_Completion = value; NotifyPropertyChanged(nameof(this.List_Completion)); }
        }
        private string JP_ITitle_Completion = "移行が完了したらどうしますか";
        private string JP_IValue_Completion0 = "移行元ユーザーデータを削除しない";
        private string JP_IValue_Completion1 = "移行元ユーザーデータを削除する";
        /// <summary>
        /// Result for callers: -1 until OK succeeds, then 0 (keep the source user data) or 1
        /// (delete it).
        /// </summary>
        public int behaviorCompletion = -1;
        private string ENG_ITitle_Completion = "What do you do when migration is complete";
        private string ENG_IValue_Completion0 = "Not delete migrate source User-Data";
        private string ENG_IValue_Completion1 = "Delete migrate source User-Data";

        // 必須項目が設定されていない
        private string JP_MSG_RequiredAllSetting = "未設定の項目があります。";
        private string ENG_MSG_RequiredAllSetting = "There are unset items.";
        /// <summary>
        /// Shown by ButtonClick when any of the three selections is still null.
        /// </summary>
        public string MSG_RequiredAllSetting
        {
            get
            {
                if (App.Lang == PassageDrive.Language.Japanese)
                    return this.JP_MSG_RequiredAllSetting;
                else
                    return this.ENG_MSG_RequiredAllSetting;
            }
        }

        #endregion

        /// <summary>コンストラクタ</summary>
        /// <param name="_title"></param>
        public MigrateSettingsDlg(string _title)
        {
            // InitializeComponent runs outside the try, so a XAML load failure reaches the caller,
            // while failures in the setup below are only logged and leave the dialog partly
            // initialised.
            InitializeComponent();
            try
            {
                this.WindowTitle = _title;
                // The dialog is its own binding source, so the XAML's bindings resolve against the
                // properties declared in this class.
                this.DataContext = this;
                this.ButtonCommand = new DelegateCommand<string>(ButtonClick, CanProcessing);
                // Fills the three choice lists and preselects only the error-handling choice.
                this.SetInitValues();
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
                    // To leave the maximized state, the window is moved to the top-left corner and
                    // sized to MaxWidth and MaxHeight, or to the work area's width or height when
                    // that maximum is unbounded (PositiveInfinity). It is then switched to Normal
                    // so DragMove can move it.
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
                // DragMove throws InvalidOperationException when the left mouse button isn't
                // pressed; the catch only logs it.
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
            // Each set queues InvalidateRequerySuggested on the dispatcher so the command re-asks
            // CanProcessing and the buttons enable or disable, then blocks the calling thread for
            // 50 ms.
            set
            {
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
            // The command is enabled only while no ButtonClick is in progress.
            return !(this.InHandler);
        }

        /// <summary>Control-Button</summary>
        /// <param name="_param"></param>
        public async void ButtonClick(string _param)
        {
            bool closedlg = false;
            // Marks a click as in progress, so CanProcessing returns false and further presses are
            // ignored until the flag is cleared inside the dispatched action.
            this.InHandler = true;
            // The decision runs as a dispatcher operation on the window's thread; awaiting it
            // returns control to the caller until the operation completes.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.Compare(_param, "OK", true) == 0)
                {
                    // All three selections must be non-null. SetInitValues preselects only the
                    // error choice, so the user must pick the overwrite and completion choices
                    // before OK can succeed.
                    if ((this.Selected_MigrateError != null) && (this.Selected_OverWrite != null) && (this.Selected_Completion != null))
                    {
                        this.behaviorError = this.Selected_MigrateError.Value;
                        this.behaviorOverwrite = this.Selected_OverWrite.Value;
                        this.behaviorCompletion = this.Selected_Completion.Value;
                        // Every Value created in SetInitValues is 0 or greater, so for those
                        // entries this check passes and the dialog closes with true.
                        if ((this.behaviorError >= 0) && (this.behaviorOverwrite >= 0) && (this.behaviorCompletion >= 0))
                        {
                            this.DialogResult = true;
                            closedlg = true;
                        }
                    }
                    else
                    {
                        MessageBox.Show(this.MSG_RequiredAllSetting, this.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else if (string.Compare(_param, "CANCEL", true) == 0)
                {
                    // Cancel leaves the behavior fields unchanged.
                    this.DialogResult = false;
                    closedlg = true;
                }
                // The flag is cleared on every path, including an unrecognised parameter or a
                // failed OK check, so the buttons become usable again.
                this.InHandler = false;
                // Close runs only after DialogResult has been set, so the result is in place when
                // the window closes.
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

        /// <summary>初期処理</summary>
        private void SetInitValues()
        {
            try
            {
                // Labels are chosen once here from App.Lang; a later language change doesn't
                // relabel entries already in the lists.
                if (App.Lang == PassageDrive.Language.Japanese)
                {
                    ChoiceMigrateError choiceerrormigrate0 = new ChoiceMigrateError(this.JP_IValue_MigrateError0, 0);
                    this.List_MigrateError.Add(choiceerrormigrate0);
                    ChoiceMigrateError choiceerrormigrate1 = new ChoiceMigrateError(this.JP_IValue_MigrateError1, 1);
                    this.List_MigrateError.Add(choiceerrormigrate1);
                    // Index 1 preselects "continue the migration"; the overwrite and completion
                    // lists get no default selection.
                    this.Selected_MigrateError = this.List_MigrateError[1];

                    // Each Value equals the entry's position in its list and is the code read back
                    // through the matching behavior field.
                    ChoiceOverWrite choiceoverwrite0 = new ChoiceOverWrite(this.JP_IValue_OverWrite0, 0);
                    this.List_OverWrite.Add(choiceoverwrite0);
                    ChoiceOverWrite choiceoverwrite1 = new ChoiceOverWrite(this.JP_IValue_OverWrite1, 1);
                    this.List_OverWrite.Add(choiceoverwrite1);
                    ChoiceOverWrite choiceoverwrite2 = new ChoiceOverWrite(this.JP_IValue_OverWrite2, 2);
                    this.List_OverWrite.Add(choiceoverwrite2);

                    ChoiceCompletion choicecompletion0 = new ChoiceCompletion(this.JP_IValue_Completion0, 0);
                    this.List_Completion.Add(choicecompletion0);
                    ChoiceCompletion choicecompletion1 = new ChoiceCompletion(this.JP_IValue_Completion1, 1);
                    this.List_Completion.Add(choicecompletion1);
                }
                else
                {
                    ChoiceMigrateError choiceerrormigrate0 = new ChoiceMigrateError(this.ENG_IValue_MigrateError0, 0);
                    this.List_MigrateError.Add(choiceerrormigrate0);
                    ChoiceMigrateError choiceerrormigrate1 = new ChoiceMigrateError(this.ENG_IValue_MigrateError1, 1);
                    this.List_MigrateError.Add(choiceerrormigrate1);
                    this.Selected_MigrateError = this.List_MigrateError[1];

                    ChoiceOverWrite choiceoverwrite0 = new ChoiceOverWrite(this.ENG_IValue_OverWrite0, 0);
                    this.List_OverWrite.Add(choiceoverwrite0);
                    ChoiceOverWrite choiceoverwrite1 = new ChoiceOverWrite(this.ENG_IValue_OverWrite1, 1);
                    this.List_OverWrite.Add(choiceoverwrite1);
                    ChoiceOverWrite choiceoverwrite2 = new ChoiceOverWrite(this.ENG_IValue_OverWrite2, 2);
                    this.List_OverWrite.Add(choiceoverwrite2);

                    ChoiceCompletion choicecompletion0 = new ChoiceCompletion(this.ENG_IValue_Completion0, 0);
                    this.List_Completion.Add(choicecompletion0);
                    ChoiceCompletion choicecompletion1 = new ChoiceCompletion(this.ENG_IValue_Completion1, 1);
                    this.List_Completion.Add(choicecompletion1);
                }
            }
            catch (Exception ex) { Log.Write(LogLevels.DeepDebug, ex.ToString()); }
        }
    }

    // ComboBoxItem
    public class ChoiceMigrateError
    {
        public string Name { get; set; } = "";
        public int Value { get; set; } = -1;

        /// <summary>
        /// Name is the label shown in the list, and Value is the code that ButtonClick copies into
        /// behaviorError.
        /// </summary>
        public ChoiceMigrateError(string _name, int _value)
        {
            try
            {
                this.Name = _name;
                this.Value = _value;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }
    }
    /// <summary>
    /// Same shape as ChoiceMigrateError; its Value is copied into behaviorOverwrite.
    /// </summary>
    public class ChoiceOverWrite
    {
        public string Name { get; set; } = "";
        public int Value { get; set; } = -1;

        public ChoiceOverWrite(string _name, int _value)
        {
            try
            {
                this.Name = _name;
                this.Value = _value;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }
    }
    /// <summary>
    /// Same shape again; its Value is copied into behaviorCompletion.
    /// </summary>
    public class ChoiceCompletion
    {
        public string Name { get; set; } = "";
        public int Value { get; set; } = -1;

        public ChoiceCompletion(string _name, int _value)
        {
            try
            {
                this.Name = _name;
                this.Value = _value;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }
    }
}
