/*
 * Shows a license-entry window whose state lives in a view model that checks the entered name and
 * key and exposes the result for binding. The view model copies the stored registration from
 * UserSettings, runs the check once in its constructor and again on each UnlockCommand, and sets
 * IsLicensed, SelectedPage, TrialHeader, TrialMessage, CanUpgrade and an ErrorMessage made of
 * inlines. The window subscribes to PropertyChanged and reacts only to CanUpgrade, by swapping
 * header and button images, and to ErrorMessage, by rebuilding the error TextBlock. Edits to
 * LicenseName and LicenseCode are written straight back into the settings object.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System;
using System.Collections.Generic;

using SymeZa.Neurotransmitter;

namespace SymeZa.Epidermis
{
    public partial class LicenseWindow : SingletonWindow
    {
        public LicenseWindow(UserSettings settings, bool debugOverride, bool showTrialWarning)
        {
            InitializeComponent();

            // With debugOverride true, a key that passes the check still leaves IsLicensed false
            // and the entry page showing.
            _vm = new LicenseWindowViewModel(settings, debugOverride, showTrialWarning);
            _vm.PropertyChanged += OnPropertyChanged;

            this.DataContext = _vm;

            // CanUpgrade and ErrorMessage were set inside the view model constructor before this
            // handler was attached, so they are applied once here.
            UpdatePurchaseButton();
            UpdateErrorMessage();
        }


        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These string literals must match the names passed to NotifyPropertyChanged, or the
            // window stops reacting.
            if(e.PropertyName == "CanUpgrade")
            {
                UpdatePurchaseButton();
            }
            else if(e.PropertyName == "ErrorMessage")
            {
                UpdateErrorMessage();
            }
        }


        /// <summary>
        /// ErrorMessage is a list of inlines, which a TextBlock takes only through its Inlines.
        /// </summary>
        private void UpdateErrorMessage()
        {
            // Clearing first keeps successive messages from piling up; a null ErrorMessage leaves
            // the block empty.
            txtError.Inlines.Clear();
            if(_vm.ErrorMessage != null)
            {
                txtError.Inlines.AddRange(_vm.ErrorMessage);
            }
        }


        private void UpdatePurchaseButton()
        {
            // Returns without change if no view model has been assigned yet.
            if(_vm == null)
            {
                return;
            }

            // CanUpgrade is set true only for an obsolete license, so these upgrade images appear
            // only in that case.
            if(_vm.CanUpgrade)
            {
                // FindResource throws if the key is not found in the window's resource lookup, so
                // these keys must exist.
                imgHeader.Source                                                             = (System.Windows.Media.ImageSource)this.FindResource("TitleUpgradeHeader");

                // Hover and disabled states reuse the normal image; only the pressed state has its
                // own picture.
                btnPurchase.SetValue(ImageButtonExtensions.NormalImageSourceProperty,        this.FindResource("UpgradeButton"));
                btnPurchase.SetValue(ImageButtonExtensions.PressedImageSourceProperty,       this.FindResource("UpgradeButtonDown"));
                btnPurchase.SetValue(ImageButtonExtensions.HoverImageSourceProperty,         this.FindResource("UpgradeButton"));
                btnPurchase.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,      this.FindResource("UpgradeButton"));
            }
            else
            {
                imgHeader.Source                                                             = (System.Windows.Media.ImageSource)this.FindResource("TitleHeader");

                btnPurchase.SetValue(ImageButtonExtensions.NormalImageSourceProperty,        this.FindResource("PurchaseButton"));
                btnPurchase.SetValue(ImageButtonExtensions.PressedImageSourceProperty,       this.FindResource("PurchaseButtonDown"));
                btnPurchase.SetValue(ImageButtonExtensions.HoverImageSourceProperty,         this.FindResource("PurchaseButton"));
                btnPurchase.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,      this.FindResource("PurchaseButton"));
            }
        }


        private LicenseWindowViewModel _vm;
    }


    public class LicenseWindowViewModel : INotifyPropertyChanged
    {
        public LicenseWindowViewModel(UserSettings settings, bool debugOverride, bool showTrialWarning)
        {
            _settings = settings;
            // Going through the setters writes the same values back into settings and raises
            // notifications before any listener exists.
            LicenseName = _settings.Registration_Name;
            LicenseCode = _settings.Registration_Key;
            // Page 0 is the entry page, ToggleInfoPageCommand flips to page 1, and page 2 is
            // reached only when licensed.
            SelectedPage = 0;
            IsLicensed = false;
            CanUpgrade = false;
            
            ProductName  = RAVersion.GetMainAssemblyProduct();

            // The result is known before the window attaches its handler, which is why the window
            // applies it by hand afterwards.
            CheckWellFormedness(debugOverride);

            RecoverLicenseCommand = new DelegateCommand(delegate (object d) { SupportSystem.RecoverLicense(); } );
            // Re-runs the check with the current LicenseName and LicenseCode, always without the
            // debug override.
            UnlockCommand = new DelegateCommand(delegate (object d) { CheckWellFormedness(false); } );
            ToggleInfoPageCommand = new DelegateCommand(ToggleInfoPageCommandExecuted);
            PurchaseCommand = new DelegateCommand(delegate (object d) { SupportSystem.OpenStorePage(Product.Airfoil_Windows, StoreMode.Purchase);} );
        }


        public event PropertyChangedEventHandler PropertyChanged;


        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Without subscribers the event is null, so the check avoids a NullReferenceException.
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName));}
        }


        private void ToggleInfoPageCommandExecuted(Object context)
        {
            // Any page other than 0, including the licensed page 2, goes back to page 0.
            if(SelectedPage == 0)
            {
                SelectedPage = 1;
            }
            else
            {
                SelectedPage = 0;
            }
        }


        private void CheckWellFormedness(bool debugOverride)
        {
            // Invoke runs the block synchronously on the UI thread, which matters because the Run
            // and Hyperlink objects built here belong to the thread that creates them.
            Application.Current.Dispatcher.Invoke((System.Action)delegate ()
            {
                /* Setup defaults entry with license info */
                DefaultsManager.SharedManager.Message = LicenseName;
                // Message and Key must both be set before SignalWellFormedness, which checks what
                // is stored in the shared manager.
                DefaultsManager.SharedManager.Key = LicenseCode;

                SignalWellformedness wellformedness = DefaultsManager.SharedManager.SignalWellFormedness();
                // A result that matches no case changes none of the license fields; only
                // TrialMessage below is still updated.
                switch ((int)wellformedness)
                {
                    case (int)SignalWellformedness.IsAllgood:
                    {
                        // The IsLicensed setter already moves to page 2 when true; the next line
                        // makes the page explicit so that debugOverride lands on page 0.
                        // ErrorMessage and CanUpgrade keep their previous values in this case.
                        IsLicensed = !debugOverride;
                        SelectedPage = debugOverride ? 0 : 2;
                        TrialHeader = "PLEASE PURCHASE!";
                    } break;

                    // NewInvalid shares the handling of Invalid.
                    case (int)SignalWellformedness.NewInvalid: // drop through
                    case (int)SignalWellformedness.Invalid:
                    {
                        // An empty or missing key clears the message to one empty run instead of
                        // showing an error for blank input.
                        if(DefaultsManager.SharedManager.Key == null || DefaultsManager.SharedManager.Key.Length == 0)
                        {
                            SetErrorMessage("");
                        }
                        else
                        {
                            SetErrorMessage("This license appears to be for another product or is otherwise unknown.", "\r\nVisit our store", new DelegateCommand(delegate (object d) { SupportSystem.OpenStorePage(Product.Airfoil_Windows, StoreMode.Purchase); } ), " to purchase a license.");
                        }
                        IsLicensed = false;
                        TrialHeader = "PLEASE PURCHASE!";
                        CanUpgrade = false;
                    }
                    break;

                    case (int)SignalWellformedness.Obsolete: // Old Airfoil license!
                    {
                        // The link reads LicenseName and LicenseCode when it is clicked, not when
                        // the message is built.
                        SetErrorMessage("This license appears to be for an older version of Airfoil for Windows.\r\nPlease ", "purchase a discounted upgrade", new DelegateCommand(delegate (object d) { SupportSystem.OpenUpgradePage(Product.Airfoil_Windows, LicenseName, LicenseCode); }), ".");

                        IsLicensed = false;
                        TrialHeader = "UPGRADE AVAILABILE!";
                        // This is the one place CanUpgrade becomes true, which switches the window
                        // to the upgrade images.
                        CanUpgrade = true;
                    }
                    break;

                    case (int)SignalWellformedness.WrongVersion: // Wrong version license
                    {
                        SetErrorMessage("This appears to be an Airfoil for Mac license.\r\nPurchase a ", "discounted cross-grade", new DelegateCommand(delegate (object d) { SupportSystem.OpenStorePage(Product.Airfoil_Windows, StoreMode.CrossGrade); }), " to Airfoil for Windows.");
                        IsLicensed = false;
                        TrialHeader = "PLEASE PURCHASE!";
                        CanUpgrade = false;
                    }
                    break;

                    case (int)SignalWellformedness.InvalidQuantity: // Invalid Quantity
                    {
                        SetErrorMessage("This license is no longer valid.\r\nPlease ", "contact us", new DelegateCommand(delegate (object d) { SupportSystem.ContactSupport(Product.Airfoil_Windows); }), " if you have any questions.");
                        IsLicensed = false;
                        TrialHeader = "PLEASE PURCHASE!";
                        CanUpgrade = false;
                    }
                    break;
                }

                // The product name fills both {0} placeholders; only an obsolete license gets the
                // upgrade wording.
                if(wellformedness == SignalWellformedness.Obsolete)
                {
                    TrialMessage = String.Format("Thanks for taking a test drive! {0} is currently in trial mode, so the quality of transmitted audio degrades after ten minutes.\r\n\r\nAs an owner of an older version of {0}, you can purchase a heavily discounted upgrade to use the software without limitations.", ProductName);
                }
                else
                {
                    TrialMessage = String.Format("Thanks for taking a test drive! {0} is currently in trial mode, so the quality of transmitted audio degrades after ten minutes. Purchase a license to unlock the full version, so you can transmit full - quality audio with no limitations.", ProductName);
                }
            } );
        }


        private void ContactUsCommand(Object context)
        {
            SupportSystem.ContactSupport(Product.Airfoil_Windows);
        }


        private void SetErrorMessage(string text)
        {
            // Plain-text form: the message is a single Run.
            List<Inline> inlines = new List<Inline>();
            inlines.Add(new Run(text));

            ErrorMessage = inlines;
        }


        private void SetErrorMessage(string prefix, string linkText, DelegateCommand linkCommand, string suffix)
        {
            // Builds prefix, a Hyperlink that runs linkCommand when clicked, then suffix, as three
            // inlines in that order.
            List<Inline> inlines = new List<Inline>();
            inlines.Add(new Run(prefix));
            Hyperlink link = new Hyperlink();
            link.Command = linkCommand;
            link.Inlines.Add(linkText);
            inlines.Add(link);
            inlines.Add( new Run(suffix));

            // A new list is assigned each time, so the setter always notifies and the window
            // rebuilds the text.
            ErrorMessage = inlines;
        }


        private UserSettings _settings;


        /// <summary>
        /// Read once from the main assembly's product attribute and used in TrialMessage.
        /// </summary>
        public string ProductName
        {
            get;
            private set;
        }
        public List<Inline> ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }
        public bool IsLicensed
        {
            get
            {
                return _isLicensed;
            }
            set
            {
                _isLicensed = value;
                NotifyPropertyChanged("IsLicensed");

                // Becoming licensed forces the licensed page; becoming unlicensed leaves the
                // current page as it is.
                if(_isLicensed)
                {
                    SelectedPage = 2;
                }
            }
        }
        public bool CanUpgrade
        {
            get
            {
                return _canUpgrade;
            }
            set
            {
                _canUpgrade = value;
                NotifyPropertyChanged("CanUpgrade");
            }
        }
        public string LicenseName
        {
            get
            {
                return _licenseName;
            }
            set
            {
                _licenseName = value;
                // Each assignment, including one from a binding, is copied into the UserSettings
                // instance at once.
                _settings.Registration_Name = value;
                NotifyPropertyChanged("LicenseName");
            }
        }
        public string LicenseCode
        {
            get
            {
                return _licenseCode;
            }
            set
            {
                _licenseCode = value;
                // Kept in step with the settings the same way as LicenseName.
                _settings.Registration_Key = value;
                NotifyPropertyChanged("LicenseCode");
            }
        }
        public string TrialHeader
        {
            get
            {
                return _trialHeader;
            }
            set
            {
                _trialHeader = value;
                NotifyPropertyChanged("TrialHeader");
            }
        }
        public string TrialMessage
        {
            get
            {
                return _trialMessage;
            }
            set
            {
                _trialMessage = value;
                NotifyPropertyChanged("TrialMessage");
            }
        }
        /// <summary>
        /// Holds 0, 1 or 2 as set by the code above.
        /// </summary>
        public int SelectedPage
        {
            get
            {
                return _selectedPage;
            }
            set
            {
                _selectedPage = value;
                NotifyPropertyChanged("SelectedPage");
            }
        }
        public DelegateCommand RecoverLicenseCommand
        {
            get;
            private set;
        }
        public DelegateCommand UnlockCommand
        {
            get;
            private set;
        }
        public DelegateCommand ToggleInfoPageCommand
        {
            get;
            private set;
        }
        public DelegateCommand PurchaseCommand
        {
            get;
            private set;
        }


        private List<Inline>      _errorMessage;
        private bool              _isLicensed;
        private bool              _canUpgrade;
        private string            _licenseName;
        private string            _licenseCode;

        private string            _trialHeader;
        private string            _trialMessage;
        private int               _selectedPage;
        


    }
}
