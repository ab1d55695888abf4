/*
 * Drives the private Main of the ShopWindow assembly through reflection and checks its shell
 * window and the private IsShop host check. A WinForms timer started before Main runs inside
 * Main's message loop. On its first tick it answers the runtime dialog with No and reads the
 * shell's private fields; on the next tick it closes the shell so Main returns and the assertions
 * can run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ShellTests
{
    /// <summary>
    /// One flag set finds private instance and static members, so it serves the nested Shell type,
    /// its fields and the static IsShop.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// throwOnError makes a missing assembly or type fail when the class initializes, instead of
    /// leaving a null that fails later.
    /// </summary>
    static readonly Type Program = Type.GetType("Program, ShopWindow", throwOnError: true);
    static readonly Type Shell = Program.GetNestedType("Shell", Private);

    static T Field<T>(Form shell, string name) => (T)Shell.GetField(name, Private).GetValue(shell);

    /// <summary>
    /// Without the WebView2 Runtime (as on Linux) Main shows the shell, offers the runtime's
    /// download page, and closes the shell when the user answers No.
    /// </summary>
    [Fact]
    public void Start_WithoutRuntime_ShowsShellOffersRuntimeAndCloses()
    {
        Form shell = null, box = null;
        string message = null, answers = null;
        bool webFills = false, offlineAtStart = true, offlineAfterRetry = true, stayedOpen = false;
        Exception error = null;
        var timer = new Timer { Interval = 500 };
        // Any tick that finds the box already recorded means the shell outlived the dialog, so
        // stayedOpen is set and the shell is closed to end Main. If no second form exists, the
        // shell is closed at once and answers stays null, which fails the test.
        timer.Tick += (_, _) => {
            shell = Application.OpenForms.Cast<Form>().Single(f => f.GetType() == Shell);
            if (box != null) { stayedOpen = true; shell.Close(); return; }
            box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != shell);
            if (box == null) { shell.Close(); return; }
            // Setting DialogResult ends the modal dialog when its loop next checks, declining the
            // download page.
            box.DialogResult = DialogResult.No;
            // Sorting descending gives "Yes No" whatever order the buttons have in Controls.
            answers = string.Join(" ", box.Controls.OfType<Button>().Select(b => b.Text).OrderByDescending(t => t));
            try
            {
                var web = Field<Control>(shell, "web");
                webFills = web.Parent == shell && web.Dock == DockStyle.Fill && web.Bounds == shell.ClientRectangle;
                var offline = Field<Panel>(shell, "offline");
                offlineAtStart = offline.Visible;
                message = offline.Controls.OfType<Label>().Single().Text;
                // The runtime box disables the shell, so the click goes straight to OnClick.
                var retry = offline.Controls.OfType<Button>().Single(b => b.Text == "Try again");
                // The panel is shown first so that a retry that hides it shows up as false.
                offline.Visible = true;
                typeof(Button).GetMethod("OnClick", Private).Invoke(retry, new object[] { EventArgs.Empty });
                offlineAfterRetry = offline.Visible;
            }
            catch (Exception e) { error = e; }
        };
        // Records exceptions raised on the UI thread during Main so that Assert.Null can report
        // them.
        Application.ThreadException += (_, e) => error = e.Exception;
        timer.Start();
        // Blocks until the message loop ends, which happens once the timer closes the shell.
        Program.GetMethod("Main", Private).Invoke(null, null);
        timer.Dispose();

        Assert.Null(error);
        Assert.Equal("Yes No", answers);
        Assert.False(stayedOpen, "the shell stayed open after the runtime box");
        Assert.True(webFills, "the web view does not fill the shell");
        Assert.False(offlineAtStart);
        Assert.Contains("internet connection", message);
        Assert.False(offlineAfterRetry);
    }

    /// <summary>
    /// Hosts under storefront.example pass. Look-alike hosts with an extra prefix or suffix fail,
    /// and so do relative paths and text that is not a URI.
    /// </summary>
    [Theory]
    [InlineData("https://shop.storefront.example/shop", true)]
    [InlineData("https://m.storefront.example/cart", true)]
    [InlineData("https://example.com/", false)]
    [InlineData("https://evilstorefront.example/", false)]
    [InlineData("https://shop.storefront.example.evil.com/", false)]
    [InlineData("https://shop.storefront.example-evil.com/", false)]
    [InlineData("/shop", false)]
    [InlineData("not a uri", false)]
    public void IsShop_KeepsOnlyShopHostsInTheWindow(string uri, bool shop) =>
        Assert.Equal(shop, Shell.GetMethod("IsShop", Private).Invoke(null, new object[] { uri }));
}
