using System.Linq;
using System.Windows.Forms;
using RalsaVia.UI;
using Xunit;

namespace RalsaVia.UI.Tests
{
    public class RalsaViaUITests
    {
        [Fact]
        public void PortalRequiresUpdateControl_ShowsBothVersionsAndExitClosesTheHostForm()
        {
            var form = new Form();
            var control = new PortalRequiresUpdateControl("1.2.0", "1.3.0");
            form.Controls.Add(control);
            form.Show();

            var labels = control.Controls.OfType<Label>().Select(l => l.Text).ToList();
            Assert.Contains("Installed Version: 1.2.0    Detected Version: 1.3.0", labels);
            var buttons = control.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToList();
            Assert.Equal(new[] { "Exit RalsaVia", "Update RalsaVia" }, buttons.Select(b => b.Text).OrderBy(t => t));

            buttons.Single(b => b.Text == "Exit RalsaVia").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
