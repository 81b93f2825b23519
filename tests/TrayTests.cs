using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SolvaLix.Tests {
    public class TrayTests {
        static object Field(object o, string name) {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void StartsInStartingStateWhenNoServerAnswers() {
            using (TrayApp app = new TrayApp(1, 0)) {
                Application.DoEvents();
                Assert.Equal("易連 啟動中", ((NotifyIcon)Field(app, "icon")).Text);
                Assert.Equal("易連 啟動中", ((ContextMenuStrip)Field(app, "menu")).Items[0].Text);
            }
        }
    }
}
