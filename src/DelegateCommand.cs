/*
 * Wraps an action and a predicate as a WPF ICommand. Execute hands the action to the thread pool
 * and returns at once, so the action runs off the UI thread and the caller never sees its
 * exceptions. CanExecute ignores its parameter and only asks the predicate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    /// <summary>パラメーターあり：実行可能かの判定付き</summary>
    /// <typeparam name="T">パラメータの型</typeparam>
    public class DelegateCommand<T> : System.Windows.Input.ICommand {
        public const int DelayTime = 50;

        private readonly Action<T> _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>通常生成子：判定処理無し（常に実行可能）</summary>
        /// <param name="execute">実行するロジック</param>
        public DelegateCommand(Action<T> execute) : this(execute, () => { return true; }) {
        }

        /// <summary>コンストラクタ</summary>
        /// <param name="execute">実行するロジック</param>
        public DelegateCommand(Action<T> execute, Func<bool> canExecute) {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged {
            // Handlers are hooked straight to CommandManager.RequerySuggested, so WPF re-checks
            // CanExecute on its own; this class never raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter) {
            //コマンドが押されたタイミングで実行する
            Task.Run(() => {
                // The cast fails inside the task if the parameter isn't a T, or if it is null and
                // T is a value type.
                _execute((T)parameter);
            });
        }

        public bool CanExecute(object parameter) {
            //実行可能ならそのまま返す
            return _canExecute();
        }
    }
}
