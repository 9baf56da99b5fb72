/*
 * Shows alert windows whose text, buttons and icon come from an AlertBoxViewModel set as the
 * DataContext. The modal entry points give the view model the window's Close as its close action
 * and no callback, block in ShowDialog, and then read the view model's Result. ShowAlert instead
 * gives a callback that closes the window and forwards the result, and it returns at once. Each
 * call builds a new window and view model, and the DataContext is set before the window is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SymeZa.Epidermis
{
    public partial class AlertBox : CleanWindow
    {
        /// <summary>
        /// ShowAlert uses this as the view model's callback. The window is closed first, so the
        /// caller's callback runs after the alert is gone; with a null caller callback it only
        /// closes the window.
        /// </summary>
        private void AlertBoxCallback(AlertBoxResult result, Action<AlertBoxResult> callback)
        {
            Close();
            if (callback != null)
                callback(result);
        }

        /// <summary>
        /// This is only used internal to this class. Do not instantiate an Alert box this way.
        /// </summary>
        internal AlertBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Blocks until the window closes. There is no callback, so a button press closes the
        /// window through alert.Close. A window closed without a button answers as the alternate
        /// (cancel) button, as Esc does.
        /// </summary>
        public static AlertBoxResult ShowModal(string title, string message, AlertBoxType type, bool showSuppressionCheckbox, string defaultButtonTitle, string alternateButtonTitle = null, string otherButtonTitle = null)
        {
            AlertBox alert = new AlertBox();
            // With no callback, the button commands fall through to alert.Close, and that ends the
            // ShowDialog call below.
            var viewModel = new AlertBoxViewModel(title, message, type, null, showSuppressionCheckbox, defaultButtonTitle, alternateButtonTitle, otherButtonTitle, alert.Close);

            alert.DataContext = viewModel;

            alert.ShowDialog();
            return ResultOrCancel(viewModel);
        }

        public static AlertBoxResult ShowModalPrompt(string title, string message, AlertBoxType type, bool showSuppressionCheckbox, string defaultButtonTitle, string alternateButtonTitle = null, string otherButtonTitle = null)
        {
            AlertBox alert = new AlertBox();
            var viewModel = new AlertBoxViewModel(title, message, type, null, showSuppressionCheckbox, defaultButtonTitle, alternateButtonTitle, otherButtonTitle, alert.Close);
            viewModel.IsPrompt = true;

            alert.DataContext = viewModel;

            alert.txtPrompt.Focus();
            alert.ShowDialog();
            return ResultOrCancel(viewModel);
        }

        private static AlertBoxResult ResultOrCancel(AlertBoxViewModel viewModel)
        {
            // The fallback keeps the prompt text and suppression choice that were entered before
            // the window closed.
            return viewModel.Result ?? new AlertBoxResult(AlertBoxButton.Alternate, viewModel.PromptText, viewModel.ShouldSuppress);
        }

        public static void ShowAlert(string title, string message)
        {
            ShowAlert(title, message, AlertBoxType.Information);
        }

        public static void ShowAlert(string title, string message, AlertBoxType type)
        {
            ShowAlert(title, message, type, false, null);
        }

        public static void ShowAlert(string title, string message, AlertBoxType type, bool showSuppressionCheckbox, Action<AlertBoxResult> callback)
        {
            // The shorter overloads end here with no suppression checkbox, a null callback and
            // "OK" as the only button text.
            ShowAlert(title, message, type, showSuppressionCheckbox, callback, "OK");
        }

        public static void ShowAlert(string title, string message, AlertBoxType type, bool showSuppressionCheckbox, Action<AlertBoxResult> callback, string defaultButtonTitle, string alternateButtonTitle = null, string otherButtonTitle = null)
        {
            AlertBox alert = new AlertBox();
            // No close action is passed, so the window closes only through the wrapping callback.
            // Show returns immediately, and the result reaches the caller only through that
            // callback.
            var viewModel = new AlertBoxViewModel(title, message, type, (r) => alert.AlertBoxCallback(r, callback), showSuppressionCheckbox, defaultButtonTitle, alternateButtonTitle, otherButtonTitle);
            
            alert.DataContext = viewModel;

            alert.Show();
        }
    }
}
