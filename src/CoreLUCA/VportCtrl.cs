/*
 * Windows Forms control that wraps one Vport and re-exposes its calls and events. The constructor
 * validates a license through LucaLicenseProvider, hands the license key to a new Vport, and
 * attaches a nested listener that re-raises each port event with the control as sender. The V*
 * methods delegate one-to-one to the port, and disposing the control closes the link.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using LUCA;

namespace CoreLUCA
{
	/// <summary>
	/// LicenseManager.Validate in the constructor uses the LicenseProvider attribute to select
	/// LucaLicenseProvider.
	/// </summary>
	[ToolboxBitmap(typeof(VportCtrl), "luca.ico")]
	[LicenseProvider(typeof(LucaLicenseProvider))]
	public class VportCtrl : UserControl
	{
	#region connect/disconnect/data_in/data_out/Protocol stuff goes here
		public event EventHandler OnCONNECT;
		public event EventHandler OnDISCONNECT;
		public event EventHandler OnCANREAD;
		public event EventHandler OnCANWRITE;
		public event EventHandler OnERROR;
		public event EventHandler OnNONSTD;
		public event EventHandler OnPROTOCOL;
	#endregion

		/// <summary>
		/// Because this class is nested, it may raise the control's events directly, which code
		/// outside VportCtrl cannot do; EventArgs are passed through unchanged.
		/// </summary>
		class myportEventListener:VportEventListener
		{
			VportCtrl cntl;
			public myportEventListener(VportCtrl cntl_, Vport port) : base(port)
			{
				cntl = cntl_;
			}
			protected override 
			void OnPROTOCOL(Object sender,EventArgs e)
			{
				if(cntl.OnPROTOCOL != null)
					cntl.OnPROTOCOL(cntl,e);
			}
			protected override 
			void OnNONSTD(Object sender,EventArgs e)
			{
				if(cntl.OnNONSTD != null)
					cntl.OnNONSTD(cntl,e);
			}
			protected override 
			void OnCONNECT(Object sender,EventArgs e)
			{
				if(cntl.OnCONNECT != null)
					cntl.OnCONNECT(cntl,e);
			}
			protected override 
			void OnDISCONNECT(Object sender,EventArgs e)
			{
				if(cntl.OnDISCONNECT != null)
					cntl.OnDISCONNECT(cntl,e);
			}
			protected override 
			void OnERROR(Object sender,EventArgs e)
			{
				if(cntl.OnERROR != null)
					cntl.OnERROR(cntl,e);
			}
			protected override 
			void OnCANWRITE(Object sender,EventArgs e)
			{
				if(cntl.OnCANWRITE != null)
					cntl.OnCANWRITE(cntl,e);
			}
			protected override 
			void OnCANREAD(Object sender,EventArgs e)
			{
				if(cntl.OnCANREAD != null)
					cntl.OnCANREAD(cntl,e);
			}
		}

		/// <summary>
		/// Kept so Dispose can release it.
		/// </summary>
		private License license;

		private System.ComponentModel.Container components;
		private Vport port;
		myportEventListener portEvents;

		public VportCtrl()
		{
			// Needed for Windows Forms Designer support on .NET
			InitializeComponent();
			// Validate throws if the provider gives no license; LucaLicenseProvider always returns
			// one, though its key may be empty.
			license =  LicenseManager.Validate(typeof(VportCtrl), this);
			// The key constructor passes this string to the native open call and sets the static
			// flag for the whole process.
			port = new Vport(license != null ? license.LicenseKey : "");

			// The listener subscribes before any Vopen, so events raised after the first open
			// reach the control.
			portEvents = new myportEventListener(this, port);
		}


		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{

			if( disposing )
			{
				// An open link is closed with the control.
				port.Vclose();
				// License is disposed and cleared, so a repeated Dispose skips it.
				if(license != null) 
				{
					license.Dispose();
					license = null;
				}
				if(components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(VportCtrl));
			this.BackgroundImage = ((System.Drawing.Bitmap)(resources.GetObject("$this.BackgroundImage")));
			this.Name = "VportCtrl";
			this.Size = new System.Drawing.Size(32, 32);
			this.Resize += new System.EventHandler(this.VportCtrl_Resize);
		}
		#endregion
	
		#region    wrapping and exporting some internals
		public int Vopen(string link)
		{
			return port.Vopen(link);
		}

		public int Vclose()
		{
			return port.Vclose();
		}

		public int Vpush(int over, string link_identifier)
		{
			return port.Vpush(over, link_identifier);
		}

		/// <summary>
		/// data is not reassigned; the array is handed to Vport.Vread as it is.
		/// </summary>
		public int Vread(ref byte[] data, int len)
		{
			return port.Vread(data, len);
		}

		public int Vwrite(byte[] data, int len)
		{
			return port.Vwrite(data, len);
		}

		public int Vsetpar(string parameter)
		{
			return port.Vsetpar(parameter);
		}

		public int Vgetpar(string parameter, out string val)
		{
			return port.Vgetpar(parameter, out val);
		}

		public int Verror(out string errorstring)
		{
			return port.Verror(out errorstring);
		}

		public int Vstat(Vactions code)
		{
			return port.Vstat(code);
		}
		
		public int Vctl(Vactions code, int arg)
		{
			return port.Vctl(code, arg);
		}

		/// <summary>
		/// Takes no port, so the wait is not tied to this control's link.
		/// </summary>
		public static int Vwait(int eventmask, int timeout)
		{
			return Vport.Vwait(eventmask, timeout);
		}
		#endregion

		/// <summary>
		/// Forces the control back to 32x32 on every resize, the same size InitializeComponent
		/// sets.
		/// </summary>
		private void VportCtrl_Resize(object sender, System.EventArgs e)
		{
			this.Height = 32;
			this.Width  = 32;					
		}
	}
}
