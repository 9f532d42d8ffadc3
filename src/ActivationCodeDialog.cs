/*
 * Shows a modal, fixed-size form that displays the server address as read-only and lets the user
 * type or edit an activation code. The static ShowDialog builds the form, runs it, disposes it and
 * reads the text box only when the dialog closed with OK. The OK and Cancel buttons set
 * DialogResult themselves, and AcceptButton and CancelButton map Enter and Escape to those
 * buttons.
 */
using System.Windows.Forms;

namespace DalneDor;

internal sealed class ActivationCodeDialog : Form
{
    private readonly TextBox _codeBox;

    /// <summary>
    /// The constructor is private, so callers go through the static ShowDialog, which also disposes
    /// the form.
    /// </summary>
    private ActivationCodeDialog(string serverUrl, string activationCode)
    {
        Text = "Активация клиента";
        Width = 480;
        Height = 220;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14),
            ColumnCount = 1,
            RowCount = 6
        };

        layout.Controls.Add(new Label
        {
            Text = "Сервер запрашивает код активации. Введите его, если это первый запуск.",
            AutoSize = true
        }, 0, 0);
        layout.Controls.Add(new Label { Text = "Сервер", AutoSize = true, Margin = new Padding(0, 12, 0, 4) }, 0, 1);
        layout.Controls.Add(new TextBox { Text = serverUrl, Dock = DockStyle.Top, ReadOnly = true }, 0, 2);
        layout.Controls.Add(new Label { Text = "Код активации", AutoSize = true, Margin = new Padding(0, 12, 0, 4) }, 0, 3);
        // Upper casing here affects what the user sees while typing; the returned value is
        // normalized again in ShowDialog.
        _codeBox = new TextBox
        {
            Text = activationCode,
            Dock = DockStyle.Top,
            CharacterCasing = CharacterCasing.Upper
        };
        layout.Controls.Add(_codeBox, 0, 4);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 14, 0, 0)
        };
        var okButton = new Button { Text = "Активировать", DialogResult = DialogResult.OK, Width = 110, Height = 32 };
        var cancelButton = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        // With right-to-left flow, the first button added (OK) sits at the right edge and Cancel
        // sits to its left.
        buttons.Controls.Add(okButton);
        buttons.Controls.Add(cancelButton);
        layout.Controls.Add(buttons, 0, 5);

        AcceptButton = okButton;
        CancelButton = cancelButton;
        Controls.Add(layout);
    }

    public static string? ShowDialog(string serverUrl, string activationCode)
    {
        using var dialog = new ActivationCodeDialog(serverUrl, activationCode);
        // Null means the user cancelled or closed the form. A whitespace-only entry comes back as
        // an empty string, not null, so callers must check for it.
        return dialog.ShowDialog() == DialogResult.OK
            ? dialog._codeBox.Text.Trim().ToUpperInvariant()
            : null;
    }
}
