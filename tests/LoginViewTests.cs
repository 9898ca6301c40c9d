/*
 * Drives the login form in three steps: a wrong password posts a message and keeps the data list
 * hidden, the right password shows the list, and the list rows are then read back as a map from
 * data key to value.
 */
using System.Linq;
using System.Windows.Forms;
using Torrozo.Core.Backend;
using Xunit;

namespace TritonC.RT.Tests
{
    public class LoginViewTests : AppTest
    {
        [Fact]
        public void LoginRefusesWrongAccountAndListsDataAfterGoodOne()
        {
            UserLoginView.Display();
            var view = Application.OpenForms.OfType<UserLoginView>().Single();
            view.UserName.Text = "admin";
            view.Password.Text = "wrong";
            view.LoginButton.PerformClick();
            Assert.Equal("Wrong user name or password", view.Message.Text);
            Assert.False(view.DataList.Visible);

            view.Password.Text = "admin";
            view.LoginButton.PerformClick();
            Assert.True(view.DataList.Visible);
            // Keys the rows by item text and takes the second column as the value, so a duplicate
            // key in the list would make ToDictionary throw.
            var rows = view.DataList.Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
            Assert.Equal("Idle", rows["PM.State"]);
            Assert.Contains("IO.AI_Chamber_real_pressure_fb_", rows.Keys);
            // StopUpdate is called before Close, so the view's updates end before the form does.
            UserLoginView.StopUpdate();
            view.Close();
        }
    }
}
