using System;
using System.Reflection;
using System.Windows.Forms;

using SoltaVo.LanguageData;

namespace PNAdminClient
{
	/// <summary>
	/// The About dialog: product name, version, operating system and copyright, in the current
	/// interface language each time it is shown.
	/// </summary>
	public class AboutBox : Form
	{
		private Label	mLblAbout = new Label();
		private Button	mBtnOk = new Button();

		public AboutBox()
		{
			// Setting DialogResult makes a click on OK close a modal dialog with OK.
			mBtnOk.DialogResult = DialogResult.OK;
			mBtnOk.Dock = DockStyle.Bottom;
			mLblAbout.Dock = DockStyle.Fill;
			mLblAbout.Padding = new Padding(10);

			this.Controls.Add(mLblAbout);
			this.Controls.Add(mBtnOk);
			this.AcceptButton = mBtnOk;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = this.MinimizeBox = this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new System.Drawing.Size(420, 180);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			if (this.Visible)
			{
				UILangMsg msg = UILangMsg.Instance();
				Assembly assembly = Assembly.GetExecutingAssembly();
				object[] copyright = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);

				this.Text = msg.GetMsg(SupportedMsgAdmin.ABOUT_ABOUT);
				mBtnOk.Text = msg.GetMsg(SupportedMsgAdmin.BTN_OK);
				mLblAbout.Text = msg.GetMsg(SupportedMsgAdmin.APP_NAME) + "\n\n" +
					msg.GetMsg(SupportedMsgAdmin.ABOUT_VERSION) + ": " + assembly.GetName().Version + "\n" +
					msg.GetMsg(SupportedMsgAdmin.ABOUT_OPERATING_SYSTEMS) + ": " + Environment.OSVersion + "\n" +
					msg.GetMsg(SupportedMsgAdmin.ABOUT_COPYRIGHT) + ": " +
					(copyright.Length > 0 ? ((AssemblyCopyrightAttribute)copyright[0]).Copyright : string.Empty);
			}
			base.OnVisibleChanged(e);
		}
	}
}
