using System;
using System.Windows;
using System.Windows.Media.Effects;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil {
  public partial class EffectsWindow : SingletonWindow {
    Settings                   _appSettings;
    /// <summary>
    /// True while OnLoaded moves the window, so that move is not written back to settings as if the
    /// user had dragged it.
    /// </summary>
    bool                       _isSettingPosition;

    internal EffectsWindow (Settings appSettings) : base() {
      _appSettings = appSettings;
      InitializeComponent();
    }


    void OnLocationChanged (object sender, EventArgs e) {
      if (_isSettingPosition) {
        return;
      }
      _appSettings.Effects_Position_Left = Left;
      _appSettings.Effects_Position_Top = Top;
    }

    void OnLoaded(object sender, RoutedEventArgs e) {
      var left = _appSettings.Effects_Position_Left;
      var top = _appSettings.Effects_Position_Top;
      // A negative saved left keeps the default placement.
      if (left < 0) {
        return;
      }
      // Only the right and bottom limits are checked. On a virtual screen starting at 0 and 1920
      // wide, a left of 2000 is rejected and 1900 is accepted.
      bool isOnScreen = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth > left
                     && SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight > top;
      if (!isOnScreen) {
        return;
      }
      _isSettingPosition = true;
      Left = left;
      Top = top;
      _isSettingPosition = false;
    }

  }
}
