/*
 * A WPF dialog that lets the user pick an existing subfolder of a workspace root as the folder of
 * a new workspace, and checks that choice before accepting it. The constructor gathers the
 * account's workspace display names and folder names, fills FolderList from the root's
 * subdirectories and selects the first one. Selecting a folder fills ITEM_FolderName, which in
 * turn fills ITEM_DisplayName. The buttons run ButtonClick through ButtonCommand, which is
 * disabled while InHandler is set. On OK, CheckParameters validates the input and creates any
 * missing user shell folders inside the chosen folder, and only a zero result sets DialogResult to
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Interop;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// WSCreateDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class WSCreateDlg : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The account whose Workspaces supply the display names and folder names that a new
        /// workspace must not reuse.
        /// </summary>
        private IRemoteStorageAccount ODAccount;


        public ICommand ButtonCommand { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property so bound controls re-read it; does nothing
        /// when no handler is attached.
        /// </summary>
        protected virtual void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// Root folder whose subdirectories fill FolderList; CheckParameters joins it and the
        /// chosen folder name with a backslash.
        /// </summary>
        private string wsroot = "";
        private string _WindowTitle = "";
        public string WindowTitle { get { return _WindowTitle; } set { _WindowTitle = value; NotifyPropertyChanged("WindowTitle"); } }
        private string JP_ButtonTitle_OK = "O K";
        private string JP_ButtonTitle_Cancel = "キャンセル";
        private string JP_WindowDescription = "ワークスペース情報の入力";
        private string JP_ITEM_Title_DisplayName = "ワークスペース名（50文字以内）";
        private string JP_ITEM_Title_Description = "ワークスペースの説明（500文字以内）";
        private string JP_ITEM_Title_FolderName = "ワークスペース・フォルダー名";

        private string JP_MSG_WARNING_EmptyParameters = "ワークスペース名及びワークスペース・フォルダー名は必須です。";
        private string JP_MSG_WARNING_ExistDisplayName = "同名のワークスペース名が存在しています。";
        private string JP_MSG_WARNING_ExistFolder = "同名のフォルダーが存在します。\r\nパス[@PASS@]";

        private string _ITEM_DisplayName = "";
        private string _ITEM_Description = "";
        private string _ITEM_FolderName = "";
        /// <summary>
        /// Each label and message getter returns the Japanese text when App.Lang is Japanese and
        /// the English text for any other language; none of them raise PropertyChanged.
        /// </summary>
        public string ButtonTitle_OK
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_ButtonTitle_OK; else return ENG_ButtonTitle_OK; }
        }
        public string ButtonTitle_Cancel
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_ButtonTitle_Cancel; else return ENG_ButtonTitle_Cancel; }
        }
        public string WindowDescription { get { if (App.Lang == PassageDrive.Language.Japanese) return JP_WindowDescription; else return ENG_WindowDescription; } }
        public string ITEM_Title_DisplayName
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_ITEM_Title_DisplayName; else return ENG_ITEM_Title_DisplayName; }
        }
        public string ITEM_Title_Description
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_ITEM_Title_Description; else return ENG_ITEM_Title_Description; }
        }
        public string ITEM_Title_FolderName
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_ITEM_Title_FolderName; else return ENG_ITEM_Title_FolderName; }
        }

        public string MSG_WARNING_EmptyParameters
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_MSG_WARNING_EmptyParameters; else return ENG_MSG_WARNING_EmptyParameters; }
        }
        public string MSG_WARNING_ExistDisplayName
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_MSG_WARNING_ExistDisplayName; else return ENG_MSG_WARNING_ExistDisplayName; }
        }
        public string MSG_WARNING_ExistFolder
        {
            get { if (App.Lang == PassageDrive.Language.Japanese) return JP_MSG_WARNING_ExistFolder; else return ENG_MSG_WARNING_ExistFolder; }
        }
        public string ITEM_DisplayName { get { return _ITEM_DisplayName; } set { _ITEM_DisplayName = value; NotifyPropertyChanged("ITEM_DisplayName"); } }
        public string ITEM_Description { get { return _ITEM_Description; } set { _ITEM_Description = value; NotifyPropertyChanged("ITEM_Description"); } }
        /// <summary>
        /// Setting the folder name also overwrites the display name with the part before the first
        /// hyphen: "Sales-A" gives "Sales", while "Sales" or "-x" (hyphen at index 0) give the
        /// whole value. A null value would throw at IndexOf, and SelectedFolder passes an empty
        /// string rather than null.
        /// </summary>
        public string ITEM_FolderName { get { return _ITEM_FolderName; } set { _ITEM_FolderName = value; NotifyPropertyChanged("ITEM_FolderName"); if (value.IndexOf("-") > 0) ITEM_DisplayName = value.Substring(0, value.IndexOf("-")); else ITEM_DisplayName = value; } }

        private ObservableCollection<FolderListItemData> _FolderList = new ObservableCollection<FolderListItemData>();
        public ObservableCollection<FolderListItemData> FolderList { get { return _FolderList; } set { _FolderList = value; NotifyPropertyChanged("FolderList"); } }
        private FolderListItemData _FolderName;
        public FolderListItemData FolderName { get { return _FolderName; } set { _FolderName = value; NotifyPropertyChanged("FolderName"); } }
        private FolderListItemData _SelectedFolder;
        /// <summary>
        /// Choosing an item pushes its Name into ITEM_FolderName and, through that setter, into
        /// ITEM_DisplayName; clearing the selection sets both to empty strings.
        /// </summary>
        public FolderListItemData SelectedFolder { get { return _SelectedFolder; } set { _SelectedFolder = value; NotifyPropertyChanged("SelectedFolder"); if (value != null) ITEM_FolderName = value.Name; else ITEM_FolderName = ""; } }

        /// <summary>
        /// ワークスペース・フォルダー内に作成するユーザーフォルダー名の一覧
        /// </summary>
        public string[] UserShellFolders = { "Downloads", "SavedGames", "Contacts", "Desktop", "Favorites", "Music", "Pictures", "Videos", "Documents" };
        private string ENG_ButtonTitle_OK = "OK";
        private string ENG_ButtonTitle_Cancel = "Cancel";
        private string ENG_WindowDescription = "Create Workspace";
        private string ENG_ITEM_Title_DisplayName = "Workspace name (within 50 characters)";
        private string ENG_ITEM_Title_Description = "Workspace information (within 500 characters)";
        private string ENG_ITEM_Title_FolderName = "Workspace folder name";
        private string ENG_MSG_WARNING_EmptyParameters = "Workspace name and folder name are must.";
        private string ENG_MSG_WARNING_ExistDisplayName = "There is already a Workspace with the same name.";
        private string ENG_MSG_WARNING_ExistFolder = "There is already a Workspace folder with the same name.\r\nパス[@PASS@]";

        /// <summary>
        /// The name lists are read from _ODAccount before the folder list is built; any exception
        /// is logged and swallowed, leaving the dialog with whatever had been set before the
        /// failure.
        /// </summary>
        public WSCreateDlg(string _title, string _wsroot, IRemoteStorageAccount _ODAccount)
        {
            InitializeComponent();
            try
            {
                WindowTitle = _title;
                wsroot = _wsroot;
                ODAccount = _ODAccount;
                GetWorkspaceNames();
                GetWorkspaceFolderNames();
                this.DataContext = this;

                //OK/キャンセルボタン
                ButtonCommand = new DelegateCommand<string>(this.ButtonClick, this.CanProcessing);

                FolderList.Clear();
                // When the root is missing, a single placeholder item holding a message text is
                // listed and selected, so that text becomes both the folder name and the display
                // name; CheckParameters then rejects it at the root existence check unless an
                // earlier check fails first.
                if (!Directory.Exists(wsroot) )
				{
                    FolderListItemData fd = new FolderListItemData();
                    fd.Name = "Passage Driveフォルダーが存在しません。";
                    FolderList.Add(fd);
                    FolderName = fd;
                    SelectedFolder = fd;
				}
                else
				{
                    DirectoryInfo di = new DirectoryInfo(wsroot);
                    foreach (var dir in di.GetDirectories())
                    {
                        FolderListItemData fd = new FolderListItemData();
                        fd.Name = dir.Name;
                        FolderList.Add(fd);
                    }
                    // Only the first directory is preselected, and only when its name is
                    // non-empty.
                    if (FolderList.Count > 0 && FolderList[0] != null && FolderList[0].Name != null && FolderList[0].Name != "")
                        SelectedFolder = FolderList[0];

                    // A root with no subdirectories gets a placeholder item selected the same way;
                    // its text then normally fails the folder existence check in CheckParameters.
                    if (FolderList.Count < 1)
                    {
                        FolderList.Clear();
                        FolderListItemData fd = new FolderListItemData();
                        fd.Name = "フォルダーが存在しません。";
                        FolderList.Add(fd);
                        FolderName = fd;
                        SelectedFolder = fd;
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// 入力ウィンドウをドラッグして移動できるようにします。
        /// </summary>
        private void WindowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Dragging a maximized window first restores it: it is moved to the top-left
                // corner and sized to MaxWidth and MaxHeight, or to the work area when those are
                // unbounded (PositiveInfinity), and then switched to Normal so DragMove can move
                // it.
                if (WindowState == WindowState.Maximized)
                {
                    Left = 0;
                    Top = 0;
                    if (MaxWidth == double.PositiveInfinity)
                    {
                        System.Windows.Rect r = SystemParameters.WorkArea;
                        Width = r.Width;
                    }
                    else
                    {
                        Width = MaxWidth;
                    }
                    if (MaxHeight == double.PositiveInfinity)
                    {
                        System.Windows.Rect r = SystemParameters.WorkArea;
                        Height = r.Height;
                    }
                    else
                    {
                        Height = MaxHeight;
                    }
                    WindowState = WindowState.Normal;
                }

                // DragMove throws InvalidOperationException unless the left mouse button is down;
                // that and any other failure are only logged.
                this.DragMove();
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }
        /// <summary>
        /// ボタン処理中のときはtrueになります。
        /// </summary>
        private bool _InHandler = false;
        /// <summary>
        /// Every assignment queues CommandManager.InvalidateRequerySuggested on the dispatcher so
        /// commands re-query CanProcessing, then blocks the calling thread for 50 ms. BeginInvoke
        /// only queues the call, so the requery runs later on the dispatcher, not before the setter
        /// returns.
        /// </summary>
        private bool InHandler
        {
            get
            {
                return _InHandler;
            }
            set
            {
                this._InHandler = value;
                this.Dispatcher.BeginInvoke(new Action(() => {
                    CommandManager.InvalidateRequerySuggested();
                }));
                Task.Delay(50).Wait();
            }
        }
        /// <summary>
        /// Can-execute check of ButtonCommand: the buttons are enabled only while no click is being
        /// handled.
        /// </summary>
        private bool CanProcessing()
        {
            return (InHandler == false);
        }

        /// <summary>
        /// The parameter is matched case-insensitively: "OK" accepts only when CheckParameters
        /// returns 0 and otherwise keeps the dialog open, and "CANCEL" sets DialogResult to false.
        /// Any other value leaves cancel false, so the window closes without a DialogResult being
        /// set. InHandler is cleared before closing, so the buttons are enabled again after a
        /// failed validation.
        /// </summary>
        public async void ButtonClick(string _param)
        {
            bool cancel = false;
            InHandler = true;

            // The work is queued on the window's dispatcher and awaited; the cancel flag captured
            // by the lambda carries the validation outcome to the Close decision.
            await this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (string.Compare(_param, "OK", true) == 0)
                {
                    if (CheckParameters() == 0)
                        this.DialogResult = true;
                    else
                        cancel = true;
                }
                else
                    if (string.Compare(_param, "CANCEL", true) == 0)
                    this.DialogResult = false;

                InHandler = false;

                if (!cancel)
                    Close();

            }));
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Display names of the account's existing workspaces, compared case-insensitively against
        /// ITEM_DisplayName.
        /// </summary>
        private List<string> wsnames;
        /// <summary>
        /// Folder names already used by the account's workspaces, compared case-insensitively
        /// against ITEM_FolderName.
        /// </summary>
        private List<string> wsfnames;

        /// <summary>
        /// Rebuilds wsnames from ODAccount.Workspaces, skipping null names; if reading the account
        /// throws, the list keeps only the names added before the failure and the error is only
        /// logged.
        /// </summary>
        private void GetWorkspaceNames()
        {
            try
            {
                wsnames = new List<string>();
                foreach (var item in ODAccount.Workspaces)
                {
                    if (item.DisplayName != null)
                        wsnames.Add(item.DisplayName);
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds wsfnames the same way from each workspace's FolderName, skipping nulls; a
        /// failure is logged and leaves the names gathered so far.
        /// </summary>
        private void GetWorkspaceFolderNames()
        {
            try
            {
                wsfnames = new List<string>();
                foreach (var item in ODAccount.Workspaces)
                {
                    if (item.FolderName != null)
                        wsfnames.Add(item.FolderName);
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
            }
        }

        /// <summary>
        /// Returns 0 when the input is accepted, 1 for an empty name, 2 for a display name or
        /// folder already in use, 3 for a missing root or folder, 4 when creating shell folders
        /// fails and 10000 for any other exception. Each check runs only while status is still 0,
        /// so at most one failure message is shown.
        /// </summary>
        private int CheckParameters()
        {
            int status = 0;
            try
            {
                if (ITEM_DisplayName.Length <= 0 || ITEM_FolderName.Length <= 0)
                {
                    status = 1;
                    MessageBox.Show(MSG_WARNING_EmptyParameters, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                if (status == 0)
                {
                    // The match ignores case, so "sales" collides with an existing "Sales".
                    var res = (from a in wsnames where string.Compare(a, ITEM_DisplayName, true) == 0 select a).FirstOrDefault();
                    if (res != null)
                    {
                        status = 2;
                        MessageBox.Show(MSG_WARNING_ExistDisplayName, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                if (status == 0)
                {
                    var res = (from a in wsfnames where string.Compare(a, ITEM_FolderName, true) == 0 select a).FirstOrDefault();
                    if (res != null)
                    {
                        status = 2;
                        MessageBox.Show("選択したフォルダーは別のワークスペースで利用されています。", WindowTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                if (status == 0)
                {
                    // For example, root C:\WS and folder "Sales" give C:\WS\Sales.
                    string path = wsroot + "\\" + ITEM_FolderName;

                    if (!Directory.Exists(wsroot))
                    {
                        status = 3;
                        MessageBox.Show("PassageDriveフォルダーが存在しません。", WindowTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    if (!Directory.Exists(path))
                    {
                        status = 3;
                        MessageBox.Show("指定したフォルダーは存在しません。", WindowTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        string lst = "";
                        try
                        {
                            // Each of the nine names that is missing under the chosen folder is
                            // created and recorded; existing folders are left alone, so pressing
                            // OK again only creates what is still missing.
                            foreach (string f in UserShellFolders)
                            {
                                string fp = path + "\\" + f;
                                if (!Directory.Exists(fp))
                                {
                                    Directory.CreateDirectory(fp);
                                    lst += f + "\n";
                                }
                            }
                            // The created folders are reported once, after the loop; when nothing
                            // was created no message appears.
                            if (lst != "")
                            {
                                lst = "次のフォルダを作成しました。\n" + lst;
                                MessageBox.Show(lst, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here keeps the folders created before it and returns 4
                            // without a message box, so the dialog stays open with no explanation
                            // shown.
                            Log.Write(LogLevels.DeepDebug, ex.ToString());
                            status = 4;
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                Log.Write(LogLevels.DeepDebug, ex.ToString());
                // Any unexpected exception yields 10000, which ButtonClick treats like any other
                // non-zero result and keeps the dialog open.
                status = 10000;
            }
            return status;
        }
    }
    /// <summary>
    /// フォルダー一覧に表示する項目データです。
    /// </summary>
    public class FolderListItemData
    {
        /// <summary>
        /// 一覧に表示するフォルダーの名前です。
        /// </summary>
        public string Name { get; set; }
    }
}
