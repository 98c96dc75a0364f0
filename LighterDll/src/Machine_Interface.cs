/*
 * Drives a networked machine over one TCP socket on port 25000, using one-element XML commands,
 * and over FTP for its configuration file and job files. The constructor picks one of two modes
 * for good. In event mode, a command method only writes the request, and the reader thread started
 * by Connect parses each reply and raises Reply. In blocking mode, the method reads the reply
 * itself and returns a status string. Connect has to succeed before any command, and the FTP
 * credentials have to be set before GetConfiguration, LoadConfiguration, LoadTemplate or LoadFile.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace LighterDll
{
	public class Machine_Interface
	{
		/// <summary>
		/// Executed is true when the reply's Error attribute is empty. Message then carries the
		/// Return attribute, or an empty string for REPORT and ABORT; otherwise it carries the
		/// Error text or a local message.
		/// </summary>
		public delegate void ReplyEventHandler(bool Executed, Comand Sender, string Message);

		/// <summary>
		/// ChipEncode sends the member's name (T0, T1 or RFID) as the P2 attribute.
		/// </summary>
		public enum Chip_Protocol
		{
			T0,
			T1,
			RFID
		}

		/// <summary>
		/// Tells a Reply handler which request a reply or failure belongs to. Connect is also used
		/// when the reader thread sees the socket drop.
		/// </summary>
		public enum Comand
		{
			Connect,
			Report,
			Status,
			Configure,
			Print,
			Abort,
			Chip,
			StopExec,
			Eject,
			Process,
			Display
		}

		/// <summary>
		/// True selects event mode, false selects blocking mode. Every command method branches on
		/// it first.
		/// </summary>
		internal bool Coneventi = false;

		internal string IpAddress = "";

		/// <summary>
		/// Disconnect replaces this with a fresh instance, so a later Connect works on an unused
		/// socket.
		/// </summary>
		private TcpClient Client = new TcpClient();

		/// <summary>
		/// Set by Connect and shared by the command methods, which write to it, and the reader
		/// thread, which reads it in event mode.
		/// </summary>
		private NetworkStream Stream;

		private Thread thread_read;

		/// <summary>What the reader thread has read past the reply it handles.</summary>
		private string pendingReply = "";

		/// <summary>
		/// Set by Connect and cleared by Disconnect or by the reader thread when the socket drops.
		/// Every command checks it before writing.
		/// </summary>
		private bool _Connected = false;

		/// <summary>
		/// Taken from the greeting in Connect. LoadTemplate and LoadFile refuse to run unless both
		/// this and _Connected are true.
		/// </summary>
		private bool _Configured = false;

		/// <summary>
		/// Login name and password for every FTP transfer. They are read at each call, so a change
		/// applies to the next transfer.
		/// </summary>
		private string ftp_n = "";

		private string ftp_p = "";

		/// <summary>
		/// One client is shared by all uploads and downloads, and its Credentials are reset from
		/// ftp_n/ftp_p before each use.
		/// </summary>
		private WebClient ftp = new WebClient();

		/// <summary>
		/// Request and response of the last MKD call that creates a job folder.
		/// </summary>
		private FtpWebRequest ftpA;

		private FtpWebResponse ftpR;

		/// <summary>
		/// Request template. Strings do not implement IFormattable, so the :G specifiers pass the
		/// type, P1 and P2 through unchanged. Split on '"', a reply of this same layout has Type at
		/// index 5, Return at 11 and Error at 13.
		/// </summary>
		private string Command = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + "<Command Type=\"{0:G}\" P1=\"{1:G}\" P2=\"{2:G}\" Return=\"\" Error=\"\" />";

		/// <summary>
		/// In event mode this is raised on the reader thread, so handlers run off the caller's
		/// thread.
		/// </summary>
		public event ReplyEventHandler Reply;

		/// <summary>
		/// Reader loop for event mode. It runs until the socket reports it is no longer connected.
		/// It then clears _Connected, raises a failed Connect reply and exits.
		/// </summary>
		private void Responses()
		{
			while (true)
			{
				if (!Client.Connected)
				{
					_Connected = false;
					if (this.Reply != null)
					{
						this.Reply(false, Comand.Connect, "");
					}
					break;
				}
				// A pass runs when bytes are waiting or when a whole reply is already held over in
				// pendingReply. The XML declaration ends with "?>", so only the Command element's
				// "/>" ends a reply.
				if (Stream.DataAvailable || pendingReply.Contains("/>"))
				{
					string text;
					// Bytes are read until the socket buffer is empty and a whole reply, which ends
					// with "/>", is in. One reply is handled a pass; what follows it waits in
					// pendingReply for the next pass.
					for (text = pendingReply; Stream.DataAvailable || !text.Contains("/>"); text = text + Strings.Chr(Stream.ReadByte()))
					{
					}
					// Example: with text "X/>Y", IndexOf gives 1, so pendingReply becomes "Y" and
					// text becomes "X/>".
					pendingReply = text.Substring(text.IndexOf("/>") + 2);
					text = text.Substring(0, text.IndexOf("/>") + 2);
					// A reply with fewer than 14 parts makes array[13] throw here. Nothing in this
					// method catches that, so the reader thread ends.
					string[] array = text.Split('"');
					// The type is compared in capitals, so the device may answer in any case. A
					// type not listed below raises no event, and the reply is dropped.
					string replyType = array[5].ToUpper();
					if (replyType == "PRINT")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Print, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Print, array[13]);
						}
					}
					else if (replyType == "REPORT")
					{
						// REPORT and ABORT report success with an empty message rather than the
						// Return attribute.
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Report, "");
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Report, array[13]);
						}
					}
					else if (replyType == "ABORT")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Abort, "");
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Abort, array[13]);
						}
					}
					else if (replyType == "STATUS")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Status, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Status, array[13]);
						}
					}
					else if (replyType == "CHIP")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Chip, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Chip, array[13]);
						}
					}
					else if (replyType == "EJECT")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Eject, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Eject, array[13]);
						}
					}
					else if (replyType == "CONFIGURE")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Configure, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Configure, array[13]);
						}
					}
					else if (replyType == "PROCESS")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Process, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Process, array[13]);
						}
					}
					else if (replyType == "DISPLAY")
					{
						if (array[13] == "")
						{
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Display, array[11]);
							}
						}
						else if (this.Reply != null)
						{
							this.Reply(false, Comand.Display, array[13]);
						}
					}
				}
				else
				{
					// With nothing to handle, the loop polls once a second, so a reply can wait up
					// to a second before its event is raised.
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Converts the command to the UTF-8 bytes its XML declaration names, so characters above
		/// 127 take more than one byte.
		/// </summary>
		private byte[] Arr_byte(string str)
		{
			// The length is the byte count actually written to the stream.
			return System.Text.Encoding.UTF8.GetBytes(str);
		}

		/// <summary>
		/// Downloads /Jobs/Param.xml over FTP and maps the first row of its Param, Autopositioning
		/// and OCR tables into a new configuration. A missing table or an empty table throws to the
		/// caller.
		/// </summary>
		public Machine_Configuration GetConfiguration()
		{
			ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
			Machine_Configuration machine_Configuration = new Machine_Configuration();
			DataSet dataSet = new DataSet();
			// Read through ftp, so the credentials set above apply.
			using (System.IO.Stream stream = ftp.OpenRead("ftp://" + IpAddress + "/Jobs/Param.xml"))
			{
				dataSet.ReadXml(stream);
			}
			machine_Configuration.Template = Conversions.ToString(dataSet.Tables["Param"].Rows[0]["Template"]);
			// Any Source other than "EXTERNAL", in any case, is read as Internal.
			machine_Configuration.Layout_Sources = ((dataSet.Tables["Param"].Rows[0]["Source"].ToString().ToUpper() != "EXTERNAL") ? Machine_Configuration.Sources.Internal : Machine_Configuration.Sources.External);
			machine_Configuration.Laser_Front = Conversions.ToBoolean(dataSet.Tables["Param"].Rows[0]["Laser_Front"]);
			machine_Configuration.Laser_Rear = Conversions.ToBoolean(dataSet.Tables["Param"].Rows[0]["Laser_Rear"]);
			machine_Configuration.Olographic = Conversions.ToBoolean(dataSet.Tables["Param"].Rows[0]["Olographic"]);
			// Any value other than "CLI" is read as MLI. In the next line, any value other than
			// "FRONT" is read as Rear.
			machine_Configuration.Olographic_Field = ((dataSet.Tables["Param"].Rows[0]["CLI_MLI"].ToString().ToUpper() != "CLI") ? Machine_Configuration.CLIMLI.MLI : Machine_Configuration.CLIMLI.CLI);
			machine_Configuration.Olo_Side = ((dataSet.Tables["Param"].Rows[0]["Olo_Front_Rear"].ToString().ToUpper() != "FRONT") ? Machine_Configuration.Side.Rear : Machine_Configuration.Side.Front);
			machine_Configuration.CLI_Horizontal_Shift = Conversions.ToInteger(dataSet.Tables["Param"].Rows[0]["Horizontal_shift"]);
			machine_Configuration.Camera_Autopositioning.XY_Front = Conversions.ToBoolean(dataSet.Tables["Autopositioning"].Rows[0]["XY_Front"]);
			machine_Configuration.Camera_Autopositioning.XY_Rear = Conversions.ToBoolean(dataSet.Tables["Autopositioning"].Rows[0]["XY_Rear"]);
			// The stored text is parsed as an integer and cast straight to the enum.
			// LoadConfiguration writes the enum name minus its first four characters, so the two
			// round-trip only when that remainder is the member's numeric value.
			machine_Configuration.Camera_Autopositioning.XY_Inspection_Front_Number = (Machine_Configuration.Autopositioning.Inspection_Number)Conversions.ToInteger(dataSet.Tables["Autopositioning"].Rows[0]["Num_Ins_Front"].ToString());
			machine_Configuration.Camera_Autopositioning.XY_Inspection_Rear_Number = (Machine_Configuration.Autopositioning.Inspection_Number)Conversions.ToInteger(dataSet.Tables["Autopositioning"].Rows[0]["Num_Ins_Rear"].ToString());
			machine_Configuration.Camera_Autopositioning.XY_Inspection_Front_Name = Conversions.ToString(dataSet.Tables["Autopositioning"].Rows[0]["Name_Ins_Front"]);
			machine_Configuration.Camera_Autopositioning.XY_Inspection_Rear_Name = Conversions.ToString(dataSet.Tables["Autopositioning"].Rows[0]["Name_Ins_Rear"]);
			machine_Configuration.Camera_OCR.OCR_Front = Conversions.ToBoolean(dataSet.Tables["OCR"].Rows[0]["OCR_Front"]);
			machine_Configuration.Camera_OCR.OCR_Rear = Conversions.ToBoolean(dataSet.Tables["OCR"].Rows[0]["OCR_Rear"]);
			machine_Configuration.Camera_OCR.OCR_After_Marking = Conversions.ToBoolean(dataSet.Tables["OCR"].Rows[0]["OCR_After_Marking"]);
			machine_Configuration.Camera_OCR.OCR_Inspection_Front_Number = (Machine_Configuration.OCR.Inspection_Number)Conversions.ToInteger(dataSet.Tables["OCR"].Rows[0]["OCR_Num_Ins_Front"]);
			machine_Configuration.Camera_OCR.OCR_Inspection_Rear_Number = (Machine_Configuration.OCR.Inspection_Number)Conversions.ToInteger(dataSet.Tables["OCR"].Rows[0]["OCR_Num_Ins_Rear"]);
			machine_Configuration.Camera_OCR.OCR_Inspection_Front_Name = Conversions.ToString(dataSet.Tables["OCR"].Rows[0]["OCR_Name_Ins_Front"]);
			machine_Configuration.Camera_OCR.OCR_Inspection_Rear_Name = Conversions.ToString(dataSet.Tables["OCR"].Rows[0]["OCR_Name_Ins_Rear"]);
			return machine_Configuration;
		}

		/// <summary>
		/// Writes the configuration as Param.xml and uploads it to /Jobs. It then sends CONFIGURE.
		/// In event mode it returns an empty string, and the outcome comes through Reply.
		/// </summary>
		public string LoadConfiguration(Machine_Configuration Config)
		{
			// The DataSet name becomes the XML root element. Columns added without a type are
			// string columns, so booleans and numbers are stored as text.
			DataSet dataSet = new DataSet("Lighter");
			dataSet.Tables.Add("Param");
			dataSet.Tables["Param"].Columns.Add("Template");
			dataSet.Tables["Param"].Columns.Add("Source");
			dataSet.Tables["Param"].Columns.Add("Laser_Front");
			dataSet.Tables["Param"].Columns.Add("Laser_Rear");
			dataSet.Tables["Param"].Columns.Add("Olographic");
			dataSet.Tables["Param"].Columns.Add("CLI_MLI");
			dataSet.Tables["Param"].Columns.Add("Olo_Front_Rear");
			dataSet.Tables["Param"].Columns.Add("Horizontal_shift");
			dataSet.Tables.Add("Autopositioning");
			dataSet.Tables["Autopositioning"].Columns.Add("XY_Front");
			dataSet.Tables["Autopositioning"].Columns.Add("XY_Rear");
			dataSet.Tables["Autopositioning"].Columns.Add("Num_Ins_Front");
			dataSet.Tables["Autopositioning"].Columns.Add("Num_Ins_Rear");
			dataSet.Tables["Autopositioning"].Columns.Add("Name_Ins_Front");
			dataSet.Tables["Autopositioning"].Columns.Add("Name_Ins_Rear");
			dataSet.Tables.Add("OCR");
			dataSet.Tables["OCR"].Columns.Add("OCR_Front");
			dataSet.Tables["OCR"].Columns.Add("OCR_Rear");
			dataSet.Tables["OCR"].Columns.Add("OCR_After_Marking");
			dataSet.Tables["OCR"].Columns.Add("OCR_Num_Ins_Front");
			dataSet.Tables["OCR"].Columns.Add("OCR_Num_Ins_Rear");
			dataSet.Tables["OCR"].Columns.Add("OCR_Name_Ins_Front");
			dataSet.Tables["OCR"].Columns.Add("OCR_Name_Ins_Rear");
			dataSet.Tables["Param"].Rows.Add();
			dataSet.Tables["Param"].Rows[0]["Template"] = Config.Template;
			dataSet.Tables["Param"].Rows[0]["Source"] = Config.Layout_Sources.ToString().ToUpper();
			dataSet.Tables["Param"].Rows[0]["Laser_Front"] = Config.Laser_Front;
			dataSet.Tables["Param"].Rows[0]["Laser_Rear"] = Config.Laser_Rear;
			dataSet.Tables["Param"].Rows[0]["Olographic"] = Config.Olographic;
			dataSet.Tables["Param"].Rows[0]["CLI_MLI"] = Config.Olographic_Field.ToString().ToUpper();
			dataSet.Tables["Param"].Rows[0]["Olo_Front_Rear"] = Config.Olo_Side.ToString().ToUpper();
			dataSet.Tables["Param"].Rows[0]["Horizontal_shift"] = Config.CLI_Horizontal_Shift;
			dataSet.Tables["Autopositioning"].Rows.Add();
			dataSet.Tables["Autopositioning"].Rows[0]["XY_Front"] = Config.Camera_Autopositioning.XY_Front;
			dataSet.Tables["Autopositioning"].Rows[0]["XY_Rear"] = Config.Camera_Autopositioning.XY_Rear;
			// Substring(4) throws if the enum name has fewer than four characters.
			dataSet.Tables["Autopositioning"].Rows[0]["Num_Ins_Front"] = Config.Camera_Autopositioning.XY_Inspection_Front_Number.ToString().Substring(4);
			dataSet.Tables["Autopositioning"].Rows[0]["Num_Ins_Rear"] = Config.Camera_Autopositioning.XY_Inspection_Rear_Number.ToString().Substring(4);
			dataSet.Tables["Autopositioning"].Rows[0]["Name_Ins_Front"] = Config.Camera_Autopositioning.XY_Inspection_Front_Name;
			dataSet.Tables["Autopositioning"].Rows[0]["Name_Ins_Rear"] = Config.Camera_Autopositioning.XY_Inspection_Rear_Name;
			dataSet.Tables["OCR"].Rows.Add();
			dataSet.Tables["OCR"].Rows[0]["OCR_Front"] = Config.Camera_OCR.OCR_Front;
			dataSet.Tables["OCR"].Rows[0]["OCR_Rear"] = Config.Camera_OCR.OCR_Rear;
			dataSet.Tables["OCR"].Rows[0]["OCR_After_Marking"] = Config.Camera_OCR.OCR_After_Marking;
			dataSet.Tables["OCR"].Rows[0]["OCR_Num_Ins_Front"] = Config.Camera_OCR.OCR_Inspection_Front_Number.ToString().Substring(4);
			dataSet.Tables["OCR"].Rows[0]["OCR_Num_Ins_Rear"] = Config.Camera_OCR.OCR_Inspection_Rear_Number.ToString().Substring(4);
			dataSet.Tables["OCR"].Rows[0]["OCR_Name_Ins_Front"] = Config.Camera_OCR.OCR_Inspection_Front_Name;
			dataSet.Tables["OCR"].Rows[0]["OCR_Name_Ins_Rear"] = Config.Camera_OCR.OCR_Inspection_Rear_Name;
			// The file is written to the temporary folder first (a drive path has no meaning here).
			dataSet.WriteXml(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Param.xml"));
			// The upload happens before the connection is checked, so the device's file is
			// replaced even when the CONFIGURE request cannot be sent.
			ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
			ftp.UploadFile("ftp://" + IpAddress + "/Jobs/Param.xml", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Param.xml"));
			string text = "";
			if (Coneventi)
			{
				if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "CONFIGURE", "", "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
				}
				else if (this.Reply != null)
				{
					this.Reply(false, Comand.Configure, "You are not connected!");
				}
			}
			else if (_Connected)
			{
				byte[] request = Arr_byte(string.Format(Command, "CONFIGURE", "", "") + Environment.NewLine + Environment.NewLine);
				Stream.Write(request, 0, request.Length);
				// Reads at least one byte and stops as soon as the socket holds no more buffered
				// bytes. What counts as the reply is whatever had arrived by then.
				string reply = "";
				do
				{
					reply = reply + Strings.Chr(Stream.ReadByte());
				}
				while (Stream.DataAvailable);
				string[] array = reply.Split('"');
				// On error, the message appends the Return attribute (index 11), not the Error
				// attribute that triggered it.
				text = ((array[13] != "") ? "Error loading new configuration job: " + array[11] : "Ok");
			}
			else
			{
				text = "Error - You are not connected";
			}
			return text;
		}

		public bool Connected
		{
			get
			{
				return _Connected;
			}
		}

		/// <summary>
		/// True unless the Connect greeting contained "NOT"; for example "NOT READY" gives false
		/// and "READY" gives true.
		/// </summary>
		public bool Configured
		{
			get
			{
				return _Configured;
			}
		}

		/// <summary>
		/// The FTP credentials are stored as plain fields and read at each transfer.
		/// </summary>
		public string Ftp_Login_Name
		{
			get
			{
				return ftp_n;
			}
			set
			{
				ftp_n = value;
			}
		}

		public string Ftp_Login_Password
		{
			get
			{
				return ftp_p;
			}
			set
			{
				ftp_p = value;
			}
		}

		/// <summary>
		/// Opens the socket, reads the greeting and sets _Connected and _Configured from it. If
		/// already connected, it does nothing and returns an empty string.
		/// </summary>
		public string Connect()
		{
			string result = "";
			if (Coneventi)
			{
				if (!_Connected)
				{
					try
					{
						// Any exception from connecting or reading falls to the catch below.
						// There, event mode reports "Error while connection" through Reply, and
						// blocking mode returns that text.
						Client.Connect(IpAddress, 25000);
						Stream = Client.GetStream();
						string text = "";
						do
						{
							text = text + Strings.Chr(Stream.ReadByte());
						}
						while (Stream.DataAvailable);
						// In event mode READY has to appear in capitals, while NOT is matched in
						// any case; blocking mode matches both in any case.
						if (text.Contains("READY"))
						{
							if (text.ToUpper().Contains("NOT"))
							{
								_Configured = false;
							}
							else
							{
								_Configured = true;
							}
							// The reader thread starts before _Connected is set. It only tests
							// Client.Connected, so the order does not stop it. As a background
							// thread, it does not keep the process alive.
							thread_read = new Thread(Responses);
							thread_read.IsBackground = true;
							thread_read.Start();
							_Connected = true;
							if (this.Reply != null)
							{
								this.Reply(true, Comand.Connect, "");
							}
						}
						else
						{
							_Connected = false;
							if (this.Reply != null)
							{
								this.Reply(false, Comand.Connect, "");
							}
						}
					}
					catch
					{
						_Connected = false;
						if (this.Reply != null)
						{
							this.Reply(false, Comand.Connect, "Error while connection");
						}
					}
				}
			}
			else if (!_Connected)
			{
				try
				{
					Client.Connect(IpAddress, 25000);
					Stream = Client.GetStream();
					string greeting = "";
					do
					{
						greeting = greeting + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					// A greeting such as "NOT READY" still contains READY, so the connection
					// succeeds with _Configured false.
					if (greeting.ToUpper().Contains("READY"))
					{
						if (greeting.ToUpper().Contains("NOT"))
						{
							_Configured = false;
						}
						else
						{
							_Configured = true;
						}
						_Connected = true;
						result = "Connected";
					}
					else
					{
						_Connected = false;
						// Any greeting without READY is reported with this text, whatever it
						// actually says.
						result = "Another master already connected";
					}
				}
				catch
				{
					_Connected = false;
					result = "Error while connection";
				}
			}
			return result;
		}

		/// <summary>
		/// Aborts the reader thread, if there is one, and then closes the socket.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				if (thread_read != null)
					thread_read.Abort();
				Client.Close();
			}
			catch
			{
			}
			// A closed TcpClient cannot connect again: the next Connect gets a new one.
			Client = new TcpClient();
			_Connected = false;
			pendingReply = "";
		}

		/// <summary>
		/// Sends ABORT. The other command methods follow the same pattern: event mode writes and
		/// returns an empty string, or raises a failed Reply when not connected. Blocking mode
		/// reads the reply and maps a non-empty Error attribute to a fixed message. In blocking
		/// mode, any exception, such as a short reply, is swallowed, and the method returns an
		/// empty string.
		/// </summary>
		public string Abort()
		{
			string result = "";
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "ABORT", "", "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Abort, "You are not connected!");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "ABORT", "", "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					// Index 13 is the Error attribute. An empty value means the command succeeded.
					result = ((array[13] != "") ? "Error aborting job" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends EJECT with empty P1 and P2. In event mode, its "not connected" reply is tagged
		/// Comand.Abort.
		/// </summary>
		public string Eject()
		{
			string result = "";
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "EJECT", "", "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Abort, "You are not connected!");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "EJECT", "", "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error aborting job" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends CHIP with the escaped PDU as P1 and the protocol name as P2. In blocking mode, it
		/// returns the reply's Return attribute on success.
		/// </summary>
		public string ChipEncode(string PDU, Chip_Protocol Protocol)
		{
			string result = "";
			// The escaping runs outside the try, so a null PDU throws to the caller instead of
			// returning an empty string.
			string Str = str2XMLStr(PDU);
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "CHIP", Str, Protocol.ToString()) + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Chip, "You cannot start a CHIP encoding before connection");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "CHIP", Str, Protocol.ToString()) + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error encoding chip" : array[11]);
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends REPORT. Blocking mode returns "Ok" on success and ignores the Return attribute.
		/// </summary>
		public string Report()
		{
			string result = "";
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] buffer = Arr_byte(string.Format(Command, "REPORT", "", "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(buffer, 0, buffer.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Report, "You cannot send this command before connection");
					}
				}
				else if (_Connected)
				{
					byte[] buffer2 = Arr_byte(string.Format(Command, "REPORT", "", "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(buffer2, 0, buffer2.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error creating report" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends PRINT with the escaped job text as P1. str2XMLStr runs before the try, so a null
		/// Job throws to the caller.
		/// </summary>
		public string PrintCard(string Job)
		{
			string result = "";
			string Str = str2XMLStr(Job);
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "PRINT", Str, "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Print, "You cannot print a card before connection and initialization of the template");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "PRINT", Str, "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error printing card" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends STATUS. In blocking mode, it returns the reply's Return attribute (index 11) on
		/// success.
		/// </summary>
		public string GetStatus()
		{
			string result = "";
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "STATUS", "", "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Status, "You cannot initialize a Template before connection");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "STATUS", "", "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error getting status" : array[11]);
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends PROCESS with the escaped process name as P1 and the escaped working folder as P2.
		/// </summary>
		public string RunExtProcess(string ProcName, string WorkingDir)
		{
			string result = "";
			string Str = str2XMLStr(ProcName);
			string Str2 = str2XMLStr(WorkingDir);
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "PROCESS", Str, Str2) + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Abort, "You are not connected!");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "PROCESS", Str, Str2) + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error during Extenal Process Execution" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Sends DISPLAY with the escaped message as P1. Event mode tags its "not connected" reply
		/// Comand.Abort.
		/// </summary>
		public string Display(string Message)
		{
			string result = "";
			string Str = str2XMLStr(Message);
			try
			{
				if (Coneventi)
				{
					if (_Connected)
					{
						byte[] request = Arr_byte(string.Format(Command, "DISPLAY", Str, "") + Environment.NewLine + Environment.NewLine);
						Stream.Write(request, 0, request.Length);
					}
					else if (this.Reply != null)
					{
						this.Reply(false, Comand.Abort, "You are not connected!");
					}
				}
				else if (_Connected)
				{
					byte[] request = Arr_byte(string.Format(Command, "DISPLAY", Str, "") + Environment.NewLine + Environment.NewLine);
					Stream.Write(request, 0, request.Length);
					string text = "";
					do
					{
						text = text + Strings.Chr(Stream.ReadByte());
					}
					while (Stream.DataAvailable);
					string[] array = text.Split('"');
					result = ((array[13] != "") ? "Error during sending display message Execution" : "Ok");
				}
				else
				{
					result = "Error - You are not connected";
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Uploads the local file at path Front to jobs/&lt;Template_Name&gt;/Front.xlp. It returns
		/// "OK", "Error " plus the exception text, or the not-connected text when either flag is
		/// false.
		/// </summary>
		public string LoadTemplate(string Template_Name, string Front)
		{
			if (_Connected && _Configured)
			{
				try
				{
					// MKD creates the job folder. Any failure here, such as a folder that already
					// exists, is ignored, and the upload is tried anyway.
					Uri requestUri = new Uri("ftp://" + IpAddress + "/jobs/" + Template_Name);
					ftpA = (FtpWebRequest)WebRequest.Create(requestUri);
					ftpA.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftpA.Method = "MKD";
					ftpR = (FtpWebResponse)ftpA.GetResponse();
				}
				catch
				{
				}
				try
				{
					ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Front.xlp", Front);
					return "OK";
				}
				catch (Exception ex)
				{
					return "Error " + ex.Message;
				}
			}
			return "Error - You are not connected";
		}

		/// <summary>
		/// Like the one-file overload, it also uploads Rear as Rear.xlp. Uploads run in order, and
		/// the first failure stops the rest while earlier files stay on the device.
		/// </summary>
		public string LoadTemplate(string Template_Name, string Front, string Rear)
		{
			if (_Connected && _Configured)
			{
				try
				{
					Uri requestUri = new Uri("ftp://" + IpAddress + "/jobs/" + Template_Name);
					ftpA = (FtpWebRequest)WebRequest.Create(requestUri);
					ftpA.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftpA.Method = "MKD";
					ftpR = (FtpWebResponse)ftpA.GetResponse();
				}
				catch
				{
				}
				try
				{
					ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Front.xlp", Front);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Rear.xlp", Rear);
					return "OK";
				}
				catch (Exception ex)
				{
					return "Error " + ex.Message;
				}
			}
			return "Error - You are not connected";
		}

		/// <summary>
		/// Uploads four local files as Front.xlp, Rear.xlp, Olo1.xlp and Olo2.xlp in that order.
		/// The first failure stops the rest.
		/// </summary>
		public string LoadTemplate(string Template_Name, string Front, string Rear, string CLI_MLI1, string CLI_MLI2)
		{
			if (_Connected && _Configured)
			{
				try
				{
					Uri requestUri = new Uri("ftp://" + IpAddress + "/jobs/" + Template_Name);
					ftpA = (FtpWebRequest)WebRequest.Create(requestUri);
					ftpA.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftpA.Method = "MKD";
					ftpR = (FtpWebResponse)ftpA.GetResponse();
				}
				catch
				{
				}
				try
				{
					ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Front.xlp", Front);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Rear.xlp", Rear);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Olo1.xlp", CLI_MLI1);
					ftp.UploadFile("ftp://" + IpAddress + "/jobs/" + Template_Name + "/Olo2.xlp", CLI_MLI2);
					return "OK";
				}
				catch (Exception ex)
				{
					return "Error " + ex.Message;
				}
			}
			return "Error - You are not connected";
		}

		/// <summary>
		/// Only stores the mode and address; nothing is opened until Connect.
		/// </summary>
		public Machine_Interface(bool EventBased, string MachineIp)
		{
			Coneventi = EventBased;
			IpAddress = MachineIp;
		}

		/// <summary>
		/// Uploads each local file into jobs/&lt;Job_Name&gt; under its own file name. It returns
		/// an empty string on success and "Error " plus the exception text on the first failed
		/// upload.
		/// </summary>
		public string LoadFile(string Job_Name, params string[] FileName)
		{
			if (_Connected && _Configured)
			{
				try
				{
					Uri requestUri = new Uri("ftp://" + IpAddress + "/jobs/" + Job_Name);
					ftpA = (FtpWebRequest)WebRequest.Create(requestUri);
					ftpA.Credentials = new NetworkCredential(ftp_n, ftp_p);
					ftpA.Method = "MKD";
					ftpR = (FtpWebResponse)ftpA.GetResponse();
				}
				catch
				{
				}
				try
				{
					ftp.Credentials = new NetworkCredential(ftp_n, ftp_p);
					for (int i = 0; i < FileName.Length; i++)
					{
						// Forward slashes become backslashes, and the element is written back, so
						// an array passed in directly is changed. Example: "C:/in/a.xlp" becomes
						// "C:\in\a.xlp" and is uploaded as jobs/<Job_Name>/a.xlp.
						FileName[i] = FileName[i].Replace("/", "\\");
						string[] array = FileName[i].Split('\\');
						string address = "ftp://" + IpAddress + "/jobs/" + Job_Name + "/" + array[array.Length - 1];
						ftp.UploadFile(address, FileName[i]);
					}
					// An empty FileName array uploads nothing and still returns an empty string
					// after the folder step.
					return "";
				}
				catch (Exception ex)
				{
					return "Error " + ex.Message;
				}
			}
			return "Machine not jet connecred";
		}

		/// <summary>
		/// Escapes the five XML special characters so a value can sit inside a quoted attribute.
		/// With quotes escaped, the request keeps the quote positions the reply indexes rely on.
		/// </summary>
		private string str2XMLStr(string Str)
		{
			// The ampersand goes first so the entities added by the later replacements are not
			// escaped again. For example, "a<b" becomes "a&lt;b", not "a&amp;lt;b".
			Str = Str.Replace("&", "&amp;");
			Str = Str.Replace("<", "&lt;");
			Str = Str.Replace(">", "&gt;");
			Str = Str.Replace("\"", "&quot;");
			return Str.Replace("'", "&apos;");
		}
	}
}
