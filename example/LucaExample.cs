using System;
using System.Text;
using System.Windows.Forms;

using CoreLUCA;

namespace LucaExample
{
	/// <summary>
	/// A form that hosts a VportCtrl: it opens the link given as the first argument, writes each
	/// event of the control into a text box and echoes what comes back to the peer.
	/// </summary>
	public class EchoForm : Form
	{
		VportCtrl port;
		TextBox   log;
		string    link;

		public EchoForm(string link_)
		{
			link = link_;
			port = new VportCtrl();
			log  = new TextBox();
			log.Multiline  = true;
			log.ReadOnly   = true;
			log.ScrollBars = ScrollBars.Vertical;
			log.Dock       = DockStyle.Fill;
			Controls.Add(log);
			Controls.Add(port);
			Text = "LUCA echo " + link;

			// The events come on the library's own thread.
			port.OnCONNECT    += delegate { Post("OnCONNECT"); };
			port.OnDISCONNECT += delegate { Post("OnDISCONNECT"); };
			port.OnCANREAD    += delegate { Post("OnCANREAD"); };
			port.OnCANWRITE   += delegate { Post("OnCANWRITE"); };
			port.OnERROR      += delegate { Post("OnERROR"); };
			port.OnNONSTD     += delegate { Post("OnNONSTD"); };
			port.OnPROTOCOL   += delegate { Post("OnPROTOCOL"); };
		}

		void Post(string name)
		{
			BeginInvoke(new MethodInvoker(delegate { Happened(name); }));
		}

		void Show(string text)
		{
			log.AppendText(text + Environment.NewLine);
		}

		void Happened(string name)
		{
			Show(name);
			if(name != "OnCANREAD")
				return;
			byte[] data = new byte[256];
			while(port.Vstat(Vactions.V_RBPENDING) > 0)
			{
				int n = port.Vread(ref data, data.Length);
				if(n <= 0)
					break;
				port.Vwrite(data, n);
				Show("echo: " + Encoding.ASCII.GetString(data, 0, n).TrimEnd());
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			string error;
			if(port.Vopen(link) < 0)
			{
				port.Verror(out error);
				Show("Vopen " + link + " failed: " + error);
			}
			else
				Show("Vopen " + link);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			port.Vclose();
			base.OnFormClosed(e);
		}

		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new EchoForm(args.Length > 0 ? args[0] : ""));
		}
	}
}
