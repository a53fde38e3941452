/*
 * Wraps the native luca.dll link functions, bound by ordinal, in a managed port object. A Vport
 * holds one native port handle, which stays -1 until Vopen or Vpush returns a non-negative handle.
 * Each instance method passes that handle to the matching native call and returns its integer
 * result, where negative values are error codes. After a successful open, _initport registers
 * delegates that turn native callbacks into .NET events, and VportEventListener subscribes to all
 * seven of them as overridable methods. Before the first real open in the process, a key string is
 * passed once to the native open call, guarded by a static flag.
 */
using System;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CoreLUCA
{
	/// <summary>
	/// Signature the native library calls back with: the port handle and the user value registered
	/// along with the callback.
	/// </summary>
	public delegate void Vcallback(int port, int userptr);
	
	/// <summary>
	/// Each value is a single bit, so the flags can be OR'd into one event mask.
	/// </summary>
	public enum Vevents
	{
		V_CONNECT    = 0x0001,
		V_CANREAD    = 0x0002,
		V_CANWRITE   = 0x0004,
		V_DISCONNECT = 0x0008,
		V_ERR        = 0x0010,
		V_NONSTD     = 0x0020,
		V_PROTOCOL   = 0x0040
	}

	/// <summary>
	/// Internal, so callers outside this assembly compare raw ints; within this code, Vpush's
	/// VE_INVALID_PARAM is the only one the wrapper returns itself.
	/// </summary>
	enum Verrorcodes
	{
		VE_INVALID_PARAM	= -10001,
		VE_INVALID_PORT		= -10002,
		VE_MAX_PORTS		= -10003,
		VE_NO_MEMORY		= -10004,
		VE_BUFFER_FAIL		= -10005,

		VE_SYNTAX		    = -10010,
		VE_SYNTAX_PARAMETER	= -10011,
		VE_SYNTAX_VALUE		= -10012,
		VE_SYNTAX_ADDRESS	= -10013,
		VE_TOO_LONG			= -10014,

		VE_IO_FAIL			= -10016,
		VE_TIMEOUT			= -10017,
		VE_TOO_SMALL		= -10018,
		VE_VALUE_RANGE		= -10020,

		VE_NO_SUCH_PARAMETER = -10021,
		VE_READ_ONLY		= -10022,

		VE_UNIMP			= -10099,

		VE_ABORT			= -20001,	
		VE_MODULE_NOT_FOUND	= -20002,
		VE_DRIVER_FAILED	= -20003,
		VE_MODULE_FAILED	= -20005,
		VE_PUSHED			= -20006,
		VE_NO_ADDRESS		= -20007,
		VE_NO_MODULE		= -20008,

		VE_BUSY				= -21000,
		VE_NO_ANSWER		= -21001,
		VE_NO_SUCH_ADDRESS	= -21002,
		VE_DIAL_LOCKED		= -21003,
		VE_NO_DIALTONE		= -21004,
		VE_LISTEN			= -21005,
		VE_DISCONNECT		= -21006,

		VE_PROTOCOL			= -22000,
		
		VE_ACCESS_DENIED	= -23001,
		VE_AUTHORIZATION	= -23002,
		VE_MODULE_NOT_REGISTERED = -23003
	}
	
	/// <summary>
	/// Codes for Vstat and Vctl; _initport sets V_RTIMEOUT, V_WTIMEOUT and V_PTIMEOUT to 1000 after
	/// each successful open, and Vwait reads V_UPTR for the handle it gets back.
	/// </summary>
	public enum Vactions
	{ 
	                                     
		V_RCPENDING = 0x201001,      // 0  Zeichen im Empfangspuffer
		V_RBPENDING = 0x201002,      // 0  Bytes im Empfangspuffer
		V_TCPENDING = 0x201003,      // 0  Zeichen im Sendepuffer
		V_TBPENDING = 0x201004,      // 0  Bytes im Sendepuffer
		V_TCFREE    = 0x201005,      // 0  Freie Zeichen im Sendepuffer

		V_ONLINE    = 0x201006,      // 0  Online-Status

		V_REMPTY    = 0x201007,      // 0  Empfangspuffer leer
		V_TEMPTY    = 0x201008,      // 0  Sendepuffer leer

		V_RCTOTAL   = 0x201009,      // 0  Empfangene Zeichen insgesamt  
		V_RBTOTAL   = 0x20100A,      // 0  Empfangene Bytes insgesamt  
		V_TCTOTAL   = 0x20100B,      // 0  Gesendete Zeichen insgesamt  
		V_TBTOTAL   = 0x20100C,      // 0  Gesendete Bytes insgesamt  

		V_EVENT     = 0x20100F,      // 0

		V_LASTERROR = 0x201010,      // 0

		V_RTIMEOUT  = 0x201011,      // 50  
		V_WTIMEOUT  = 0x201012,      // 50  
		V_PTIMEOUT  = 0x201013,      // 50  
		V_BLOCKING  = 0x201014,      // 0  
		V_RFLUSH    = 0x201015,      // 0  
		V_WFLUSH    = 0x201016,      // 0  
		V_DRAIN     = 0x201017,      // 0  
		V_ABORT     = 0x201019,      // 0  

		V_UPTR      = 0x201020,

		V_CTIMEOUT  = 0x201021,   // 10000ms
      
		V_EVONCE    = 0x201022,      // 0 - event Mode: 0 repeat, 1 once
      
		V_ACTIVE    = 0x201023,      // r/o 

		V_VERSION   = 0x201024,      // programming interface version
	}

	/// <summary>
	/// Subscribes to all seven events of one Vport in its constructor and routes each one to a
	/// virtual no-op handler, so subclasses override only what they need.
	/// </summary>
	public class VportEventListener
	{
		Vport	port;

		/// <summary>
		/// Unsubscribes if Detach was not called explicitly.
		/// </summary>
		~VportEventListener()
		{
			Detach();
		}
		public VportEventListener(Vport port_)
		{
			port = port_;
			port.OnCONNECT	   += new EventHandler(OnCONNECT); 
			port.OnDISCONNECT  += new EventHandler(OnDISCONNECT);
			port.OnERROR	   += new EventHandler(OnERROR);
			port.OnCANWRITE    += new EventHandler(OnCANWRITE);
			port.OnCANREAD     += new EventHandler(OnCANREAD);
			port.OnNONSTD	   += new EventHandler(OnNONSTD);
			port.OnPROTOCOL    += new EventHandler(OnPROTOCOL);
		}
		/// <summary>
		/// Removing with fresh delegates works because delegate equality compares target and
		/// method; port is cleared, so a second call returns early.
		/// </summary>
		public void Detach()
		{
			if(port == null)
				return;
			port.OnCONNECT	   -= new EventHandler(OnCONNECT); 
			port.OnDISCONNECT  -= new EventHandler(OnDISCONNECT);
			port.OnERROR	   -= new EventHandler(OnERROR);
			port.OnCANWRITE    -= new EventHandler(OnCANWRITE);
			port.OnCANREAD     -= new EventHandler(OnCANREAD);
			port.OnNONSTD	   -= new EventHandler(OnNONSTD);
			port.OnPROTOCOL    -= new EventHandler(OnPROTOCOL);
			port = null;
		}
		protected virtual 
		void OnPROTOCOL(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnNONSTD(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnCONNECT(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnDISCONNECT(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnERROR(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnCANWRITE(Object sender,EventArgs e)
		{

		}
		protected virtual 
		void OnCANREAD(Object sender,EventArgs e)
		{

		}
	}

	public class Vport
	{
		/// <summary>
		/// Native handle, where -1 means no open link; Vopen and the finalizer treat only values
		/// &gt;= 0 as open.
		/// </summary>
		int port = -1;

		/// <summary>
		/// Delegates handed to native code are kept in fields so the garbage collector cannot
		/// reclaim them while the native side may still call them.
		/// </summary>
		Vcallback   myOnConnect;
		Vcallback   myOnDisconnect;
		Vcallback   myOnCanRead;
		Vcallback   myOnCanWrite;
		Vcallback   myOnNonStd;
		Vcallback   myOnProtocol;
		Vcallback   myOnError;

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
		/// Native callbacks: each raises its event with this Vport as sender and ignores the port
		/// and user value arguments.
		/// </summary>
		void _connect_cb(int port, int userptr)
		{
			if(OnCONNECT != null)
				OnCONNECT(this,EventArgs.Empty);
		}
		void _canread_cb(int port, int userptr)
		{
			if(OnCANREAD != null)
				OnCANREAD(this,EventArgs.Empty);
		}
		void _canwrite_cb(int port, int userptr)
		{
			if(OnCANWRITE != null)
				OnCANWRITE(this,EventArgs.Empty);
		}
		void _disconnect_cb(int port, int userptr)
		{
			if(OnDISCONNECT != null)
				OnDISCONNECT(this,EventArgs.Empty);
		}
		void _error_cb(int port, int userptr)
		{
			if(OnERROR != null)
				OnERROR(this,EventArgs.Empty);
		}
		void _nonstd_cb(int port, int userptr)
		{
			if(OnNONSTD != null)
				OnNONSTD(this,EventArgs.Empty);
		}
		void _protocol_cb(int port, int userptr)
		{
			if(OnPROTOCOL != null)
				OnPROTOCOL(this,EventArgs.Empty);
		}
		/// <summary>
		/// Process-wide flag: once the key constructor or the first Vopen sets it, no later Vopen
		/// passes a key to internal_Vopen.
		/// </summary>
		private static bool once = false;
		#region protected/private stuff
		/// <summary>
		/// Entry points are bound by ordinal; note that #5 is Vgetpar and #6 is Vsetpar.
		/// </summary>
		[DllImport("luca.dll", EntryPoint="#1")]
		private static extern int internal_Vopen(string link_identifier);
		[DllImport("luca.dll", EntryPoint="#2")]
		private static extern int internal_Vclose(int port);
		[DllImport("luca.dll", EntryPoint="#3")]
		private static extern int internal_Vread(int	port, [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] byte[] buf, int maxlength);
		[DllImport("luca.dll", EntryPoint="#4")]
		private static extern int internal_Vwrite(int port, [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] byte[] buf, int length);
		[DllImport("luca.dll", EntryPoint="#6")]
		private static extern int internal_Vsetpar(int port, [MarshalAs(UnmanagedType.LPStr)] string parameter);
		[DllImport("luca.dll", EntryPoint="#5")]
		private static extern int internal_Vgetpar(int	port, [MarshalAs(UnmanagedType.LPStr)] string parameter, [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] byte[] val);
		[DllImport("luca.dll", EntryPoint="#7")]
		private static extern int internal_Vctl(int	port, int code, int arg);
		[DllImport("luca.dll", EntryPoint="#8")]
		private static extern int internal_Vstat(int port, int code);
		[DllImport("luca.dll", EntryPoint="#9")]
		private static extern int internal_Vsetevent(int port, int evt, Vcallback cb, int userptr);
		[DllImport("luca.dll", EntryPoint="#10")]
		private static extern int internal_Vwait(int eventmask, int timeout);
		[DllImport("luca.dll", EntryPoint="#11")]
		private static extern int internal_Verror(int	port, [MarshalAs(UnmanagedType.LPArray, SizeConst=256)] byte[] errorstring);
		[DllImport("luca.dll", EntryPoint="#12")]
		private static extern int internal_Vpush(int	port, [MarshalAs(UnmanagedType.LPStr)] string link_identifier);
		#endregion
	
      
		/// <summary>
		/// Leaves the key step to the first Vopen, which does it only if no earlier instance has
		/// set the static flag.
		/// </summary>
		public Vport()	// version ohne Schluesselgeneration, falls es ohnehin schon eine gibt
		{}

		/// <summary>
		/// The flag is set before the call, so a later Vopen does not repeat the key step even if
		/// this call throws. The exception is swallowed, and the returned handle is discarded, so
		/// port stays -1.
		/// </summary>
		public Vport(string license) // Konstruktor mit Schlüsselgenerierung
		{
			try
			{
				once = true; // verhindert, dass Vopen nochmals einen Schluessel erzeugt
				internal_Vopen(license);
			}
			catch(Exception) // Aushaengen ist nicht wichtig, wird aber vom Betriebssystem uebernommen...
			{}
		}


		/// <summary>
		/// Closes only a link that is still open; Vclose resets port to -1, so a port that was
		/// closed explicitly is not closed again here.
		/// </summary>
		~Vport()
		{
			if(port >= 0)
				internal_Vclose(port);
		}

		/// <summary>
		/// A call on an instance that is already open returns 0 and keeps the existing link.
		/// </summary>
		public int Vopen(string link_identifier)
		{
			if(port >= 0)
				return 0;
			// On the first open in the process, an object of type LUCA.LUCAKey is created from the
			// entry assembly, and its ToString text is passed to the native open call. If that
			// fails, the error is ignored and the real open still runs.
			if(!once)
			{																
				once = true;   // es wird eine Lizenz erzeugt
				try
				{
					// Verweis auf Schluessel Assembly erstellen 
					internal_Vopen(
						(Activator.CreateInstance(Assembly.GetEntryAssembly().FullName,
		                           "LUCA.LUCAKey").Unwrap()).ToString());
				}
				catch(Exception) // Schluesselgenerierung fehlgeschlagen, kann aber auch funktionieren...
				{}
			}
			// A non-negative handle gets event registration and timeout setup; a negative error
			// code is stored and returned, so the instance stays closed.
			port = internal_Vopen(link_identifier);
			if(port >= 0)
				_initport();
			return port;
		}
		/// <summary>
		/// Checks only that 'over' is non-negative. The native result becomes this instance's
		/// handle and, if it is non-negative, gets the same setup as in Vopen.
		/// </summary>
		public int Vpush(int over, string link_identifier)
		{
			if(over < 0)
				return (int)Verrorcodes.VE_INVALID_PARAM;
			port = internal_Vpush(over, link_identifier);
			if(port >= 0)
				_initport();
			return port;
		}
		public int Vpush(Vport over, string link_identifier)
		{
			// Uses the other instance's handle, so a closed 'over' (-1) yields VE_INVALID_PARAM.
			return Vpush(over.port, link_identifier);
		}

		public int Vclose()
		{
			// The handle is reset whatever the native result is, so the finalizer never closes it
			// a second time.
			int err = internal_Vclose(port);
			port = -1;
			return err;
		}

		public int Vread(byte[] buf, int maxlength)
		{
			// Read, write and parameter calls pass the current handle as it is, so on a closed
			// instance the native side receives -1.
			return internal_Vread(port, buf, maxlength);
		}

		public int Vwrite(byte[] buf, int length)
		{
			return internal_Vwrite(port, buf, length);
		}

		public int Vsetpar(string parameter)
		{
			return internal_Vsetpar(port, parameter);
		}

		public int Vgetpar(string parameter, out string val)
		{
			// The native side fills a fixed 256-byte buffer, which is decoded as ASCII with
			// trailing NULs trimmed: "ABC" followed by 253 zero bytes becomes "ABC". val is set
			// even when result is an error code.
			byte[] buf    = new byte[256];
			int    result = internal_Vgetpar(port, parameter, buf);
			val           = new ASCIIEncoding().GetString(buf);
			val = val.TrimEnd(new char[] { '\0' });
			return result;
		}

		public int Verror(out string errorstring)
		{
			// Same buffer handling as Vgetpar, used for this port's error text.
			byte[] msg    = new byte[256];
			int    result = internal_Verror(port, msg);
			errorstring = new ASCIIEncoding().GetString(msg);
			errorstring = errorstring.TrimEnd(new char[] { '\0' });
			return result;
		}


		public int Vstat(Vactions code)
		{
			return internal_Vstat(port, (int)code);
		}
		
		public int Vctl(Vactions code, int arg)
		{
			return internal_Vctl(port, (int)code, arg);
		}
		/// <summary>
		/// Takes no port handle. On success it returns Vstat(V_UPTR) for the handle that
		/// internal_Vwait reported; on a negative result it returns 0.
		/// </summary>
		public static int Vwait(int eventmask, int timeout)
		{
			int port = internal_Vwait(eventmask, timeout);
			if(port >= 0)
				return internal_Vstat(port, (int)Vactions.V_UPTR);
			else
				return 0;
		}

		/// <summary>
		/// Runs after each successful Vopen or Vpush. New delegates replace the fields, every
		/// registration passes user value 0, and the three timeouts are set to 1000 whatever they
		/// were before.
		/// </summary>
		void _initport()
		{
			myOnConnect		=  new Vcallback(_connect_cb);
			myOnDisconnect	=  new Vcallback(_disconnect_cb);
			myOnCanRead		=  new Vcallback(_canread_cb);
			myOnCanWrite	=  new Vcallback(_canwrite_cb);
			myOnNonStd		=  new Vcallback(_nonstd_cb);
			myOnProtocol	=  new Vcallback(_protocol_cb);
			myOnError		=  new Vcallback(_error_cb);
            
			internal_Vsetevent(port, (int)Vevents.V_CONNECT,    myOnConnect,  0);
			internal_Vsetevent(port, (int)Vevents.V_DISCONNECT, myOnDisconnect, 0);
			internal_Vsetevent(port, (int)Vevents.V_CANREAD,    myOnCanRead,    0);
			internal_Vsetevent(port, (int)Vevents.V_CANWRITE,   myOnCanWrite,    0);
			internal_Vsetevent(port, (int)Vevents.V_ERR,        myOnError,  0);
			internal_Vsetevent(port, (int)Vevents.V_NONSTD,     myOnNonStd,   0);
            internal_Vsetevent(port, (int)Vevents.V_PROTOCOL,   myOnProtocol,   0);

			Vctl(Vactions.V_RTIMEOUT, 1000);
			Vctl(Vactions.V_WTIMEOUT, 1000);
			Vctl(Vactions.V_PTIMEOUT, 1000);
		}
	}
}
