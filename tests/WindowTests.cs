/*
 * Shows the main window without a running message loop and checks it. Started hidden, it stays
 * invisible after Show. Shown normally, its sign-in button starts pairing, which brings up a
 * six-digit code and a cancel button and hides the sign-in button.
 */
using System.Text.RegularExpressions;
using Companion;

public class WindowTests
{
    /// <summary>
    /// Lists every descendant control, each just before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Application.DoEvents processes pending window messages on every poll, so the form updates
    /// while the test waits.
    /// </summary>
    private static void Pump(Func<bool> condition) => StandIns.WaitFor(() =>
    {
        Application.DoEvents();
        return condition();
    });

    [Fact]
    public void WindowShowsSignInAndItsButtonStartsPairing()
    {
        using var server = StandIns.Server();
        string settings = StandIns.Settings(server.BaseUrl, null);
        var tray = new MainForm(new ClientController(settings), startHidden: true);
        tray.Show();
        Assert.False(tray.Visible);
        tray.Close();

        var controller = new ClientController(settings);
        var form = new MainForm(controller, startHidden: false);
        controller.Start();
        form.Show();
        var signIn = (Button)form.Controls.Find("signin.start", true).Single();
        Pump(() => signIn.Visible);
        signIn.PerformClick();
        Pump(() => All(form).Any(c => c is Label { Visible: true } l && Regex.IsMatch(l.Text, @"^\d{6}$")));
        Assert.True(form.Controls.Find("signin.cancel", true).Single().Visible);
        Assert.False(signIn.Visible);
        form.Close();
    }
}
