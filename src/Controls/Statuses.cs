/*
 * Declares three enums for the tray's user session, connection and sign-in result states, while
 * the aliases fix names such as Color and Cursor to their WPF types.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using SelectionMode = System.Windows.Controls.SelectionMode;
using Size = System.Windows.Size;

namespace tray.Controls
{
    /// <summary>
    /// Members take implicit values 0 to 3 in declaration order, so reordering them changes any
    /// stored or cast integer.
    /// </summary>
    public enum UserStatus
    {
        LOGGED_OUT,
        LOGGED_IN,
        LOGGING_OUT,
        AUTHENTICATING
    }

    public enum ConnectionStatus
    {
        CONNECTED,
        DISCONNECTED
    }

    /// <summary>
    /// CANCELLED and ERROR are distinct from FAILED.
    /// </summary>
    public enum AuthenticationStatus
    {
        FAILED,
        SUCCESS,
        CANCELLED,
        ERROR
    }
}
