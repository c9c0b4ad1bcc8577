/*
 * Puts a WPF button into a busy state for as long as a disposable token lives. Start records the
 * button's enabled state, any IsEnabled binding and its tooltip, then disables the button, shows
 * the spinner and swaps in the busy tooltip. Dispose puts all three back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alarmmonitor.Form.Styles
{
    /// <summary>
    /// Disables a button and shows the ButtonSpinner for the duration of an async operation.
    /// Reverts automatically (IsEnabled binding restored, spinner hidden) when the returned
    /// object is disposed via using.
    /// </summary>
    public sealed class ButtonBusy : IDisposable
    {
        private readonly Button _button;
        private readonly object _previousToolTip;
        private readonly bool _wasEnabled;
        private readonly Binding _originalIsEnabledBinding;
        private bool _disposed;

        private ButtonBusy(Button button, string busyToolTip)
        {
            this._button = button;
            this._wasEnabled = button.IsEnabled;
            // Read before IsEnabled is assigned below, because that local assignment displaces the
            // binding; Dispose reapplies this same binding object.
            this._originalIsEnabledBinding = BindingOperations.GetBinding(button, UIElement.IsEnabledProperty);
            this._previousToolTip = button.ToolTip;

            button.ToolTip = busyToolTip;
            ButtonSpinner.SetBusy(button, true);
            button.IsEnabled = false;
        }

        public static ButtonBusy Start(Button button, string text)
            => new ButtonBusy(button, text);

        public void Dispose()
        {
            // Repeated Dispose calls return here, so a second call cannot overwrite state the
            // caller changed after the first one.
            if (this._disposed)
                return;
            this._disposed = true;

            if (this._originalIsEnabledBinding != null)
                BindingOperations.SetBinding(this._button, UIElement.IsEnabledProperty, this._originalIsEnabledBinding);
            else
                this._button.IsEnabled = this._wasEnabled;

            ButtonSpinner.SetBusy(this._button, false);
            this._button.ToolTip = this._previousToolTip;
        }
    }
}
