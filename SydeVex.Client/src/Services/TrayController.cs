/*
 * Drives the notification-area icon. It builds a context menu whose items call the show, add-token
 * and exit callbacks given by the caller. SetState maps an aggregate connection state to a gray,
 * green, yellow or red icon and a Russian tooltip. Dispose hides the icon and frees it along with
 * all four loaded icons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SydeVex.Client.Services
{
    /// <summary>
    /// A single summary across all tokens. NoTokens and any undefined value both fall to SetState's
    /// default gray branch.
    /// </summary>
    public enum AggregateState
    {
        NoTokens,
        Connected,
        Offline,
        Attention,
        Rejected,
        InvalidIdentity
    }

    public sealed class TrayController : IDisposable
    {
        private readonly NotifyIcon _icon;
        /// <summary>
        /// Field initializers run before the constructor body, so `_gray` is ready when the
        /// NotifyIcon is created.
        /// </summary>
        private readonly Icon _gray = LoadIcon("SydeVex.Gray.ico");
        private readonly Icon _green = LoadIcon("SydeVex.Green.ico");
        private readonly Icon _yellow = LoadIcon("SydeVex.Yellow.ico");
        private readonly Icon _red = LoadIcon("SydeVex.Red.ico");

        public TrayController(Action show, Action addToken, Action exit)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть", null, (_, _) => show());
            menu.Items.Add("Добавить токен", null, (_, _) => addToken());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выйти", null, (_, _) => exit());
            // The starting icon and tooltip match the NoTokens branch of SetState.
            _icon = new NotifyIcon
            {
                ContextMenuStrip = menu,
                Icon = _gray,
                Text = "ELTENO Access: токенов нет",
                Visible = true
            };
            // Double-clicking the tray icon has the same effect as the first menu item.
            _icon.DoubleClick += (_, _) => show();
        }

        public void SetState(AggregateState state)
        {
            switch (state)
            {
                case AggregateState.Connected:
                    _icon.Icon = _green;
                    _icon.Text = "ELTENO Access: подключено к access.portal.example";
                    break;
                case AggregateState.Attention:
                    _icon.Icon = _yellow;
                    _icon.Text = "ELTENO Access: подключены не все токены";
                    break;
                // Rejected and InvalidIdentity both show the red icon and differ only in tooltip
                // text.
                case AggregateState.Rejected:
                    _icon.Icon = _red;
                    _icon.Text = "ELTENO Access: токен отклонён";
                    break;
                case AggregateState.InvalidIdentity:
                    _icon.Icon = _red;
                    _icon.Text = "ELTENO Access: ошибка идентификации устройства";
                    break;
                case AggregateState.Offline:
                    _icon.Icon = _gray;
                    _icon.Text = "ELTENO Access: нет связи с access.portal.example";
                    break;
                default:
                    _icon.Icon = _gray;
                    _icon.Text = "ELTENO Access: токенов нет";
                    break;
            }
        }

        public void Dispose()
        {
            // Hiding the icon before disposing removes it from the notification area right away.
            _icon.Visible = false;
            _icon.Dispose();
            _gray.Dispose();
            _green.Dispose();
            _yellow.Dispose();
            _red.Dispose();
        }

        /// <summary>
        /// Reads an icon from the WPF application's resources through a pack URI. GetResourceStream
        /// returns null for a missing resource, so that case is turned into an exception. The icon
        /// is cloned so it no longer depends on the stream, which is closed at the end of the
        /// block. On any failure a clone of the system application icon is returned, so Dispose
        /// never disposes the shared system icon.
        /// </summary>
        private static Icon LoadIcon(string resourceName)
        {
            try
            {
                using Stream stream = (System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Resources/" + resourceName, UriKind.Absolute))
                    ?? throw new InvalidOperationException("Embedded icon was not found: " + resourceName)).Stream;
                using var icon = new Icon(stream);
                return (Icon)icon.Clone();
            }
            catch (Exception ex)
            {
                CriticalErrorLog.Write("Could not load tray icon resource " + resourceName, ex);
                return (Icon)SystemIcons.Application.Clone();
            }
        }
    }
}
