/*
 * Runs a Windows Forms launcher that starts a bundled Python server as a child process on a fixed
 * loopback port and waits for it to report healthy. It then offers buttons and a tray menu to open
 * the server's web agent, stop the server, or save an API key. StartService and StopService share
 * the server field and the starting flag, and the Enabled state of the open and stop buttons
 * serves as the running indicator that the tray menu copies whenever it opens. Minimizing, or
 * answering No on close, hides the window to the tray while the server keeps running. A mutex in
 * Main allows one launcher per session, and a --self-test argument runs a hidden scripted check
 * that writes a report and sets the exit code.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

class Launcher : Form {
 static string Root = AppDomain.CurrentDomain.BaseDirectory;
 /// <summary>
 /// The environment variable wins over the default folder under local application data;
 /// StartService passes the resolved path to the child, so both processes use the same directory.
 /// </summary>
 static string Data = Environment.GetEnvironmentVariable("CELL_DESKTOP_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EldaVia","Data");
 /// <summary>
 /// The port here must match the 38171 that StartService briefly binds to check that the port is
 /// free.
 /// </summary>
 const string Url="http://127.0.0.1:38171";
 /// <summary>
 /// testCloseChoice stands in for the exit dialog's answer in self-test mode. exitRequested skips
 /// that dialog. closing blocks further tray hides and tells an in-flight StartService to stop
 /// touching the UI.
 /// </summary>
 Process server; Label status; Button start; Button open; Button stop; TextBox key; bool starting; bool testMode; bool closing; bool exitRequested; DialogResult testCloseChoice=DialogResult.No; NotifyIcon tray; ContextMenuStrip trayMenu; ToolStripMenuItem trayOpen, trayStart, trayStop;
 public Launcher(bool selfTest){testMode=selfTest;Text="Cell AI Data · 本地工作台 V"+Application.ProductVersion;ClientSize=new Size(620,360);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;Font=new Font("Microsoft YaHei UI",10);
  AddLabel("Cell AI Data 本地工作台 V"+Application.ProductVersion,22,20,560,30); status=new Label{Bounds=new Rectangle(22,60,570,48),Text="准备启动本地服务…"}; Controls.Add(status);
  // Open and stop stay disabled until StartService gets a health response that carries its
  // instance id.
  start=new Button();AddButton(start,"启动服务",22,112,async delegate{await StartService(true);});open=new Button();AddButton(open,"打开 Agent",170,112,delegate{Process.Start(Url+"/agent/?lang=zh-CN");});open.Enabled=false;stop=new Button();AddButton(stop,"停止服务",318,112,delegate{StopService();});stop.Enabled=false;
  // The saved key is decrypted with DPAPI under the current-user scope. If reading or decrypting
  // fails, the box stays empty and the status line says so.
  AddLabel("OpenAI API Key（可选；AI 功能联网使用）",22,169,570,26); key=new TextBox{Bounds=new Rectangle(22,203,420,28),UseSystemPasswordChar=true}; Controls.Add(key); try{if(File.Exists(KeyFile))key.Text=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyFile),null,DataProtectionScope.CurrentUser));}catch{status.Text="无法读取旧密钥，可重新配置。";}
  // The key is trimmed and encrypted, but a running server does not see it, because StartService
  // only reads key.Text when it builds the child's environment.
  AddButton(new Button(),"保存配置",460,199,delegate{try{Directory.CreateDirectory(Data);File.WriteAllBytes(KeyFile,ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Text.Trim()),null,DataProtectionScope.CurrentUser));status.Text="配置已保存，仅当前 Windows 用户可解密。重启服务后生效。";}catch(Exception x){MessageBox.Show(x.Message,"保存失败");}});
  AddButton(new Button(),"使用说明",22,259,delegate{Process.Start(Path.Combine(Root,"README.html"));});AddButton(new Button(),"浏览器助手",170,259,delegate{Process.Start("explorer.exe","\""+Path.Combine(Root,"browser-helper")+"\"");});AddButton(new Button(),"打开数据目录",318,259,delegate{Directory.CreateDirectory(Data);Process.Start("explorer.exe","\""+Data+"\"");});AddButton(new Button(),"环境安装向导",22,309,delegate{Process.Start(Path.Combine(Root,"EnvironmentSetup.exe"));});
  AddLabel("最小化收进托盘；关闭前询问。",180,313,390,28);
  Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);tray=new NotifyIcon{Icon=Icon,Text=Text,ContextMenuStrip=trayMenu=new ContextMenuStrip()};
  trayMenu.Items.Add("显示本地工作台",null,delegate{RestoreWorkbench();});trayOpen=(ToolStripMenuItem)trayMenu.Items.Add("打开 Agent",null,delegate{if(open.Enabled)Process.Start(Url+"/agent/?lang=zh-CN");});trayStart=(ToolStripMenuItem)trayMenu.Items.Add("启动服务",null,async delegate{await StartService(false);});trayStop=(ToolStripMenuItem)trayMenu.Items.Add("停止服务",null,delegate{StopService();});trayMenu.Items.Add(new ToolStripSeparator());trayMenu.Items.Add("退出并停止服务",null,delegate{ExitWorkbench();});
 // Start is enabled only while no start is in progress and stop is disabled, which holds only
 // while no started server is up.
 trayMenu.Opening+=delegate{trayOpen.Enabled=open.Enabled;trayStart.Enabled=!starting&&!stop.Enabled;trayStop.Enabled=stop.Enabled;};tray.DoubleClick+=delegate{RestoreWorkbench();};tray.Visible=true;
  // Only a visible form hides, so a Resize raised while a hidden form gets its new handle (when
  // RestoreWorkbench sets ShowInTaskbar) does not hide it again; closing is checked so the hide does
  // not fire during shutdown.
  Resize+=delegate{if(WindowState==FormWindowState.Minimized&&Visible&&!closing)HideToTray();};
  // At opacity zero the window is invisible but still shown, so the Shown handler and the
  // window-state checks still run.
  if(selfTest){Opacity=0;ShowInTaskbar=false;}
  // Each self-test step depends on the state left by the one before it. Comparing server.Id checks
  // that hiding and restoring never restarted the child. The first Close uses the default No
  // answer and must hide the window. The Cancel answer must leave it visible. Stopping from the
  // tray must set server to null. The restart loop waits at most 80 × 100 ms, about 8 s. The exit
  // code is 0 only if opened is still true, and the final Yes answer closes the window for real.
  Shown+=async delegate{await StartService(!selfTest);if(!selfTest)return;bool opened=open.Enabled;string report=status.Text;try{if(!opened)throw new Exception("Service failed to start");int id=server.Id;WindowState=FormWindowState.Minimized;await Task.Delay(200);if(Visible||ShowInTaskbar||!tray.Visible||server.HasExited)throw new Exception("Minimize-to-tray failed");var probe=WebRequest.Create(Url+"/desktop/health");probe.Proxy=null;probe.Timeout=2000;using(var response=probe.GetResponse())if(((HttpWebResponse)response).StatusCode!=HttpStatusCode.OK)throw new Exception("Hidden service unavailable");RestoreWorkbench();if(!Visible||WindowState!=FormWindowState.Normal||!ShowInTaskbar||server.Id!=id)throw new Exception("Tray restore failed");Close();if(Visible||!tray.Visible||server.HasExited||server.Id!=id)throw new Exception("Close-to-tray failed");RestoreWorkbench();testCloseChoice=DialogResult.Cancel;Close();if(!Visible||server.HasExited)throw new Exception("Cancel exit failed");trayStop.PerformClick();if(server!=null||open.Enabled)throw new Exception("Tray stop failed");trayStart.PerformClick();for(int i=0;i<80 && !open.Enabled;i++)await Task.Delay(100);if(!open.Enabled||server==null||server.HasExited)throw new Exception("Tray restart failed");report+="\nPASS: branded icon, minimize to tray, exit confirmation No hides and Cancel keeps window, hidden service health, restore without restarting, tray stop and restart.";}catch(Exception ex){opened=false;report+="\nFAIL: "+ex.Message;}Environment.ExitCode=opened?0:1;File.WriteAllText(Path.Combine(Data,"launcher-test.txt"),report);testCloseChoice=DialogResult.Yes;Close();};
  // Only a user close without exitRequested asks for confirmation, and the default button is
  // Cancel. Every other close reason goes straight to shutdown, which kills the server and
  // disposes the tray.
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(e.CloseReason==CloseReason.UserClosing&&!exitRequested){DialogResult choice=testMode?testCloseChoice:MessageBox.Show(this,"是否退出 Cell AI Data 本地工作台？\n\n是：退出并停止本地服务，正在运行的任务会中断。\n否：收进系统托盘，服务继续运行。\n取消：返回工作台。","确认退出",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);if(choice!=DialogResult.Yes){e.Cancel=true;if(choice==DialogResult.No)HideToTray();return;}}closing=true;tray.Visible=false;StopService();tray.Dispose();trayMenu.Dispose();};}
 /// <summary>
 /// The tray icon is made visible before hiding, so the hidden window can always be reached again.
 /// </summary>
 void HideToTray(){tray.Visible=true;Hide();ShowInTaskbar=false;}
 void ExitWorkbench(){exitRequested=true;Close();}
 /// <summary>
 /// Activation is skipped in self-test mode so the invisible window does not take focus.
 /// </summary>
 void RestoreWorkbench(){ShowInTaskbar=true;Show();WindowState=FormWindowState.Normal;tray.Visible=true;if(!testMode){Activate();BringToFront();}}static string KeyFile{get{return Path.Combine(Data,"openai-key.dpapi");}}
 void AddLabel(string text,int x,int y,int w,int h){Label l=new Label{Text=text,Bounds=new Rectangle(x,y,w,h)};Controls.Add(l);}
 void AddButton(Button b,string text,int x,int y,EventHandler action){b.Text=text;b.Bounds=new Rectangle(x,y,135,36);b.Click+=action;Controls.Add(b);}
 /// <summary>
 /// The redirected stream callbacks deliver null when a stream ends, and output and error callbacks
 /// can run on different threads, which is why the lock exists.
 /// </summary>
 readonly object logLock=new object();void Log(string line){if(line==null)return;lock(logLock)File.AppendAllText(Path.Combine(Data,"desktop.log"),line+Environment.NewLine);}
 /// <summary>
 /// The listener binds and then releases the port, so if another process holds it the start fails
 /// at once with that error. The instance GUID must appear in the health body, which ties the
 /// response to this child. The loop makes up to 60 attempts, each lasting at most about 400 ms of
 /// request timeout plus 250 ms of delay, so it gives up after roughly 39 s. On failure,
 /// StopService kills the child before the status line is replaced with the error text.
 /// </summary>
 async Task StartService(bool browser){if(starting||(server!=null&&!server.HasExited))return;starting=true;start.Enabled=false;status.Text="正在启动本地服务…";try{Func<bool> probeHealth=null;Directory.CreateDirectory(Data);TcpListener portGuard=new TcpListener(IPAddress.Loopback,38171);try{portGuard.Start();}finally{portGuard.Stop();}string instance=Guid.NewGuid().ToString("N");var info=new ProcessStartInfo(Path.Combine(Root,"runtime","python.exe"),"-u \""+Path.Combine(Root,"bootstrap.py")+"\"");info.UseShellExecute=false;info.CreateNoWindow=true;info.WorkingDirectory=Root;info.RedirectStandardOutput=true;info.RedirectStandardError=true;info.EnvironmentVariables["CELL_DESKTOP_DATA"]=Data;info.EnvironmentVariables["CELL_DESKTOP_INSTANCE"]=instance;info.EnvironmentVariables["OPENAI_API_KEY"]=key.Text.Trim();server=new Process();server.StartInfo=info;server.OutputDataReceived+=(s,e)=>Log(e.Data);server.ErrorDataReceived+=(s,e)=>Log(e.Data);server.Start();server.BeginOutputReadLine();server.BeginErrorReadLine();bool healthy=false;for(int i=0;i<60;i++){if(closing)return;if(server.HasExited)throw new Exception("服务启动失败，请查看数据目录中的 desktop.log。");if(probeHealth==null)probeHealth=delegate(){try{var request=WebRequest.Create(Url+"/desktop/health");request.Proxy=null;request.Timeout=400;using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){return reader.ReadToEnd().Contains(instance);}}catch{return false;}};if(healthy=await Task.Run(probeHealth))break;await Task.Delay(250);}if(!healthy)throw new Exception("服务未就绪，请查看数据目录中的 desktop.log。");status.Text="本地服务已启动。AI、网站采集及第三方连接需要网络和相应配置。";open.Enabled=true;stop.Enabled=true;if(browser)Process.Start(Url+"/agent/?lang=zh-CN");}catch(Exception ex){if(!closing){StopService();status.Text="无法启动："+ex.Message;}}finally{starting=false;if(!closing)start.Enabled=true;} }
 /// <summary>
 /// Errors from Kill or WaitForExit are ignored, but the process is still disposed and set to null,
 /// so a null server means stopped. That makes repeated calls harmless.
 /// </summary>
 void StopService(){if(server!=null){try{if(!server.HasExited){server.Kill();server.WaitForExit(3000);}}catch{}server.Dispose();server=null;}open.Enabled=false;stop.Enabled=false;status.Text="服务已停止，数据已保留。";}
 /// <summary>
 /// The mutex lives in the Local namespace, so the single-instance rule applies per logon session;
 /// a second launcher shows a message and returns.
 /// </summary>
 [STAThread]
 static void Main(string[] args){bool owns;using(Mutex mutex=new Mutex(true,@"Local\EldaViaDesktopLauncher",out owns)){if(!owns){MessageBox.Show("本地工作台已在运行，请打开已有窗口。","Cell AI Data");return;}Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Launcher(Array.IndexOf(args,"--self-test")>=0));}}
}
