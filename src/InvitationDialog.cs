/*
 * Asks either for a relay address, to create an invitation, or for a pasted invitation code, to
 * join one, plus which of the two names to use. On accept it builds the Invitation, hands it to a
 * new Connection together with its exported code, and closes with OK. Format errors are shown
 * inside the dialog, which stays open for correction. The caller reads Connection after an OK
 * result.
 */
namespace ChatOtp;

internal sealed class InvitationDialog : Form {
    readonly bool create;
    readonly TextBox input = new();
    readonly ComboBox identity = new();
    readonly Label error = Classic.Label("");

    public InvitationDialog(bool create, string relayAddress) {
        this.create = create;
        Text = create ? "New invitation" : "Use invitation";
        Font = Classic.Font();
        BackColor = Classic.Face;
        Icon = SystemIcons.Application;
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new(465, 266);

        var text = new Label {
            Text = create
                ? "Create a private conversation and send the invitation to your friend. Both computers use the same relay."
                : "Paste the invitation you received and choose your name.",
            Location = new(15, 15), Size = new(435, 40)
        };
        var inputLabel = Classic.Label(create ? "&Relay address" : "&Invitation code");
        inputLabel.Location = new(15, 64);
        input.SetBounds(15, 85, 435, 49);
        input.Multiline = !create;
        input.ScrollBars = create ? ScrollBars.None : ScrollBars.Vertical;
        // Matches the 4096-character limit that Invitation.Parse enforces after trimming.
        input.MaxLength = 4096;
        input.Text = create ? relayAddress : "";
        input.AccessibleName = create ? "Relay address" : "Invitation code";
        var identityLabel = Classic.Label("Connect &as");
        identityLabel.Location = new(15, 148);
        identity.SetBounds(103, 144, 125, 25); identity.DropDownStyle = ComboBoxStyle.DropDownList;
        identity.Items.AddRange([Person.Renrono, Person.Telmerio]);
        // The creator defaults to Renrono and the joiner to Telmerio, because each side decrypts
        // with the key labelled by the other name.
        identity.SelectedItem = create ? Person.Renrono : Person.Telmerio;
        identity.AccessibleName = "Connect as";
        error.AutoSize = false; error.SetBounds(15, 178, 435, 40); error.ForeColor = Color.Maroon;
        var connect = Classic.Button(create ? "&Create" : "&Connect");
        connect.SetBounds(278, 226, 82, 27);
        connect.Click += (_, _) => Connect();
        var cancel = Classic.Button("Cancel");
        cancel.SetBounds(368, 226, 82, 27); cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange([text, inputLabel, input, identityLabel, identity, error, connect, cancel]);
        AcceptButton = connect; CancelButton = cancel; ActiveControl = input;
    }

    public Connection? Connection { get; private set; }

    void Connect() {
        try {
            // The invitation is disposed at the end of this block, which zeroes its secret. By
            // then Connection has derived its keys and the code has been exported.
            using var invitation = create ? Invitation.Create(input.Text) : Invitation.Parse(input.Text);
            Connection = new(invitation, (Person)identity.SelectedItem!, invitation.Export());
            DialogResult = DialogResult.OK;
        } catch (FormatException exception) {
            error.Text = exception.Message;
            input.Focus();
        }
    }
}
