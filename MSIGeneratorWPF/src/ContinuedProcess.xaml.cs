/*
 * Shows a three-way prompt whose result is true for continue, false for restart and null for
 * cancel. Each button handler, and GoDefault for keyboard use, passes that result to
 * FinilizeWindowProcessing, which stops the data context's timer, sets the result and closes the
 * window. When the StackPanel loads, it creates the ContinuedProcessWrapper data context and gives
 * it a reference to this window.
 */
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF {
    public partial class ContinuedProcess {
        /// <summary>
        /// Set once a result is chosen, so GoDefault does nothing after that; reset to false on
        /// load.
        /// </summary>
        private bool _isDone;

        /// <summary>
        /// Конструктор окна.
        /// Инициализирует компоненты интерфейса.
        /// </summary>
        public ContinuedProcess() {
            InitializeComponent();
        }

        /// <summary>
        /// dialogResult
        /// </summary>
        public bool? ReturnValue { get; set; }

        /// <summary>
        /// Продолжить текущий процесс
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e) {
            FinilizeWindowProcessing(true);
        }

        /// <summary>
        /// Начать процесс заново
        /// </summary>
        private void btnReStart_Click(object sender, RoutedEventArgs e) {
            FinilizeWindowProcessing(false);
        }

        /// <summary>
        /// Отмена
        /// </summary>
        private void btnCancel_Click(object senser, RoutedEventArgs e) {
            FinilizeWindowProcessing(null);
        }

        /// <summary>
        /// Shared exit path for all three outcomes. The timer is stopped before the window closes,
        /// and ReturnValue holds the same result as DialogResult.
        /// </summary>
        private void FinilizeWindowProcessing(bool? returnResult) {
            _isDone = true;
            var wrapper = DataContext as ContinuedProcessWrapper;
            // The as-cast yields null when DataContext is unset or of another type, and stopping
            // the timer is then skipped.
            if (wrapper != null) wrapper.StopTimer();
            DialogResult = returnResult;
            ReturnValue = returnResult;
            Close();
        }

        /// <summary>
        /// По Enter или Esc
        /// </summary>
        public void GoDefault() {
            if (_isDone) {
                return;
            }

            // With no default button, the focused button decides; if none has focus, nothing
            // happens.
            if (!btnContinue.IsDefault && !btnReStart.IsDefault && !btnCancel.IsDefault) {
                // кнопки созданы без Default
                if (btnContinue.IsFocused) {
                    btnContinue_Click(null, null);
                }
                else if (btnReStart.IsFocused) {
                    btnReStart_Click(null, null);
                }
                else if (btnCancel.IsFocused) {
                    btnCancel_Click(null, null);
                }
            }
            else {
                // достаточно одной кнопки с Default
                if (btnReStart.IsDefault) {
                    btnReStart_Click(null, null);
                }
                else if (btnContinue.IsDefault) {
                    btnContinue_Click(null, null);
                }
                else if (btnCancel.IsDefault) {
                    btnCancel_Click(null, null);
                }
            }
        }

        /// <summary>
        /// При загрузке создаёт контекст данных окна.
        /// </summary>
        private void StackPanel_Loaded(object sender, RoutedEventArgs e) {
            DataContext = new ContinuedProcessWrapper();
            _isDone = false;
            var context = DataContext as ContinuedProcessWrapper;
            // Gives the wrapper a reference back to this window.
            context.CurrentWindow = this;
        }
    }
}
