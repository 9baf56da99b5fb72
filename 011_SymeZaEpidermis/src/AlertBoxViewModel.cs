/*
 * Supplies the texts, icon, button commands and editable state that an alert window binds to, and
 * records which button was pressed. Each button command builds an AlertBoxResult from the pressed
 * button, the current prompt text and the suppression flag, and stores it in Result. It then hands
 * the result to the callback if one was given, or otherwise runs the close action. The icon is
 * rendered once in the constructor: the entry assembly's large icon with a system badge for the
 * alert type.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace SymeZa.Epidermis
{
    public class AlertBoxViewModel : INotifyPropertyChanged
    {
        #region Poroperties
        /// <summary>
        /// This and the other private-set properties are set once in the constructor and raise no
        /// change notification.
        /// </summary>
        public ImageSource Icon { get; private set; }

        public string Title { get; private set; }
        public string Message { get; private set; }

        public string DefaultButtonText { get; private set; }
        public string AlternateButtonText { get; private set; }
        public string OtherButtonText { get; private set; }

        public DelegateCommand DefaultButtonCommand { get; private set; }
        public DelegateCommand AlternateButtonCommand { get; private set; }
        public DelegateCommand OtherButtonCommand { get; private set; }

        public bool ShowSuppressionMessage { get; private set; }
        bool _shouldSuppress = false;
        public bool ShouldSuppress
        {
            get { return _shouldSuppress; }
            set
            {
                _shouldSuppress = value;
                NotifyPropertyChanged("ShouldSuppress");
            }
        }

        bool _isPrompt = false;
        public bool IsPrompt
        {
            get { return _isPrompt; }
            set
            {
                _isPrompt = value;
                NotifyPropertyChanged("IsPrompt");
            }
        }

        string _promptText;
        public string PromptText
        {
            get{ return _promptText;}
            set
            {
                _promptText = value;
                NotifyPropertyChanged("PromptText");
            }
        }

        /// <summary>
        /// Stays null until a button command runs, and setting it raises no PropertyChanged.
        /// </summary>
        public AlertBoxResult Result { get; private set; }
        #endregion

        private Action<AlertBoxResult> _callback;
        private Action _closeCommand; // We want to allow the user to only handle the most basic case, so we have to be prepared for this to be null.

        public AlertBoxViewModel(string title, string message, AlertBoxType type, Action<AlertBoxResult> callback, bool allowSuppresion = false,
            string defaultButtonText = "OK", string alternateButtonText = null, string otherButtonText = null, Action closeCommand = null)
        {
            // No handler can be attached yet during construction, so this only sets the field.
            IsPrompt = false;

            Title = title;
            Message = message;

            _callback = callback;
            _closeCommand = closeCommand;

            DefaultButtonText = defaultButtonText;
            AlternateButtonText = alternateButtonText;
            OtherButtonText = otherButtonText;

            ShowSuppressionMessage = allowSuppresion;

            Icon = AlertImageWithBadge(type);

            DefaultButtonCommand = new DelegateCommand((d) => OnButtonCommandExecuted(AlertBoxButton.Default));
            AlternateButtonCommand = new DelegateCommand((d) => OnButtonCommandExecuted(AlertBoxButton.Alternate));
            OtherButtonCommand = new DelegateCommand((d) => OnButtonCommandExecuted(AlertBoxButton.Other));
        }

        private void OnButtonCommandExecuted(AlertBoxButton button)
        {
            // Result is stored before the callback or close action runs, so code that reads it
            // after the window closes sees the pressed button.
            Result = new AlertBoxResult(button, this.PromptText, ShouldSuppress);
            // A callback takes precedence over the close action. With neither, the press records
            // Result but nothing closes the window.
            if (_callback != null)
                _callback(this.Result);
            else if (_closeCommand != null)
                _closeCommand();
        }

        #region Notify Property Changed
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the delegate first means an unsubscribe on another thread, between the check
            // and the call, cannot leave it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Icons
        protected static ImageSource AlertImageWithBadge(AlertBoxType alertType)
        {
            Icon icon = IconHelper.ExtractLargeIcon(Assembly.GetEntryAssembly().Location);
            // The icon is drawn at the origin of a 128×128 canvas and the badge at (90, 90), which
            // puts the badge toward the lower-right corner.
            Bitmap bitmap = new Bitmap(128, 128);

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Without an entry-assembly icon, the canvas stays blank apart from any badge.
                if (icon != null)
                {
                    using (icon)
                    {
                        g.DrawIcon(icon, 0, 0);
                    }
                }

                // None, and any type that SystemIconForAlertType does not map, leave the picture
                // without a badge.
                if (alertType != AlertBoxType.None)
                {
                    Icon systemIcon = SystemIconForAlertType(alertType);

                    if (systemIcon != null)
                        g.DrawIcon(systemIcon, 90, 90);
                }
            }

            return ImageConverter.ImageFromBitmap(bitmap);
        }

        protected static Icon SystemIconForAlertType(AlertBoxType iconType)
        {
            if (iconType == AlertBoxType.Critical)
                return SystemIcons.Error;
            if (iconType == AlertBoxType.Information)
                return SystemIcons.Information;
            if (iconType == AlertBoxType.Question)
                return SystemIcons.Question;

            if (iconType == AlertBoxType.Warning)
                return SystemIcons.Warning;

            return null;
        }
        #endregion
    }
}
