/*
 * Runs a hidden tray window that controls a processing engine, either as an installed Windows
 * service or as an engine hosted inside this process. On load it gets an IProcessingControl from a
 * DLL and takes the names, TCP port and settings XML from it. It builds the tray icon, adds any
 * custom buttons, finds the installed service and opens a local TCP remoting endpoint. The
 * endpoint exposes a ServerObject whose static events call back into the form. Remote callbacks
 * reach the UI thread through thread-pool callbacks or locked calls that re-enter the form's own
 * methods through Invoke. The static fields controller (installed service or null) and service
 * (in-process engine or null) decide which path each button takes. GetServiceController refreshes
 * controller and the button states and is called before most actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Drawing;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;



using ServiceInterfaces;
using ServerObject;
using Microsoft.Win32;



namespace DPServiceForm
{
    /// <summary>
    /// Tray-resident form: it starts hidden and minimized with no taskbar entry, and closing it
    /// normally only hides it again until nothing is running.
    /// </summary>
    public class FormService : System.Windows.Forms.Form
    {
       

        /// <summary>
        /// Static handlers on ServerObject reach the form only through this field, so Load assigns
        /// it before StartRemoting subscribes them.
        /// </summary>
        public static FormService formMain = null;
        /// <summary>
        /// Loaded from a DLL in Load; supplies the service, settings and display names, the TCP
        /// port, Init, ServiceFactory and settings editors, and may also implement ICustomCommand
        /// for extra buttons.
        /// </summary>
        private IProcessingControl processingControl = null;

        //сервис
        private static ServiceController controller  = null;
        /// <summary>
        /// Engine created inside this process by the Start-processing button when no installed
        /// service exists; null means no in-process engine is running, and the button logic relies
        /// on that.
        /// </summary>
        private static OCServiceBase    service     = null;
        //настройки
        public  static XmlDocument docIni           = new XmlDocument();
        /// <summary>
        /// Exact service name compared against installed services in GetServiceController and used
        /// as the tray balloon title and the Run registry value name.
        /// </summary>
        private string ServiceName                  = "";
        /// <summary>
        /// Base file name for both the settings XML next to the executable and the service
        /// executable passed to the installer.
        /// </summary>
        private string SettingsName                 = "";
        /// <summary>
        /// Text shown in the window title and in the start and stop messages.
        /// </summary>
        private string DisplayName                  = "";

        /// <summary>
        /// The initializer is only a fallback: Load replaces it with GetTcpPort before
        /// StartRemoting builds the channel.
        /// </summary>
        private int TcpPort                         = 8002;//установите значение номера порта лежащего в основе ObjRef.
        /// <summary>
        /// Single instance published over remoting under the name "DPMessage"; remote calls on it
        /// raise the static ServerObject events this form subscribes to.
        /// </summary>
        private static ServerObject.ServerObject appServerObject = new ServerObject.ServerObject();

        /// <summary>
        /// Serializes remote SetText calls so that only one at a time waits on the UI thread.
        /// </summary>
        private static object objLockText = new object();
        /// <summary>
        /// Shared by the custom-command and button-state handlers, so a remote command and a remote
        /// button change never run at the same time.
        /// </summary>
        private static object objLockCommand = new object();

        //контейнер        
        private IContainer container = null;
        /// <summary>
        /// Created in StartNotify and owned by the container field, so disposing that container in
        /// OnClosed also disposes the icon.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Holds the tray menu entries that open the window and exit through CloseDialog.
        /// </summary>
        private System.Windows.Forms.ContextMenu contextMenu;

        //делегаты        
        EventSetText onEventSetText;
        /// <summary>
        /// Each delegate points back at the method that uses it, so a call made off the UI thread
        /// can re-enter that same method through Invoke on the UI thread.
        /// </summary>
        EventSetIcon onEventSetIcon;
        EventStartService onEventStartService;
        EventStopService onEventStopService;
        /// <summary>
        /// Unlike the others, this one is handed to ThreadPool.QueueUserWorkItem by the stop button
        /// so the stop request runs off the UI thread.
        /// </summary>
        EventStopService onBeginStopService;
        EventCustomCommand onEventCustomCommand;
        EventEnabledButtons onEventEnabledButtons;

        /// <summary>
        /// Registered in StartRemoting and unregistered in OnClosed, which frees the port for the
        /// next start.
        /// </summary>
        private TcpChannel channel = null;

        
        /// <summary>
        /// Packs SetText's four arguments into one object so they fit a WaitCallback state
        /// parameter.
        /// </summary>
        public class SetTextInfo
        {
            public int    id = 0;
            public string text = "";
            public string textError = "";
            public string textLog = "";
            /// <summary>
            /// Boxed Color or null; SetText draws null as black and casts anything else to Color.
            /// </summary>
            public object color = null;

            public SetTextInfo()
            {
            }
            public SetTextInfo(int id, string text, string textError, object color)
            {
                this.id = id;
                this.text = text;
                this.textError = textError;
                this.color = color;
            }
        }
        /// <summary>
        /// Packs SetIcon's arguments for the thread-pool hop made by ServerObject_onEventSetIcon.
        /// </summary>
        public class SetIconInfo
        {
            public int id = 0;
            public string text = "";
            /// <summary>
            /// Unknown is not listed in SetIcon's switch, so it gets the default Processing icon.
            /// </summary>
            public DPStateProcessing state = DPStateProcessing.Unknown;
            public SetIconInfo()
            {                
            }
            public SetIconInfo(int id, string text, DPStateProcessing state)
            {
                this.id = id;
                this.text = text;
                this.state = state;
            }
        }        
        /// <summary>
        /// Designer container disposed in Dispose; it is separate from the container field that
        /// owns the tray icon.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStrip toolStripTop;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private System.Windows.Forms.ToolStripButton toolStripButtonStart;
        private System.Windows.Forms.ToolStripButton toolStripButtonStop;
        private System.Windows.Forms.ToolStripButton toolStripButtonInstall;
        private System.Windows.Forms.ToolStripButton toolStripButtonUninstall;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.Panel panelFill;
        private System.Windows.Forms.ToolStrip toolStripControl;
        private System.Windows.Forms.ToolStripButton toolStripButtonE;
        private System.Windows.Forms.ToolStripButton toolStripButtonExit;
        private System.Windows.Forms.RichTextBox richTextBoxI;
        private System.Windows.Forms.ToolStripButton toolStripButtonS;
        private System.Windows.Forms.ToolStripButton toolStripButtonStopP;

        /// <summary>
        /// Filled by ICustomCommand.GetCustomButtons in Init; only ToolStripButton entries are used
        /// and any other objects are ignored.
        /// </summary>
        private List<object> listButtons = new List<object>();

        
        /// <summary>
        /// Only builds the controls; everything that needs processingControl waits for Load.
        /// </summary>
        public FormService()
        {
            InitializeComponent();
       }

        /// <summary>
        /// The order matters: formMain, then processingControl and its names and port, then the
        /// Invoke delegates, then settings before Init (which receives docIni), and remoting last.
        /// Any exception skips the remaining steps and is shown in the log box and a message box.
        /// </summary>
        private void FormService_Load(object sender, EventArgs e)
        {
            try
            {
                // Set first so that any later static handler, including one raised during
                // start-up, finds the form.
                formMain = this;

                // The window stays in the tray; OpenDialog shows it later.
                this.Visible = false;
                Hide();

                // If the DLL or class cannot be loaded, the exception goes straight to the catch
                // below and the form keeps running without an engine.
                processingControl = CommonFunctions.LoadDllProcessingControl(DPConstNames.DP_ProcessingControlDll,
                                                                             DPConstNames.DP_ProcessingControlClass);
                this.Text = processingControl.GetDisplayName();

                ServiceName     = processingControl.GetServiceName();
                SettingsName    = processingControl.GetSettingsName();
                DisplayName     = processingControl.GetDisplayName();
                 
                TcpPort         = processingControl.GetTcpPort();

                // These must exist before anything can call SetText or SetIcon from another
                // thread, because the Invoke branches pass them.
                onEventSetText      = new EventSetText(this.SetText);
                onEventSetIcon      = new EventSetIcon(this.SetIcon);
                onEventStartService = new EventStartService(this.SetStartService);
                onEventStopService  = new EventStopService(this.SetStopService);
                onBeginStopService = new EventStopService(this.BeginStopService);

                onEventCustomCommand = new EventCustomCommand(this.CustomCommand);
                onEventEnabledButtons = new EventEnabledButtons(this.EnabledButtons);

                // Loads docIni before Init hands it to processingControl.Init.
                LoadSettingsFromXML();
                StartNotify();
                
                
                this.Init();

                // Sets controller and the button states before remoting starts; StartRemoting
                // looks the service up again before sending its start-up command.
                GetServiceController();
                StartRemoting();
                
                
        
            }
            catch (Exception e2)
            {
                // Load runs on the UI thread, so this appends directly in red.
                this.SetText(1, "", e2.Message, Color.Red);
                Log.WriteLog(e2.Message);

                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Three independent try blocks, so a failure while disposing the tray parts does not
        /// prevent stopping the engine or unregistering the channel.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
          try
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                }
                notifyIcon = null;


                if (contextMenu != null)
                {
                    contextMenu.Dispose();
                }
                contextMenu = null;

                if (container != null)
                {
                    container.Dispose();
                }
                container = null;
                
            }
            catch (Exception e1)
            {
                Log.WriteLog(e1.Message);
            }
          try
            {
                // Only an in-process engine is stopped here; an installed Windows service keeps
                // running after the form closes.
                if (controller == null)
                {
                    if (service != null)
                    {
                        service.ServiceStop();
                        service = null;
                    }
                }
            }
            catch (Exception e1)
            {
                Log.WriteLog(e1.Message);
            }            
            
            try
            {
                if (channel != null)
                {
                    // Frees the TCP port; errors here are ignored because the process is shutting
                    // down.
                    ChannelServices.UnregisterChannel(channel);
                }
                channel = null;
                
            }
            catch
            {
            }

        }

        private void FormService_FormClosed(object sender, FormClosedEventArgs e)
        {

        }

        /// <summary>
        /// Lets the close go ahead on Application.Exit, on Windows shutdown, or when nothing runs
        /// (no installed service or a stopped one, and no in-process engine); otherwise it cancels
        /// and hides. Example: installed service Running and the user clicks X, so the form just
        /// hides. CloseDialog nulls controller first, so its Close goes through as long as service
        /// is also null.
        /// </summary>
        private void FormService_FormClosing(object sender, FormClosingEventArgs e)
        {
            if ((e.CloseReason == CloseReason.ApplicationExitCall) ||
                (e.CloseReason == CloseReason.WindowsShutDown)  ||
                (((controller == null) || (controller.Status == ServiceControllerStatus.Stopped)) &&
                 (service == null))
                )
            {

                return;
            }
            // Cancelling keeps the process, remoting endpoint and tray icon alive while the window
            // goes back to the tray.
            e.Cancel = true;
            Hide();
        }
        /// <summary>
        /// Subscribes to processingControl's text event only for the length of Init, so messages
        /// raised during initialization reach the window and the log. The finally removes it even
        /// when Init fails. Removing before adding avoids a double subscription.
        /// </summary>
        private void Init()
        {
            string text = "";
             
            processingControl.onEventSetText -= new ServiceInterfaces.EventSetText(processingControl_onEventSetText);
            processingControl.onEventSetText += new ServiceInterfaces.EventSetText(processingControl_onEventSetText);
            try
            {                 
                // Any non-zero result counts as failure; the out text becomes the exception
                // message that Load's catch shows.
                if (processingControl.Init(docIni, out text) != 0)  
                {
                    throw new Exception(text);
                }

                //добавим дополнительные кнопки если это разрешено
                if (processingControl is ServiceInterfaces.ICustomCommand)
                {
                    // Cleared so that a repeated Init does not collect buttons twice; the Name
                    // check below also keeps an existing button from being added or wired twice.
                    listButtons.Clear();
                    ((ServiceInterfaces.ICustomCommand)processingControl).GetCustomButtons(listButtons);
                    
                    ToolStripButton currButton = null;
                    
                    foreach (object obj in listButtons)
                    {
                        if ((obj != null) && (obj is ToolStripButton))
                        {
                            currButton = (ToolStripButton)obj;
                            if (!toolStripControl.Items.ContainsKey(currButton.Name))
                            {
                                // The shared click handler reads each button's Tag as the command
                                // number to send.
                                currButton.Click += new System.EventHandler(this.toolStripButtonCustom_Click);
                                toolStripControl.Items.Add(currButton);
                            }
                        }
                    }
                }
            }
            finally
            {
                processingControl.onEventSetText -= new ServiceInterfaces.EventSetText(processingControl_onEventSetText);
            }
        }

        /// <summary>
        /// Shows the engine's message and also writes any error text to the log file.
        /// </summary>
        private void processingControl_onEventSetText(int id, string text, string textError, object color)
        {
            this.SetText(id, text, textError, color);
            if (textError.Length > 0)
            {
                Log.WriteLog(textError);
            }
        }

        /// <summary>
        /// Returns the directory of the executing assembly with a trailing backslash. Example:
        /// "dir" becomes "dir\", while a root such as "C:\" already ends in one and is returned
        /// unchanged.
        /// </summary>
        protected string GetExecutablePath()
        {
            string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (path[path.Length - 1] != '\\')
            {
                path = path + @"\";
            }

            return path;
        }

        /// <summary>
        /// Builds the settings path next to the assembly from SettingsName, for example settings
        /// name "X" gives "&lt;assembly dir&gt;\X.xml".
        /// </summary>
        protected string GetIniXML()
        {
            string FullPath = GetExecutablePath();
            FullPath = FullPath + SettingsName + ".xml";
            return FullPath;
        }

        /// <summary>
        /// Any load failure, such as a missing or malformed file, falls back to an empty Settings
        /// root, so Init and the settings dialog always get a document with a root element.
        /// </summary>
        protected void LoadIniXML()
        {            
            try
            {
                docIni.Load(GetIniXML());
            }
            catch (Exception)
            {
                // The fallback exists only in memory until the settings dialog saves it.
                docIni.LoadXml("<?xml version=\"1.0\" encoding=\"windows-1251\"?><Settings></Settings>");
            }
        }

        private void LoadSettingsFromXML()
        {
            LoadIniXML();
        }

        /// <summary>
        /// Overwrites the same file that LoadIniXML read; errors reach the settings button's catch.
        /// </summary>
        private void SaveSettingsToXML()
        {

            docIni.Save(GetIniXML());         
        }


        /// <summary>
        /// WaitCallback adapter; stateInfo must be a SetTextInfo or the cast throws.
        /// </summary>
        public void CallbackSetText(object stateInfo)
        {
            this.SetText(((SetTextInfo)stateInfo).id, 
                         ((SetTextInfo)stateInfo).text, 
                         ((SetTextInfo)stateInfo).textError, 
                         ((SetTextInfo)stateInfo).color);
        }

        /// <summary>
        /// Called off the UI thread, it calls itself through Invoke and blocks until the UI thread
        /// has appended the text. On the UI thread it may clear the box, appends text in the given
        /// color and then error text in red, each on a new line, and swallows all drawing errors.
        /// </summary>
        private void SetText(int id, string text, string textError, object color)
        {
            try
            {
                if (richTextBoxI.InvokeRequired)
                {
                    richTextBoxI.Invoke(this.onEventSetText, 
                                        new object[] { 
                                            id, 
                                            text,
                                            textError,
                                            color
                                        });
                }
                else
                {
                    try
                    {
                        // A message containing this phrase, in any letter case because of ToUpper,
                        // clears the box so each processing run starts on an empty log.
                        if ((text.Length > 0)&&(text.ToUpper().IndexOf("ОБРАБОТКА ЗАПУЩЕНА") >= 0))
                        {
                            richTextBoxI.Clear();
                        }

                        // Size cap: once the box holds more than 10000 lines it is cleared
                        // completely rather than trimmed.
                        if (richTextBoxI.Lines.Length > 10000)
                        {
                            richTextBoxI.Clear();
                        }
                                                
                        if (text.Length > 0)
                        {
                            // The color is set before AppendText so that only the new text takes
                            // it; a non-Color value throws and is swallowed, so that message is
                            // lost.
                            richTextBoxI.SelectionColor = (color == null) ? Color.Black : (Color)color;
                            richTextBoxI.AppendText("\r\n" + text);
                        }
                        if (textError.Length > 0)
                        {
                            richTextBoxI.SelectionColor = Color.Red;
                            richTextBoxI.AppendText("\r\n" + textError);
                        }                         
                    }
                    catch
                    {
                    }
                   
                    // Pumps pending messages so the box repaints even when the caller keeps the UI
                    // thread busy, as the polling loops do.
                    Application.DoEvents();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// WaitCallback adapter; stateInfo must be a SetIconInfo.
        /// </summary>
        public void CallbackSetIcon(object stateInfo)
        {
            this.SetIcon(((SetIconInfo)stateInfo).id,
                         ((SetIconInfo)stateInfo).text, 
                         ((SetIconInfo)stateInfo).state);
        }
        /// <summary>
        /// Shows a balloon when text is non-empty, then picks the tray icon from state. Error and
        /// ErrorConnect share an icon, Disconnect and Save share one, and Processing shares one
        /// with the default branch. Off the UI thread it re-enters itself through Invoke.
        /// </summary>
        private void SetIcon(int id, string text, DPStateProcessing state)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventSetIcon,
                                new object[] { 
                                                id, 
                                                text,
                                                state
                                             });

                }
                else
                {
                    try
                    {
                        if (text.Length > 0)
                        {
                                 // The balloon uses the error glyph for Error, ErrorConnect and
                                 // Stop and the info glyph for every other state, including
                                 // ErrorSave.
                                 notifyIcon.ShowBalloonTip(10, ServiceName, text,
                                   ((state == DPStateProcessing.Error) || (state == DPStateProcessing.ErrorConnect) ||
                                    (state == DPStateProcessing.Stop)) ? ToolTipIcon.Error : ToolTipIcon.Info
                                   );
                        }
                        
                        switch (state)
                        {
                            case DPStateProcessing.Error:
                                notifyIcon.Icon = Properties.Resources.BlueSky_96;
                                break;
                            case DPStateProcessing.ErrorConnect:
                                notifyIcon.Icon = Properties.Resources.BlueSky_96;
                                break;
                            case DPStateProcessing.ErrorSave:
                                notifyIcon.Icon = Properties.Resources.BlueSky_118;
                                break;
                            case DPStateProcessing.Disconnect:
                                notifyIcon.Icon = Properties.Resources.BlueSky_40;
                                break;
                            case DPStateProcessing.Save:
                                notifyIcon.Icon = Properties.Resources.BlueSky_40;
                                break;
                            case DPStateProcessing.Processing:
                                notifyIcon.Icon = Properties.Resources.BlueSky_112;
                                break;
                            case DPStateProcessing.EndProgramm:
                                notifyIcon.Icon = Properties.Resources.BlueSky_128;
                                break;
                            case DPStateProcessing.Stop:
                                // Stop has no icon resource, so the toolbar bitmap is turned into
                                // an icon through its handle.
                                notifyIcon.Icon = System.Drawing.Icon.FromHandle(global::DPServiceForm.Properties.Resources.stop_24.GetHicon() );
                                break;
                            default:
                                notifyIcon.Icon = Properties.Resources.BlueSky_112;
                                break;
                        }
                        
                        // Showing the icon again here covers the case where an earlier handler had
                        // hidden it.
                        notifyIcon.Visible = true;
                    }
                    catch
                    {
                    }

                    Application.DoEvents();

                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Variant that picks the tray image by resource name. An unknown name makes the Bitmap
        /// cast null, which throws inside the inner try. The balloon, already shown, stays and the
        /// icon keeps its previous image. CustomCommand uses this variant for requests that carry
        /// an icon.
        /// </summary>
        private void SetIcon(int id, string text, bool isError, string nameBmp)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventSetIcon,
                                new object[] { 
                                    id, 
                                    text,
                                    isError,
                                    nameBmp
                                });

                }
                else
                {
                    try
                    {
                        if (text.Length > 0)
                        {                            
                            notifyIcon.ShowBalloonTip(10, ServiceName, text,
                               (isError == true) ? ToolTipIcon.Error : ToolTipIcon.Info
                               );                            
                        }
                        // ResourceManager looks the name up in this assembly's resources, so
                        // nameBmp must match a resource name exactly.
                        notifyIcon.Icon = System.Drawing.Icon.FromHandle((global::DPServiceForm.Properties.Resources.ResourceManager.GetObject(nameBmp) as Bitmap).GetHicon());

                        notifyIcon.Visible = true;
                    }
                    catch
                    {
                    }

                    Application.DoEvents();

                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// WaitCallback adapter used by ServerObject_onEventStartService after the thread-pool hop.
        /// </summary>
        public void CallbackStartService(object stateInfo)
        {
            this.SetStartService(stateInfo);
        }
        /// <summary>
        /// On the UI thread it looks up the installed service again and polls until it reports
        /// Running, then posts the success text and the Processing icon. With no installed service
        /// nothing is reported. The finally refreshes controller and the buttons, even after a
        /// timeout.
        /// </summary>
        private void SetStartService(object stateInfo)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventStartService,
                                new object[] {
                                    stateInfo
                                });
                }
                else
                {
                    try
                    {
                        GetServiceController();
                        if (controller != null)
                        {
                            if (controller.Status != ServiceControllerStatus.Running)
                            {
                                // At 100 ms per check, the 40th failed check throws, so the wait
                                // lasts about 4 seconds.
                                int i = 0;
                                while (controller.Status != ServiceControllerStatus.Running)
                                {
                                    System.Threading.Thread.Sleep(100);
                                    controller.Refresh();
                                    i++;
                                    if (i >= 40)
                                    {
                                        throw new Exception("Время ожидания старта сервиса истекло.");
                                    }
                                }
                            }
                            this.SetText(1, "Служба '" + this.DisplayName + "' успешно запущена.", "", null);                          
                            this.SetIcon(1, "Служба '" + this.DisplayName + "' успешно запущена.", DPStateProcessing.Processing);                          
                        }

                    }
                    catch (Exception e2)
                    {
                        this.SetText(1, "", e2.Message, null);
                    }
                    finally
                    {
                        // Updates the buttons to the final status; errors from the lookup are
                        // ignored so they cannot hide the earlier message.
                        try { GetServiceController(); }
                        catch { }
                    }

                    Application.DoEvents();

                }
            }
            catch
            {
            }
        }
              
        /// <summary>
        /// Runs on a thread-pool thread from the stop button. It stops and drops an in-process
        /// engine directly, or only asks an installed service to stop without waiting. Errors go
        /// through SetText, which marshals itself onto the UI thread.
        /// </summary>
        public void BeginStopService(object stateInfo)
        {
            try
            {
                if (controller == null)
                {
                    if (service != null)
                    {
                        service.ServiceStop();
                    }
                    service = null;
                }
                else
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        // Stop returns after sending the request; the waiting is done in
                        // SetStopService and CloseDialog.
                        controller.Stop();
                    }
                }
            }
            catch (Exception e2)
            {
                this.SetText(0, "", e2.Message, null);
            }

        }

        /// <summary>
        /// WaitCallback adapter used by ServerObject_onEventStopService.
        /// </summary>
        public void CallbackStopService(object stateInfo)
        {
            this.SetStopService(stateInfo);
        }
        /// <summary>
        /// For an installed service it polls up to about 5 seconds for Stopped. For an in-process
        /// engine it stops the engine and detaches every ServerObject handler, so later remote
        /// events are ignored until a start button subscribes again. Either way it then posts the
        /// stopped text and the EndProgramm icon.
        /// </summary>
        private void SetStopService(object stateInfo)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventStopService,
                                new object[] {
                                    stateInfo
                                });

                }
                else
                {
                    try
                    {
                        GetServiceController();
                        if (controller != null)
                        {
                            if (controller.Status != ServiceControllerStatus.Stopped)
                            {
                                int i = 0;
                                while (controller.Status != ServiceControllerStatus.Stopped)
                                {
                                    System.Threading.Thread.Sleep(100);
                                    controller.Refresh();
                                    i++;
                                    // The 50th failed 100 ms check throws, so the wait is about 5
                                    // seconds, a second longer than the start wait.
                                    if (i >= 50)
                                    {
                                        throw new Exception("Время ожидания остановки сервиса истекло.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                if (service != null)
                                {
                                    service.ServiceStop();                                    
                                }
                                service = null;
                            }
                            finally
                            {
                                // In a finally so the handlers are detached even when ServiceStop
                                // throws.
                                ServerObject.ServerObject.onEventSetText -= new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                                ServerObject.ServerObject.onEventSetIcon -= new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                                ServerObject.ServerObject.onEventStartService -= new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                                ServerObject.ServerObject.onEventStopService -= new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                                ServerObject.ServerObject.onEventCustomCommand -= new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                                ServerObject.ServerObject.onEventEnabledButtons -= new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);
                            }

                        }
                        // Reached by both branches, including when the installed service was
                        // already stopped before this call.
                        this.SetText(1, "Служба '" + this.DisplayName + "' успешно остановлена.", "", null);
                        this.SetIcon(1, "Служба '" + this.DisplayName + "' успешно остановлена.", DPStateProcessing.EndProgramm);
                        Application.DoEvents();
                    }
                    catch (Exception e2)
                    {
                        this.SetText(1, "", e2.Message, null);
                    }
                    finally
                    {
                        try { GetServiceController(); }
                        catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// WaitCallback adapter; the remote handler calls CustomCommand directly under a lock
        /// rather than through this method.
        /// </summary>
        public void CallbackCustomCommand(object stateInfo)
        {
            this.CustomCommand(stateInfo);
        }
        /// <summary>
        /// Builds one command number and sends it to whatever engine is running. When
        /// processingControl supports ICustomCommand, a dictionary state may first show a custom
        /// tray icon and balloon, and GetCustomCommand then chooses the number. The command goes to
        /// the in-process engine or, through the service control manager, to an installed service
        /// that is Running.
        /// </summary>
        private void CustomCommand(object stateInfo)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventCustomCommand,
                                new object[] {
                                    stateInfo
                                });

                }
                else
                {

                    bool isSetIconStandart = false;
                    try
                    {
                        // Default code, sent unchanged when processingControl has no
                        // ICustomCommand; the service control manager accepts custom codes only
                        // from 128 to 255.
                        int command = 128;




                        if (processingControl is ServiceInterfaces.ICustomCommand)
                        {
                            Dictionary<string, string> listParams = null;
                            if ((stateInfo != null) && (stateInfo is Dictionary<string, string>))
                            {
                                listParams = (Dictionary<string, string>)stateInfo;
                                if (listParams.ContainsKey("ICONBITMAP"))
                                {
                                    // The balloon is an error unless ICONERROR is "false" in any
                                    // letter case. Example: {ICONBITMAP:"b", ICONERROR:"False"}
                                    // gives an info balloon titled with ServiceName, the default
                                    // text and bitmap "b".
                                    bool isError = true;
                                    if ((listParams.ContainsKey("ICONERROR")) &&
                                        (listParams["ICONERROR"] != null) &&
                                        (listParams["ICONERROR"].ToUpper() == "FALSE")
                                        )
                                    {
                                        isError = false;
                                    }
                                    string iconText = "Ошибка";
                                    if ((listParams.ContainsKey("ICONTEXT")) &&
                                         (listParams["ICONTEXT"] != null) &&
                                         (listParams["ICONTEXT"].Trim().Length > 0)
                                       )
                                    {
                                        iconText = listParams["ICONTEXT"].Trim();
                                    }
                                    // An empty or whitespace ICONBITMAP falls back to this bitmap,
                                    // although the key itself must be present for this block to
                                    // run.
                                    string nameBitmap = "stop_24";
                                    if ((listParams.ContainsKey("ICONBITMAP")) &&
                                         (listParams["ICONBITMAP"] != null) &&
                                         (listParams["ICONBITMAP"].Trim().Length > 0)
                                       )
                                    {
                                        nameBitmap = listParams["ICONBITMAP"].Trim();

                                    }
                                    // Uses the bool-and-name SetIcon variant, which draws an
                                    // arbitrary resource bitmap.
                                    this.SetIcon(1, iconText, isError, nameBitmap);
                                    isSetIconStandart = true;
                                }
                            }
                            //обработаем команду внутреннюю обработчику команд
                            command = ((ICustomCommand)processingControl).GetCustomCommand(this, stateInfo);
                        }

                        //обработаем команду во внешем процессе через сервис
                        GetServiceController();

                        // With no installed service the number goes straight to the in-process
                        // engine, if there is one; otherwise it is dropped.
                        if (controller == null)
                        {
                            
                            if (service != null)
                            {         
                                service.ServiceCustomCommand(command);
                            }
                        }
                        else
                        {
                            // A service that is not Running gets nothing and no error is shown.
                            if (controller.Status == ServiceControllerStatus.Running)
                            {
                                controller.ExecuteCommand(command);
                            }
                        }



                    }
                    catch (Exception e2)
                    {
                        // The failure is shown both in the log box and in a modal message box.
                        this.SetText(1, "", e2.Message, Color.Red);
                        MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // The standard Processing icon comes back as soon as the command has been
                        // sent; empty text means no second balloon.
                        if (isSetIconStandart == true)
                        {
                            this.SetIcon(1, "", DPStateProcessing.Processing);
                        }
                        isSetIconStandart = false;
                    }


                    Application.DoEvents();

                }
            }
            catch
            {
            }
        }

        public void CallbackEnabledButtons(object stateInfo)
        {
            this.EnabledButtons(stateInfo);
        }
        /// <summary>
        /// The state is a dictionary whose keys are toolStripControl item names and whose values
        /// read "Member:bool", for example {"toolStripButtonE": "Enabled:false"}, which disables
        /// that button. A value with no colon, a bad bool or an unknown member is skipped for that
        /// item only. Items on the top toolbar cannot be reached.
        /// </summary>
        private void EnabledButtons(object stateInfo)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(this.onEventEnabledButtons,
                                new object[] { stateInfo });

                }
                else
                {

                   
                    try
                    {
                        if ((stateInfo != null) && (stateInfo is Dictionary<string, string>))
                        {

                            Dictionary<string, string> listParams = (Dictionary<string, string>)stateInfo;
                            string name = "";
                            string val = "";

                            int pos = -1;

                            foreach (string key in listParams.Keys)
                            {
                                if (this.toolStripControl.Items.ContainsKey(key)&&(listParams[key] != null))
                                {
                                    try
                                    {

                                        ToolStripItem itemButton = this.toolStripControl.Items[key];
                                        name = "";
                                        // Splits at the first colon: "Visible:true" gives the
                                        // member "Visible" and the text "true"; bool.Parse accepts
                                        // any letter case.
                                        pos = listParams[key].IndexOf(":");

                                        if (pos >= 0)
                                        {
                                            name = listParams[key].Substring(0, pos);
                                            val = listParams[key].Substring(pos + 1);
                                            bool bval = bool.Parse(val);
                                            Type t = typeof(ToolStripItem);
                                            // Looks the member up on ToolStripItem with SetField
                                            // and SetProperty, so any instance bool property or
                                            // field of the base class, public or not, can be set
                                            // by name.
                                            t.InvokeMember(name,
                                                           (System.Reflection.BindingFlags.SetField | 
                                                            System.Reflection.BindingFlags.SetProperty | 
                                                            System.Reflection.BindingFlags.Public | 
                                                            System.Reflection.BindingFlags.NonPublic | 
                                                            System.Reflection.BindingFlags.Instance),
                                                           null,
                                                           itemButton,
                                                           new object[] { bval });
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                        }
                    }
                    catch
                    {
                    }

                    Application.DoEvents();

                }
            }
            catch
            {
            }
        }

        






        /// <summary>
        /// Clears controller, then searches the installed services for one whose name equals
        /// ServiceName exactly (case-sensitive), and finally recomputes the buttons. It runs before
        /// most actions because the service can be started, stopped or removed outside this form.
        /// </summary>
        private void GetServiceController()
        {
           
            controller = null;

            ServiceController[] services;
            try
            {
                services = ServiceController.GetServices();
            }
            catch (NotImplementedException)
            {
                // No service control manager (Mono): no installed service.
                services = new ServiceController[0];
            }
            for (int i = 0; i < services.Length; i++)
            {
                if (services[i].ServiceName == ServiceName)
                {
                    controller = services[i];
                    break;
                }
            }
            // Refresh so that Status reflects the current state rather than the snapshot taken by
            // GetServices.
            if (controller != null)
            {
                controller.Refresh();
            }

            SetServiceButtons();
            
        }

        /// <summary>
        /// Turns everything off, then enables by state. No installed service and no engine:
        /// Install, in-process start and Settings. In-process engine running: in-process start and
        /// in-process stop. Installed and Running: Stop, in-process start and in-process stop.
        /// StopPending: nothing. Any other status, including StartPending and Paused: Start,
        /// Uninstall and Settings.
        /// </summary>
        private void SetServiceButtons()
        {
            toolStripButtonInstall.Enabled = false;
            toolStripButtonUninstall.Enabled = false;
            toolStripButtonStart.Enabled = false;
            toolStripButtonStop.Enabled = false;
            toolStripButtonE.Enabled = false;
            toolStripButtonStopP.Enabled = false;

            if (controller == null)
            {
                //allow install
                if (service == null)
                {
                    toolStripButtonInstall.Enabled = true;                    
                }
                else
                {
                    toolStripButtonStopP.Enabled = true;
                }
                toolStripButtonE.Enabled = true;
            }
            else if (controller.Status == ServiceControllerStatus.Running)
            {                
                toolStripButtonStop.Enabled = true;
                toolStripButtonE.Enabled = true;
                toolStripButtonStopP.Enabled = true;
            }
            else if (controller.Status == ServiceControllerStatus.StopPending)
            {                
            }
            else
            {               
                toolStripButtonStart.Enabled = true;
                // Already disabled at the top; this line repeats it for the not-running branch.
                toolStripButtonE.Enabled = false;                
                toolStripButtonUninstall.Enabled = true;                
            }

            // Settings is enabled only when some start is possible and no stop is, that is, only
            // while nothing is running.
            toolStripButtonS.Enabled = false;
            if (toolStripButtonE.Enabled || toolStripButtonStart.Enabled)
            {
                if (toolStripButtonStopP.Enabled == false)
                {
                    toolStripButtonS.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Disables both stop buttons and pumps messages twice around a 100 ms pause so that the
        /// disabled state is painted before a long operation.
        /// </summary>
        private void SetEnabledStops()
        {
            toolStripButtonStop.Enabled = false;
            toolStripButtonStopP.Enabled = false;
            

            Application.DoEvents();
            System.Threading.Thread.Sleep(100);
            Application.DoEvents();
        }

        /// <summary>
        /// Builds the tray menu and icon. The icon is owned by container so that OnClosed disposes
        /// them together, and the double-click handler is removed before it is added so repeated
        /// calls do not stack it.
        /// </summary>
        public void StartNotify()
        {
            contextMenu = new System.Windows.Forms.ContextMenu();
            contextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Открыть", new System.EventHandler(this.OpenDialog)));
            contextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Выход", new System.EventHandler(this.CloseDialog)));

            container = new System.ComponentModel.Container();
            notifyIcon = new NotifyIcon(container);
            notifyIcon.ContextMenu = this.contextMenu;

            notifyIcon.Icon = Properties.Resources.BlueSky_128;
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick -= new System.EventHandler(notifyIcon_DoubleClick);
            notifyIcon.DoubleClick += new System.EventHandler(notifyIcon_DoubleClick);
            // This balloon uses a 60 ms timeout, while SetIcon's balloons use 10 ms.
            notifyIcon.ShowBalloonTip(60, ServiceName, DisplayName + " запущен", ToolTipIcon.Info);
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            this.OpenDialog(sender, e);
        }

        /// <summary>
        /// Tray Exit. It stops the running engine, waiting up to about 4 seconds for an installed
        /// service, then always detaches the remote handlers and clears controller before Close.
        /// Example: stopping the installed service times out, the error is shown, controller is
        /// still cleared and service is null, so FormClosing lets the form close.
        /// </summary>
        public void CloseDialog(object sender, System.EventArgs e)
        {
            try
            {
                try
                {
                    //остановим сервис
                    GetServiceController();
                    if (controller == null)
                    {
                        //мы работаем внутри же UI
                        if (service != null)
                        {
                            service.ServiceStop();
                        }
                        service = null;
                        // These button changes happen just before Close, so they matter only if
                        // the close is cancelled.
                        this.toolStripButtonStop.Enabled = false;
                        this.toolStripButtonInstall.Enabled = true;
                    }
                    else
                    {
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            controller.Stop();
                            int i = 0;
                            while (controller.Status != ServiceControllerStatus.Stopped)
                            {
                                System.Threading.Thread.Sleep(100);
                                controller.Refresh();
                                i++;
                                if (i >= 40)
                                {
                                    throw new Exception("Время ожидания остановки сервиса истекло.");
                                }
                            }
                        }
                    }


                }
                catch (Exception e2)
                {
                    this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                    MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                ServerObject.ServerObject.onEventSetText -= new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                ServerObject.ServerObject.onEventSetIcon -= new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                ServerObject.ServerObject.onEventStartService -= new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                ServerObject.ServerObject.onEventStopService -= new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                ServerObject.ServerObject.onEventCustomCommand -= new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                ServerObject.ServerObject.onEventEnabledButtons -= new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                // Clearing controller makes the controller == null test in FormClosing pass even
                // while an installed service is still running.
                controller = null;
            }
            // Close still goes through FormClosing, which hides the form instead if an in-process
            // engine remains.
            Close();

        }

        /// <summary>
        /// Switching TopMost on and then off brings the window in front of other windows without
        /// leaving it always on top.
        /// </summary>
        public void OpenDialog(object sender, System.EventArgs e)
        {
            this.Visible = true;
            this.Show();
            this.TopMost = true;
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.UpdateZOrder();
            this.TopMost = false;
        }


        /// <summary>
        /// Opens the remoting endpoint and sends command 200 to an installed service that is
        /// already Running. Any failure is logged with a prefix and rethrown to Load's catch, which
        /// also shows it.
        /// </summary>
        private void StartRemoting()
        {
            try
            {
                IDictionary channelProperties = new Hashtable();
                channelProperties["port"] = TcpPort;
                // With rejectRemoteRequests set, the TCP channel accepts connections from the
                // local machine only.
                channelProperties["rejectRemoteRequests"] = true;
                channel = new TcpChannel(channelProperties, null, null);

                //Регистрируем канал TCP 
                ChannelServices.RegisterChannel(channel, false);

                // Each handler is removed before it is added so that exactly one subscription
                // exists, even if remoting setup runs again.
                ServerObject.ServerObject.onEventSetText -= new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                ServerObject.ServerObject.onEventSetIcon -= new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                ServerObject.ServerObject.onEventStartService -= new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                ServerObject.ServerObject.onEventStopService -= new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                ServerObject.ServerObject.onEventCustomCommand -= new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                ServerObject.ServerObject.onEventEnabledButtons -= new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);


                ServerObject.ServerObject.onEventSetText += new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                ServerObject.ServerObject.onEventSetIcon += new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                ServerObject.ServerObject.onEventStartService += new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                ServerObject.ServerObject.onEventStopService += new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                ServerObject.ServerObject.onEventCustomCommand += new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                ServerObject.ServerObject.onEventEnabledButtons += new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                //Регистрируем объект
                RemotingServices.Marshal(appServerObject, "DPMessage");



                // The lookup is repeated so that command 200 is sent only when the installed
                // service is Running at this moment.
                GetServiceController();

                if ((controller != null) && (controller.Status == ServiceControllerStatus.Running))
                {
                    controller.ExecuteCommand(200);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog("Старт сокет : " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Queued to the thread pool so the remoting call returns at once; CallbackStartService
        /// then waits on the service and re-enters the UI thread itself.
        /// </summary>
        private static void ServerObject_onEventStartService(object info)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(FormService.formMain.CallbackStartService), info);

        }

        /// <summary>
        /// Same hop as the start event; the wait of up to 5 seconds in SetStopService runs without
        /// holding up the remote caller.
        /// </summary>
        private static void ServerObject_onEventStopService(object info)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(FormService.formMain.CallbackStopService), info);
        }

        /// <summary>
        /// Copies the three arguments into a SetIconInfo because a WaitCallback takes a single
        /// object.
        /// </summary>
        private static void ServerObject_onEventSetIcon(int id, string text, DPStateProcessing state)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(FormService.formMain.CallbackSetIcon), new SetIconInfo(id, text, state));
        }

        /// <summary>
        /// Runs on the remoting thread; the lock lets one call at a time wait in SetText's Invoke
        /// until the UI thread has appended the text.
        /// </summary>
        private static void ServerObject_onEventSetText(int id, string text, string textError, object color)
        {
            lock (objLockText)
            {
                FormService.formMain.SetText(id, text, textError, color);
            }
        }

        /// <summary>
        /// The remote caller is blocked until the command has been sent, because CustomCommand uses
        /// a synchronous Invoke.
        /// </summary>
        private static void ServerObject_onEventCustomCommand(object info)
        {
            lock (objLockCommand)
            {
                FormService.formMain.CustomCommand(info);
            }
        }

        /// <summary>
        /// Takes the same lock as the custom-command handler, so button changes and commands
        /// arriving remotely run one after another.
        /// </summary>
        private void ServerObject_onEventEnabledButtons(object info)
        {
            lock (objLockCommand)
            {
                FormService.formMain.EnabledButtons(info);
            }
        }

        

        /// <summary>
        /// In-process start. With no installed service and no engine it subscribes the remote
        /// handlers, creates the engine through ServiceFactory, starts it and sends 202. With an
        /// engine already running it only sends 202. When a service is installed, 202 goes to it
        /// through the service control manager.
        /// </summary>
        private void toolStripButtonE_Click(object sender, EventArgs e)
        {
            try
            {
                GetServiceController();
                if (controller == null)
                {
                    //мы работаем внутри же UI
                    if (service == null)
                    {
                        ServerObject.ServerObject.onEventSetText -= new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                        ServerObject.ServerObject.onEventSetIcon -= new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                        ServerObject.ServerObject.onEventStartService -= new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                        ServerObject.ServerObject.onEventStopService -= new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                        ServerObject.ServerObject.onEventCustomCommand -= new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                        ServerObject.ServerObject.onEventEnabledButtons -= new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                        ServerObject.ServerObject.onEventSetText += new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                        ServerObject.ServerObject.onEventSetIcon += new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                        ServerObject.ServerObject.onEventStartService += new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                        ServerObject.ServerObject.onEventStopService += new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                        ServerObject.ServerObject.onEventCustomCommand += new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                        ServerObject.ServerObject.onEventEnabledButtons += new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                        // The handlers are attached before the engine exists so that events raised
                        // during ServiceStart already reach the form.
                        service = processingControl.ServiceFactory();
                        try
                        {
                            service.ServiceStart(null);
                        }
                        catch (Exception e2)
                        {
                            // Clearing service keeps the buttons and FormClosing from treating a
                            // failed engine as running.
                            service = null;
                            //пробрасываем ошибку выше
                            throw e2;
                        }
                        //запишем в окно
                        service.ServiceCustomCommand(202);
                    }
                    else
                    {
                        service.ServiceCustomCommand(202);

                    }
                    // Set directly rather than through GetServiceController, because the lookup
                    // would also switch Settings and the other buttons.
                    this.toolStripButtonStopP.Enabled = true;
                    this.toolStripButtonInstall.Enabled = false;
                }
                else
                {
                    controller.ExecuteCommand(202);
                }

            }
            catch (Exception e2)
            {
                this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Asks processingControl for its settings editors, shows DialogSettings on the shared
        /// docIni and, on OK only, saves the XML. It then sends 203 to the running engine; a
        /// stopped installed service is not told.
        /// </summary>
        private void toolStripButtonS_Click(object sender, EventArgs e)
        {
            try
            {
                string error = "";
                List<ServiceInterfaces.IMultiEditSettings> list = processingControl.GetEditSettings(out error);
                
                // An error text from GetEditSettings cancels the dialog and is shown by the catch
                // below.
                if(error.Length > 0)
                {
                    throw new Exception(error);
                }
                
                DialogSettings dlgf = new DialogSettings(FormService.docIni, list, true);
                DialogResult result = dlgf.ShowDialog(this);

                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }


                //сохраним настройки если они были верные
                SaveSettingsToXML();
                //скажем службе что нужно перечитать настройки
                GetServiceController();

                if (controller == null)
                {
                    //мы работаем внутри же UI
                    if (service != null)
                    {
                        service.ServiceCustomCommand(203);
                    }
                }
                else
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        controller.ExecuteCommand(203);
                    }
                }


            }
            catch (Exception e2)
            {
                this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Starts the installed service and polls up to about 5 seconds for Running. The remote
        /// handlers are re-subscribed first, exactly once, so the service's callbacks are heard.
        /// With no installed service only the subscription happens. The finally refreshes the
        /// buttons whatever the outcome.
        /// </summary>
        private void toolStripButtonStart_Click(object sender, EventArgs e)
        {
            try
            {


                //запустим сервис
                try
                {
                    GetServiceController();

                    ServerObject.ServerObject.onEventSetText -= new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                    ServerObject.ServerObject.onEventSetIcon -= new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                    ServerObject.ServerObject.onEventStartService -= new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                    ServerObject.ServerObject.onEventStopService -= new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                    ServerObject.ServerObject.onEventCustomCommand -= new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                    ServerObject.ServerObject.onEventEnabledButtons -= new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                    ServerObject.ServerObject.onEventSetText += new ServiceInterfaces.EventSetText(ServerObject_onEventSetText);
                    ServerObject.ServerObject.onEventSetIcon += new ServiceInterfaces.EventSetIcon(ServerObject_onEventSetIcon);
                    ServerObject.ServerObject.onEventStartService += new ServiceInterfaces.EventStartService(ServerObject_onEventStartService);
                    ServerObject.ServerObject.onEventStopService += new ServiceInterfaces.EventStopService(ServerObject_onEventStopService);

                    ServerObject.ServerObject.onEventCustomCommand += new ServiceInterfaces.EventCustomCommand(ServerObject_onEventCustomCommand);
                    ServerObject.ServerObject.onEventEnabledButtons += new ServiceInterfaces.EventEnabledButtons(ServerObject_onEventEnabledButtons);

                    if ((controller != null) && (controller.Status != ServiceControllerStatus.Running))
                    {
                        controller.Start();
                        int i = 0;
                        while (controller.Status != ServiceControllerStatus.Running)
                        {
                            System.Threading.Thread.Sleep(100);
                            controller.Refresh();
                            i++;
                            if (i >= 50)
                            {
                                throw new Exception("Время ожидания старта службы истекло.");
                            }
                        }
                    }

                }
                catch (Exception e2)
                {
                    this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                    MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                GetServiceController();
            }
        }

        /// <summary>
        /// Greys out the stop buttons and repaints, then disables every control-bar item except
        /// Exit. The stop itself is queued to the thread pool through onBeginStopService so the UI
        /// stays responsive. The buttons come back only when a later GetServiceController call
        /// recomputes them.
        /// </summary>
        private void toolStripButtonStop_Click(object sender, EventArgs e)
        {
            this.toolStripButtonStop.Enabled = false;
            this.toolStripButtonStopP.Enabled = false;
            Application.DoEvents();
            System.Threading.Thread.Sleep(100);
            Application.DoEvents();
            


            try
            {
                GetServiceController();
                this.toolStripButtonStop.Enabled = false;
                this.toolStripButtonStopP.Enabled = false;
                this.toolStripButtonE.Enabled = false;

                //отключим все кроме выхода
                foreach (ToolStripItem item in this.toolStripControl.Items)
                {
                    // Exit is recognised by its upper-cased caption, so changing the text of
                    // toolStripButtonExit would let this loop disable it too.
                    if (item.Text.ToUpper() != "ВЫХОД")
                    {
                        item.Enabled = false;
                    }
                }

                Application.DoEvents();

                ThreadPool.QueueUserWorkItem(new WaitCallback(FormService.formMain.onBeginStopService), null);


            }
            catch (Exception e2)
            {
                this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// The in-process stop button shares the whole stop sequence with the service stop button.
        /// </summary>
        private void toolStripButtonStopP_Click(object sender, EventArgs e)
        {
            this.toolStripButtonStop_Click(sender, e);
        }

        /// <summary>
        /// Runs only when no service is installed. It adds a per-machine Run entry so this
        /// executable starts at logon, then installs the service executable named after
        /// SettingsName from the same folder through the installer utility. Writing under
        /// LocalMachine needs administrative rights; any failure is shown by the catch.
        /// </summary>
        private void toolStripButtonInstall_Click(object sender, EventArgs e)
        {
            try
            {
                GetServiceController();

                if (controller == null)
                {
                    this.toolStripButtonStop.Enabled = false;
                    this.toolStripButtonInstall.Enabled = true;

                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    rk.SetValue(processingControl.GetServiceName(), Application.ExecutablePath);
                    rk.Close();            
                    
                    // Example: settings name "X" with the executable in folder D gives "D\X.exe".
                    string exeServiceName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + processingControl.GetSettingsName() + ".exe";
                    string[] args = new string[] { exeServiceName };
                    ManagedInstallerClass.InstallHelper(args);
 
                    // Looks the service up again so the new installation turns on the Start and
                    // Uninstall buttons.
                    GetServiceController();
                    MessageBox.Show(this, "Служба '" + this.DisplayName + "' успешно установлена.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    throw new Exception("Служба уже установлена.");
                }



            }
            catch (Exception e2)
            {
                this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs only when a service is installed: "/u" makes the installer utility uninstall the
        /// service executable, and the logon Run entry is then removed. DeleteValue throws if that
        /// entry is missing, and that error reaches the catch after the service is already gone.
        /// </summary>
        private void toolStripButtonUninstall_Click(object sender, EventArgs e)
        {
            try
            {
                GetServiceController();

                if (controller != null)
                {

                    string exeServiceName = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + processingControl.GetSettingsName() + ".exe";

                    string[] args = null;
                    args = new string[] { "/u", exeServiceName };
                    ManagedInstallerClass.InstallHelper(args);

                    GetServiceController();
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                    rk.DeleteValue(processingControl.GetServiceName());
                    rk.Close();

                    MessageBox.Show(this, "Служба '" + this.DisplayName + "' успешно удалена.", "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    throw new Exception("Служба не инсталлирована.");
                }




            }
            catch (Exception e2)
            {
                this.SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Goes through FormClosing, so with anything still running the window just hides.
        /// </summary>
        private void toolStripButtonExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sends the number stored in the clicked custom button's Tag. A Tag that is missing or not
        /// a boxed int leaves 128, which means the click is ignored. Example: Tag 150 goes to the
        /// in-process engine, or to the installed service if it is Running; a stopped service gets
        /// nothing.
        /// </summary>
        private void toolStripButtonCustom_Click(object sender, EventArgs e)
        {
            try
            {
                
                int command = 128;
                
                try
                {
                    command = (int)((ToolStripButton)sender).Tag;                    
                }
                catch(Exception) { }

                if (command == 128)
                {
                    return;
                }

                //обработаем команду во внешем процессе
                GetServiceController();

                if (controller == null)
                {                    
                    if (service != null)
                    {
                        service.ServiceCustomCommand(command);
                    }
                }
                else
                {
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        controller.ExecuteCommand(command);
                    }
                }

            }
            catch (Exception e2)
            {
                SetText(1, "", e2.Message, System.Drawing.Color.Red);
                MessageBox.Show(this, e2.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes only the designer components; the tray icon and its container are released in
        /// OnClosed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the form starts minimized, centered and out of the taskbar. Every
        /// start, stop, install and uninstall button starts disabled and stays that way until
        /// SetServiceButtons runs; only Settings and Exit start enabled.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormService));
            this.toolStripTop = new System.Windows.Forms.ToolStrip();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.toolStripButtonStart = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonStop = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonUninstall = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonInstall = new System.Windows.Forms.ToolStripButton();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.panelFill = new System.Windows.Forms.Panel();
            this.richTextBoxI = new System.Windows.Forms.RichTextBox();
            this.toolStripControl = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonE = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonStopP = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonS = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonExit = new System.Windows.Forms.ToolStripButton();
            this.toolStripTop.SuspendLayout();
            this.panelFill.SuspendLayout();
            this.toolStripControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripTop
            // 
            this.toolStripTop.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.toolStripButtonStart,
            this.toolStripButtonStop,
            this.toolStripButtonUninstall,
            this.toolStripButtonInstall});
            this.toolStripTop.Location = new System.Drawing.Point(0, 0);
            this.toolStripTop.Name = "toolStripTop";
            this.toolStripTop.Size = new System.Drawing.Size(727, 31);
            this.toolStripTop.TabIndex = 0;
            this.toolStripTop.Text = "toolStrip1";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(131, 28);
            this.toolStripLabel1.Text = "Управление службой :";
            // 
            // toolStripButtonStart
            // 
            this.toolStripButtonStart.Enabled = false;
            this.toolStripButtonStart.Image = global::DPServiceForm.Properties.Resources.play_24;
            this.toolStripButtonStart.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonStart.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonStart.Name = "toolStripButtonStart";
            this.toolStripButtonStart.Size = new System.Drawing.Size(90, 28);
            this.toolStripButtonStart.Text = "Запустить";
            this.toolStripButtonStart.Click += new System.EventHandler(this.toolStripButtonStart_Click);
            // 
            // toolStripButtonStop
            // 
            this.toolStripButtonStop.Enabled = false;
            this.toolStripButtonStop.Image = global::DPServiceForm.Properties.Resources.splay_24;
            this.toolStripButtonStop.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonStop.Name = "toolStripButtonStop";
            this.toolStripButtonStop.Size = new System.Drawing.Size(99, 28);
            this.toolStripButtonStop.Text = "Остановить";
            this.toolStripButtonStop.Click += new System.EventHandler(this.toolStripButtonStop_Click);
            // 
            // toolStripButtonUninstall
            // 
            this.toolStripButtonUninstall.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripButtonUninstall.Enabled = false;
            this.toolStripButtonUninstall.Image = global::DPServiceForm.Properties.Resources.cancl_24;
            this.toolStripButtonUninstall.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonUninstall.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonUninstall.Name = "toolStripButtonUninstall";
            this.toolStripButtonUninstall.Size = new System.Drawing.Size(79, 28);
            this.toolStripButtonUninstall.Text = "Удалить";
            this.toolStripButtonUninstall.Click += new System.EventHandler(this.toolStripButtonUninstall_Click);
            // 
            // toolStripButtonInstall
            // 
            this.toolStripButtonInstall.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripButtonInstall.Enabled = false;
            this.toolStripButtonInstall.Image = global::DPServiceForm.Properties.Resources.add_24;
            this.toolStripButtonInstall.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonInstall.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonInstall.Name = "toolStripButtonInstall";
            this.toolStripButtonInstall.Size = new System.Drawing.Size(97, 28);
            this.toolStripButtonInstall.Text = "Установить";
            this.toolStripButtonInstall.Click += new System.EventHandler(this.toolStripButtonInstall_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Location = new System.Drawing.Point(0, 508);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(727, 22);
            this.statusStrip1.TabIndex = 1;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // panelFill
            // 
            this.panelFill.Controls.Add(this.richTextBoxI);
            this.panelFill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFill.Location = new System.Drawing.Point(0, 62);
            this.panelFill.Name = "panelFill";
            this.panelFill.Size = new System.Drawing.Size(727, 446);
            this.panelFill.TabIndex = 2;
            // 
            // richTextBoxI
            // 
            this.richTextBoxI.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBoxI.Location = new System.Drawing.Point(0, 0);
            this.richTextBoxI.Name = "richTextBoxI";
            this.richTextBoxI.ReadOnly = true;
            this.richTextBoxI.Size = new System.Drawing.Size(727, 446);
            this.richTextBoxI.TabIndex = 0;
            this.richTextBoxI.Text = "";
            // 
            // toolStripControl
            // 
            this.toolStripControl.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonE,
            this.toolStripButtonStopP,
            this.toolStripButtonExit,
            this.toolStripButtonS});
            this.toolStripControl.Location = new System.Drawing.Point(0, 31);
            this.toolStripControl.Name = "toolStripControl";
            this.toolStripControl.Size = new System.Drawing.Size(727, 31);
            this.toolStripControl.TabIndex = 3;
            this.toolStripControl.Text = "toolStrip1";
            // 
            // toolStripButtonE
            // 
            this.toolStripButtonE.Enabled = false;
            this.toolStripButtonE.Image = global::DPServiceForm.Properties.Resources.go_24;
            this.toolStripButtonE.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonE.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonE.Name = "toolStripButtonE";
            this.toolStripButtonE.Size = new System.Drawing.Size(66, 28);
            this.toolStripButtonE.Text = "Старт";
            this.toolStripButtonE.Click += new System.EventHandler(this.toolStripButtonE_Click);
            // 
            // toolStripButtonStopP
            // 
            this.toolStripButtonStopP.Enabled = false;
            this.toolStripButtonStopP.Image = global::DPServiceForm.Properties.Resources.stop_24;
            this.toolStripButtonStopP.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonStopP.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonStopP.Name = "toolStripButtonStopP";
            this.toolStripButtonStopP.Size = new System.Drawing.Size(62, 28);
            this.toolStripButtonStopP.Text = "Стоп";
            this.toolStripButtonStopP.Click += new System.EventHandler(this.toolStripButtonStopP_Click);
            // 
            // toolStripButtonS
            // 
            this.toolStripButtonS.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripButtonS.Image = global::DPServiceForm.Properties.Resources.confg_24;
            this.toolStripButtonS.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonS.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonS.Name = "toolStripButtonS";
            this.toolStripButtonS.Size = new System.Drawing.Size(95, 28);
            this.toolStripButtonS.Text = "Настройки";
            this.toolStripButtonS.Click += new System.EventHandler(this.toolStripButtonS_Click);
            // 
            // toolStripButtonExit
            // 
            this.toolStripButtonExit.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripButtonExit.Image = global::DPServiceForm.Properties.Resources.close_24;
            this.toolStripButtonExit.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.toolStripButtonExit.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButtonExit.Margin = new System.Windows.Forms.Padding(0, 1, 10, 2);
            this.toolStripButtonExit.Name = "toolStripButtonExit";
            this.toolStripButtonExit.Size = new System.Drawing.Size(69, 28);
            this.toolStripButtonExit.Text = "Выход";
            this.toolStripButtonExit.Click += new System.EventHandler(this.toolStripButtonExit_Click);
            // 
            // FormService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(727, 530);
            this.Controls.Add(this.panelFill);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.toolStripControl);
            this.Controls.Add(this.toolStripTop);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.Name = "FormService";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FormService";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormService_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormService_FormClosed);
            this.Load += new System.EventHandler(this.FormService_Load);
            this.toolStripTop.ResumeLayout(false);
            this.toolStripTop.PerformLayout();
            this.panelFill.ResumeLayout(false);
            this.toolStripControl.ResumeLayout(false);
            this.toolStripControl.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }


}
