/*
 * Tests of the window's jobs under Xvfb. ChatWindows, made as Program.Main makes its one, are
 * driven on an STA thread through their own controls, found by caption or AccessibleName, and each
 * modal InvitationDialog is answered from inside the test once it shows.
 */
namespace ChatOtp.Tests;

using System.Reflection;
using System.Runtime.ExceptionServices;

[Collection("Relay")]
public class WindowTests(RelayFixture relay) {
    /// <summary>
    /// First exception from the STA thread, a timer tick or Application.ThreadException; later ones
    /// are dropped by ??= and the first is rethrown on the test thread.
    /// </summary>
    Exception? failure;

    [Fact]
    public void ARemoteHttpRelayIsRefusedInsideTheDialog() => OnStaThread(() => {
        using var window = Show();
        Answer(window, "&New invitation...", dialog => {
            // A remote http address must be refused inside the dialog: it stays visible after
            // Create and names the https requirement.
            Find<TextBox>(dialog, "Relay address").Text = "http://relay.example.com";
            Click(dialog, "&Create");
            Assert.True(dialog.Visible);
            Assert.Contains(Labels(dialog), text => text.StartsWith("Enter the relay's HTTPS address"));
            Click(dialog, "Cancel");
        });
        // No invitation was made, so the window still has nothing to copy.
        Assert.False(Find<Button>(window, "&Copy invitation").Enabled);
        Assert.Contains("Ready", Labels(window));
    });

    [Fact]
    public void TwoWindowsPairTalkAndDisconnect() => OnStaThread(() => {
        using var renrono = Show();
        using var telmerio = Show();
        Answer(renrono, "&New invitation...", dialog => {
            // The relay address comes from the settings file RelayFixture wrote beside the
            // program.
            Assert.Equal(relay.Address, Find<TextBox>(dialog, "Relay address").Text);
            Assert.Equal(Person.Renrono, Find<ComboBox>(dialog, "Connect as").SelectedItem);
            Click(dialog, "&Create");
        });
        Until(() => Labels(renrono).Contains("Connected as Renrono"));
        Click(renrono, "&Copy invitation");
        Answer(telmerio, "&Use invitation...", dialog => {
            // Reading the clipboard needs the STA thread OnStaThread provides.
            Find<TextBox>(dialog, "Invitation code").Text = Clipboard.GetText();
            Assert.Equal(Person.Telmerio, Find<ComboBox>(dialog, "Connect as").SelectedItem);
            Click(dialog, "&Connect");
        });
        Until(() => Labels(telmerio).Contains("Connected as Telmerio") &&
            Find<Label>(renrono, "Telmerio connection status").Text == "Online");

        var draft = Find<TextBox>(renrono, "Message text");
        draft.Text = "Hello, Telmerio";
        // "Hello, Telmerio" is 15 characters.
        Assert.Contains("15 / 1500", Labels(renrono));
        // OnKeyDown is protected, so reflection is used to press Enter in the draft the way a user
        // would.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(draft, [new KeyEventArgs(Keys.Enter)]);
        Until(() => Transcript(telmerio).Contains("Hello, Telmerio") && Transcript(renrono).Length > 0);
        Assert.StartsWith("Renrono   [", Transcript(telmerio));
        Assert.StartsWith("Renrono   [", Transcript(renrono));
        // After sending, the draft is emptied and the counter drops back to zero.
        Assert.Contains("0 / 1500", Labels(renrono));
        Find<TextBox>(telmerio, "Message text").Text = "Hello, Renrono";
        Click(telmerio, "&Send");
        Until(() => Transcript(renrono).Contains("Telmerio   [") &&
            Transcript(renrono).EndsWith("Hello, Renrono\n\n"));

        // A draft of spaces alone counts as empty and disables Send.
        draft.Text = "   ";
        Assert.False(Find<Button>(renrono, "&Send").Enabled);

        // Disconnect sits in a menu drop-down, so every top-level menu's items are searched and
        // exactly one must match.
        renrono.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
            .SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>())
            .Single(item => item.Text == "&Disconnect").PerformClick();
        Assert.Empty(Transcript(renrono));
        Assert.Equal("Not connected", Find<Label>(renrono, "Renrono connection status").Text);
        Assert.Equal("Not connected", Find<Label>(renrono, "Telmerio connection status").Text);
        Assert.Contains("Ready", Labels(renrono));
        Assert.Contains("Offline", Labels(renrono));
    });

    /// <summary>
    /// Windows Forms needs an STA thread; Join blocks the test until the body ends, and
    /// ExceptionDispatchInfo rethrows any failure with its original stack.
    /// </summary>
    void OnStaThread(Action body) {
        var thread = new Thread(() => {
            // An exception in an event handler would otherwise open Mono's error dialog and wait.
            Application.ThreadException += (_, e) => failure ??= e.Exception;
            try { body(); } catch (Exception exception) { failure ??= exception; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Show rather than ShowDialog, so no modal loop blocks the test thread.
    /// </summary>
    static ChatWindow Show() {
        var window = new ChatWindow();
        window.Show();
        return window;
    }

    /// <summary>Clicks the opener, then answers the dialog it shows from inside the modal loop.</summary>
    void Answer(Form window, string opener, Action<Form> answer) {
        // Clicking the opener blocks inside the dialog's modal loop; this Windows Forms timer is
        // driven by that loop, so every 50 ms it can look for the visible InvitationDialog and
        // answer it.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) => {
            if (Application.OpenForms.OfType<InvitationDialog>().FirstOrDefault(form => form.Visible) is not { } dialog) return;
            timer.Stop();
            try { answer(dialog); } catch (Exception exception) { failure ??= exception; }
            // A dialog still open after the answer would keep the test waiting.
            if (dialog.DialogResult == DialogResult.None) dialog.Close();
        };
        timer.Start();
        Click(window, opener);
        // Click returns only once the dialog has closed, so a failure from the answer surfaces
        // here.
        Assert.Null(failure);
    }

    void Until(Func<bool> condition) {
        // Checks every 20 ms for up to 20 seconds, pumping messages with DoEvents so the windows'
        // timers and network callbacks can run.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(20)) {
            Assert.Null(failure);
            Assert.True(DateTime.UtcNow < deadline, "The window did not reach the expected state in time.");
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants, and the root itself is left out.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Matches by AccessibleName or by caption; Single throws when none or more than one control
    /// matches.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control =>
        All(root).OfType<T>().Single(control => control.AccessibleName == name || control.Text == name);

    static void Click(Control root, string caption) => Find<Button>(root, caption).PerformClick();

    static string[] Labels(Control root) => All(root).OfType<Label>().Select(label => label.Text).ToArray();

    static string Transcript(Control window) => Find<RichTextBox>(window, "Conversation transcript").Text;
}
