using System.Diagnostics;
using System.Windows.Forms;
using DltIdNet;
using Xunit;

public class DltIdTests
{
	// Presses Return in the window with that title once it shows, as a user would.
	static Process Dismiss(string title)
	{
		return Process.Start("xdotool", "search --sync --name \"^" + title + "$\" windowfocus --sync key Return");
	}

	[Fact]
	public void TopMostMessageBoxShowsTitledWindowAndReturnsOk()
	{
		Dismiss("Prueba DltId");
		Assert.Equal(DialogResult.OK, TopMostMessageBox.Show("Mensaje", "Prueba DltId", MessageBoxButtons.OK));
	}
}
