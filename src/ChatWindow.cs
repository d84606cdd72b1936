/*
 * Runs the main messenger window: it builds the menu, sidebar, conversation pane and status bar,
 * and wires the draft box, buttons and a two-second timer to one active Connection. Pairing
 * through InvitationDialog replaces the connection and starts polling, and each poll opens
 * incoming envelopes into the transcript and updates the presence and status labels. Sending seals
 * the trimmed draft once and keeps that envelope in pendingSend, so a failed send can be retried
 * with the same envelope. Every await is followed by a ReferenceEquals check against the
 * connection field, so a result arriving after Disconnect or re-pairing never touches the UI.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ChatOtp;

internal sealed class ChatWindow : Form
{
    private readonly RichTextBox transcript = new();
    private readonly TextBox draft = new();
    private readonly Button send = Classic.Button("&Send");
    private readonly Button copy = Classic.Button("&Copy invitation");
    private readonly ToolStripMenuItem copyMenu = new("&Copy invitation");
    private readonly ToolStripMenuItem disconnect = new("&Disconnect");
    /// <summary>
    /// Presence labels for the two participant rows; SetPresence decides which one is "you" and
    /// which is the peer from Connection.Self.
    /// </summary>
    private readonly Label renrono = Classic.Label("Not connected");
    private readonly Label telmerio = Classic.Label("Not connected");
    private readonly Label status = Classic.Label("Ready");
    private readonly Label relayStatus = Classic.Label("Offline");
    private readonly Label count = Classic.Label($"0 / {Wire.MessageCharacters}");
    private readonly Label instructions = Classic.Label("Start a conversation from the File menu.");
    private readonly Font speakerFont = Classic.Font(9, FontStyle.Bold);
    /// <summary>
    /// Interval is in milliseconds, so a poll is requested every two seconds while a connection
    /// exists; PollAsync drops a tick if the previous poll is still running.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 2000 };
    /// <summary>
    /// Resolved once when the window is created, so editing the relay file needs a restart to take
    /// effect.
    /// </summary>
    private readonly string relayAddress = ReadDefaultRelay();
    /// <summary>
    /// Null means no conversation; RefreshActions disables copy, disconnect, draft and send in that
    /// state.
    /// </summary>
    private Connection? connection;
    /// <summary>
    /// The sealed envelope for the current draft text, kept after a failed send so Send retries the
    /// same envelope instead of sealing again; any draft edit clears it.
    /// </summary>
    private Envelope? pendingSend;
    /// <summary>
    /// Set by AppendMessage for sent and received lines alike, so after any exchange the
    /// instructions stop asking the user to share the invitation even if the peer is offline.
    /// </summary>
    private bool receivedMessage;

    public ChatWindow()
    {
        Text = "ChatOTP - Private Messenger";
        Icon = SystemIcons.Application;
        Font = Classic.Font(9);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Classic.Face;
        ClientSize = new Size(880, 570);
        MinimumSize = new Size(720, 520);
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        var menu = BuildMenu();
        MainMenuStrip = menu;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        layout.Controls.Add(menu, 0, 0);
        layout.Controls.Add(BuildContent(), 0, 1);
        layout.Controls.Add(BuildStatusBar(), 0, 2);
        Controls.Add(layout);

        // Any change, including draft.Clear after a successful send, drops the cached envelope so
        // the next send seals the new text.
        draft.TextChanged += (_, _) =>
        {
            pendingSend = null;
            count.Text = $"{draft.TextLength} / {Wire.MessageCharacters}";
            RefreshActions();
        };
        // Plain Enter sends; Shift+Enter and other combinations fall through to AcceptsReturn and
        // insert a line break.
        draft.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                // Stops the Enter from also inserting a newline into the multiline draft.
                e.SuppressKeyPress = true;
                await SendAsync();
            }
        };
        send.Click += async (_, _) => await SendAsync();
        copy.Click += (_, _) => CopyInvitation();
        timer.Tick += async (_, _) => await PollAsync();
        // Sets the initial disabled state before any connection exists.
        RefreshActions();
    }

    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip { RenderMode = ToolStripRenderMode.System, BackColor = Classic.Face, Font = Font };
        var file = new ToolStripMenuItem("&File");
        // Menu items and sidebar buttons share Pair: true creates an invitation, false uses one.
        var invitation = new ToolStripMenuItem("&New invitation...", null, (_, _) => Pair(true)) { ShortcutKeys = Keys.Control | Keys.N };
        var use = new ToolStripMenuItem("&Use invitation...", null, (_, _) => Pair(false)) { ShortcutKeys = Keys.Control | Keys.O };
        file.DropDownItems.AddRange(
        [
            invitation,
            use,
            new ToolStripSeparator(),
            new ToolStripMenuItem("E&xit", null, (_, _) => Close())
        ]);
        var conversation = new ToolStripMenuItem("&Conversation");
        copyMenu.Click += (_, _) => CopyInvitation();
        disconnect.Click += (_, _) => Disconnect();
        conversation.DropDownItems.AddRange([copyMenu, disconnect]);
        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(new ToolStripMenuItem("&About ChatOTP", null, (_, _) => MessageBox.Show(
            this,
            "ChatOTP Private Messenger\n\nMessages are encrypted on your PC before they leave it. Share the invitation privately with Renrono or Telmerio. A copy of the invitation can open the conversation.",
            "About ChatOTP",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information)));
        menu.Items.AddRange([file, conversation, help]);
        return menu;
    }

    /// <summary>
    /// Stacks a fixed 77-pixel title row over a two-column area with a 201-pixel sidebar and the
    /// conversation filling the rest.
    /// </summary>
    private Control BuildContent()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 8, 10, 5),
            RowCount = 2,
            ColumnCount = 1,
            Margin = Padding.Empty
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 77));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(new TitlePanel(), 0, 0);

        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 201));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Controls.Add(BuildSidebar(), 0, 0);
        split.Controls.Add(BuildConversation(), 1, 0);
        content.Controls.Add(split, 0, 1);
        return content;
    }

    private Control BuildSidebar()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = new Padding(0, 0, 10, 0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 139));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
        // This row is left empty and stretches, pushing the notice to the bottom of the sidebar.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

        var people = Classic.Group("Participants");
        people.Margin = new Padding(0, 0, 0, 7);
        var list = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.White,
            BorderStyle = BorderStyle.Fixed3D
        };
        list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        list.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        list.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        list.Controls.Add(Participant("Renrono", renrono), 0, 0);
        list.Controls.Add(Participant("Telmerio", telmerio), 0, 1);
        people.Controls.Add(list);
        layout.Controls.Add(people, 0, 0);

        var setup = Classic.Group("Invitation");
        setup.Margin = new Padding(0, 0, 0, 7);
        var setupLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        setupLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        setupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        setupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        setupLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34F));
        var invitation = Classic.Button("&New invitation...");
        var use = Classic.Button("&Use invitation...");
        invitation.Click += (_, _) => Pair(true);
        use.Click += (_, _) => Pair(false);
        // The copy button is the shared field so RefreshActions can enable it alongside the menu
        // item.
        foreach (var button in new[] { invitation, use, copy })
        {
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 2, 0, 2);
            setupLayout.Controls.Add(button);
        }
        setup.Controls.Add(setupLayout);
        layout.Controls.Add(setup, 0, 1);

        var notice = new Label
        {
            Text = "End-to-end encrypted\nKeep your invitation private.",
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 5, 4, 4),
            Margin = new Padding(0, 5, 0, 4),
            BackColor = Color.FromArgb(255, 250, 219),
            BorderStyle = BorderStyle.FixedSingle,
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(notice, 0, 3);
        return layout;
    }

    /// <summary>
    /// Places the given presence label into a row under the name; the label is the window's own
    /// field, so later text and colour changes show here.
    /// </summary>
    private static Control Participant(string name, Label presence)
    {
        var row = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var icon = new PictureBox
        {
            Image = SystemIcons.Information.ToBitmap(),
            SizeMode = PictureBoxSizeMode.StretchImage,
            Location = new Point(9, 13),
            Size = new Size(20, 20),
            TabStop = false
        };
        // PictureBox does not dispose the Image it shows, so the bitmap made by ToBitmap is
        // released when the icon control is disposed.
        icon.Disposed += (_, _) => icon.Image?.Dispose();
        var nameLabel = Classic.Label(name, Classic.Font(9, FontStyle.Bold));
        nameLabel.Location = new Point(37, 7);
        presence.Location = new Point(37, 26);
        presence.ForeColor = Classic.GrayText;
        row.AccessibleName = name;
        presence.AccessibleName = name + " connection status";
        row.Controls.AddRange([icon, nameLabel, presence]);
        return row;
    }

    private Control BuildConversation()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The compose area is a fixed 128 pixels high; only the transcript grows with the window.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 128));

        var feedGroup = Classic.Group("Conversation");
        feedGroup.Margin = new Padding(0, 0, 0, 7);
        var feed = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        feed.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        feed.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        instructions.Dock = DockStyle.Fill;
        instructions.AutoEllipsis = true;
        instructions.ForeColor = Classic.Navy;
        instructions.Margin = new Padding(0, 0, 0, 3);
        transcript.Dock = DockStyle.Fill;
        transcript.Margin = Padding.Empty;
        transcript.BackColor = Color.White;
        transcript.BorderStyle = BorderStyle.Fixed3D;
        transcript.ReadOnly = true;
        transcript.DetectUrls = false;
        transcript.HideSelection = false;
        transcript.AccessibleName = "Conversation transcript";
        feed.Controls.Add(instructions, 0, 0);
        feed.Controls.Add(transcript, 0, 1);
        feedGroup.Controls.Add(feed);
        layout.Controls.Add(feedGroup, 0, 0);

        var composeGroup = Classic.Group("Message");
        composeGroup.Margin = Padding.Empty;
        var compose = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        compose.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        compose.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
        compose.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        compose.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));
        draft.Dock = DockStyle.Fill;
        draft.Margin = Padding.Empty;
        draft.Multiline = true;
        draft.AcceptsReturn = true;
        draft.ScrollBars = ScrollBars.Vertical;
        // Matches the 1500 shown in the character counter.
        draft.MaxLength = Wire.MessageCharacters;
        draft.AccessibleName = "Message text";
        compose.Controls.Add(draft, 0, 0);
        compose.SetColumnSpan(draft, 2);
        count.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        count.ForeColor = Classic.GrayText;
        count.Margin = new Padding(0, 0, 0, 4);
        send.Dock = DockStyle.Fill;
        send.Margin = new Padding(0, 6, 0, 0);
        compose.Controls.Add(count, 0, 1);
        compose.Controls.Add(send, 1, 1);
        composeGroup.Controls.Add(compose);
        layout.Controls.Add(composeGroup, 0, 1);
        return layout;
    }

    private Control BuildStatusBar()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(4, 1, 4, 3),
            Margin = Padding.Empty
        };
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The relay state keeps a fixed 158-pixel cell; the general status takes the remaining
        // width and is ellipsised when too long.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
        foreach (var label in new[] { status, relayStatus })
        {
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Dock = DockStyle.Fill;
            label.BackColor = Classic.Face;
            label.BorderStyle = BorderStyle.Fixed3D;
            label.Padding = new Padding(4, 0, 0, 0);
            label.Margin = new Padding(0, 0, 2, 0);
            bar.Controls.Add(label);
        }
        return bar;
    }

    private async void Pair(bool create)
    {
        using var dialog = new InvitationDialog(create, relayAddress);
        // Cancelling the dialog, or OK without a connection, leaves any current conversation
        // untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Connection is null) return;
        // The old connection is disposed and the UI reset before the new one is stored, so its
        // transcript and presence never mix with the new conversation.
        Disconnect();
        connection = dialog.Connection;
        instructions.Text = create
            ? $"Copy the invitation and share it privately with {dialog.Connection.Peer}."
            : $"Opening your conversation with {dialog.Connection.Peer}...";
        status.Text = "Connecting to " + dialog.Connection.Relay.Authority + "...";
        relayStatus.Text = "Connecting";
        RefreshActions();
        // The timer drives later polls; the explicit call polls at once instead of waiting two
        // seconds.
        timer.Start();
        await PollAsync();
    }

    private void CopyInvitation()
    {
        if (connection is null) return;
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard,
            // which is reported instead of crashing.
            Clipboard.SetText(connection.Code);
            status.Text = $"Invitation copied. Share it privately with {connection.Peer}.";
        }
        catch (ExternalException)
        {
            MessageBox.Show(this, "Windows could not open the clipboard. Try copying again.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Captures the connection first so that, after the await, it can tell whether the user
    /// disconnected or paired again in the meantime.
    /// </summary>
    private async Task PollAsync()
    {
        var current = connection;
        // The Polling flag on the connection keeps timer ticks from starting a second request
        // while one is outstanding.
        if (current is null || current.Polling) return;
        current.Polling = true;
        try
        {
            var inbox = await current.PollAsync();
            // A replaced connection's inbox is discarded; the finally block still clears its
            // Polling flag.
            if (!ReferenceEquals(connection, current)) return;
            // Only the first successful poll after connecting or after a failure rewrites the
            // status; later polls leave the last send message in place.
            if (!current.Ready) status.Text = $"Connected as {current.Self}";
            current.Ready = true;
            foreach (var message in inbox.Messages)
            {
                // Null entries and envelopes for which Open returns null are skipped instead of
                // stopping the batch.
                if (message is null) continue;
                var text = current.Open(message);
                if (text is not null) AppendMessage(current.Peer, text);
            }
            relayStatus.Text = "Relay connected";
            // Runs after Ready is set, so the own label reads "Connected (you)".
            SetPresence(current, inbox.PeerOnline);
            instructions.Text = inbox.PeerOnline || receivedMessage
                ? $"Private conversation with {current.Peer}"
                : $"Waiting for {current.Peer}. Share the invitation to connect.";
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException)
        {
            if (!ReferenceEquals(connection, current)) return;
            // Clearing Ready disables Send through RefreshActions until a poll succeeds again.
            current.Ready = false;
            relayStatus.Text = "Retrying relay";
            status.Text = "Cannot reach the relay at " + current.Relay.Authority + ". Retrying...";
            SetPresence(current, false);
        }
        finally
        {
            current.Polling = false;
            if (ReferenceEquals(connection, current)) RefreshActions();
        }
    }

    private void SetPresence(Connection current, bool online)
    {
        // Example: with Self as Renrono, the renrono label gets the own state and telmerio shows
        // the peer as Online or Offline.
        var self = current.Self == Person.Renrono ? renrono : telmerio;
        var peer = current.Self == Person.Renrono ? telmerio : renrono;
        self.ForeColor = Classic.Navy;
        self.Text = current.Ready ? "Connected (you)" : "Connecting (you)";
        peer.ForeColor = online ? Color.DarkGreen : Classic.GrayText;
        peer.Text = online ? "Online" : "Offline";
    }

    /// <summary>
    /// Both the button and plain Enter arrive here, so checking send.Enabled applies the same
    /// Ready, not-sending and non-empty rules to the keyboard path.
    /// </summary>
    private async Task SendAsync()
    {
        if (!send.Enabled || connection is not { } current) return;
        var message = draft.Text.Trim();
        // While Sending is set, RefreshActions makes the draft read-only, so the text cannot
        // change and clear pendingSend mid-send.
        current.Sending = true;
        status.Text = "Sending encrypted message...";
        RefreshActions();
        try
        {
            // Seals only when nothing is cached; after a failure the same envelope is sent again.
            pendingSend ??= current.Seal(message);
            await current.SendAsync(pendingSend);
            // If the conversation was replaced during the send, the message is not appended to the
            // new conversation's transcript.
            if (!ReferenceEquals(connection, current)) return;
            AppendMessage(current.Self, message);
            // Clearing fires TextChanged, which drops pendingSend and resets the counter to 0.
            draft.Clear();
            status.Text = "Message accepted by relay";
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            if (ReferenceEquals(connection, current)) status.Text = "Delivery could not be confirmed. Select Send to retry.";
        }
        finally
        {
            // Runs on success and failure so the draft and Send button are never left locked.
            current.Sending = false;
            if (ReferenceEquals(connection, current))
            {
                RefreshActions();
                draft.Focus();
            }
        }
    }

    /// <summary>
    /// Each entry is a bold, coloured speaker line with the local short time, then the body in the
    /// window font, then a blank line.
    /// </summary>
    private void AppendMessage(Person speaker, string message)
    {
        receivedMessage = true;
        // Moving an empty selection to the end makes the following SelectionFont and
        // SelectionColor apply to the appended text only.
        transcript.SelectionStart = transcript.TextLength;
        transcript.SelectionLength = 0;
        transcript.SelectionFont = speakerFont;
        // Renrono lines are navy and any other speaker is green, whichever side is the local user.
        transcript.SelectionColor = speaker == Person.Renrono ? Classic.Navy : Color.FromArgb(31, 98, 54);
        transcript.AppendText($"{speaker}   [{DateTime.Now:t}]\n");
        transcript.SelectionFont = Font;
        transcript.SelectionColor = SystemColors.WindowText;
        transcript.AppendText(message + "\n\n");
        transcript.ScrollToCaret();
    }

    private void Disconnect()
    {
        timer.Stop();
        // The field is cleared before disposing, so a poll or send still awaiting sees a different
        // connection and leaves the UI alone.
        var connection = this.connection;
        this.connection = null;
        connection?.Dispose();
        pendingSend = null;
        receivedMessage = false;
        transcript.Clear();
        // Clearing the draft also drops pendingSend through TextChanged; pendingSend is cleared
        // explicitly as well.
        draft.Clear();
        renrono.Text = telmerio.Text = "Not connected";
        renrono.ForeColor = telmerio.ForeColor = Classic.GrayText;
        instructions.Text = "Start a conversation from the File menu.";
        status.Text = "Ready";
        relayStatus.Text = "Offline";
        RefreshActions();
    }

    /// <summary>
    /// Recomputes every enabled state from connection, Ready, Sending and the draft text; it is
    /// called after each change to any of them.
    /// </summary>
    private void RefreshActions()
    {
        copy.Enabled = copyMenu.Enabled = disconnect.Enabled = connection is not null;
        draft.Enabled = connection is not null;
        draft.ReadOnly = connection?.Sending == true;
        // Example: a ready, idle connection with a draft of only spaces keeps Send disabled.
        send.Enabled = connection is { Ready: true, Sending: false } && !string.IsNullOrWhiteSpace(draft.Text);
    }

    private static string ReadDefaultRelay()
    {
        try
        {
            // Only scheme, host and port of the parsed relay are kept; any path in the file is
            // dropped.
            if (Wire.TryParseRelay(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Wire.RelaySettingsFile)), out var relay))
                return relay.GetLeftPart(UriPartial.Authority);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        return Wire.DefaultRelay;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the connection before disposing it, as in Disconnect, so pending awaits
            // stop updating the closing window.
            var connection = this.connection;
            this.connection = null;
            connection?.Dispose();
            timer.Dispose();
            speakerFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
