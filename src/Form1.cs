/*
 * Runs a self-updater window that downloads a file list from an update server, compares each
 * entry's version with the one stored in a local Jet database, downloads the differing files on a
 * thread-pool thread and copies them into the application folder. The constructor checks that the
 * main executable can be removed and loads a notice text. Form1_Load clears a marker row, and the
 * first Activated event parses the list and starts the download. Worker-thread events reach the
 * controls only through BeginInvoke and the delegate fields. When total progress first reaches
 * 100, the files are copied, their versions are recorded and the launch button is shown.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using Batte.CodeProject.Download;
using Batte.Utilities.Controls;
using System.Net;
using System.Text;
using System.Data;
using System.Data.OleDb;
using Microsoft.Win32;

namespace prideTia
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Data.OleDb.OleDbConnection oleDbConnection1;
		private System.Data.OleDb.OleDbCommand oleDbCommand1;
		private System.Windows.Forms.Label labelTotalPercent;
		private System.Windows.Forms.Label labelPercent;
		private System.Windows.Forms.Label labelFile;
		private Batte.Utilities.Controls.SmoothProgressBar totalProgressBar;
		private Batte.Utilities.Controls.SmoothProgressBar currentProgressBar;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button buttonReload;
		private System.Windows.Forms.Button buttonManualUpdate;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Created in the constructor and passed to BeginInvoke so that download events raised on a
		/// pool thread run their UI updates on the form's own thread.
		/// </summary>
		private StringDelegate	fileNameChanger;
		private StringDelegate	statusChanger;
		private IntDelegate		singlePercentChanger;
		private IntDelegate		totalPercentChanger;
		private BoolsDelegate	activeStateChanger;

		//---------------------------------------------------
		//	업데이트 완료후 프로그램 바로 종료하기	위해 
		//---------------------------------------------------
			private bool ib_close = false;
			/// <summary>
			/// Number of entries queued in the three parallel lists below; processDownload,
			/// updateFiles and deletePreviousFile loop from 0 to this count and read index i of
			/// each list together.
			/// </summary>
			private int ii_updateCount = 0;
		//---------------------------------------------------
		//	   이 폼이 실행했을 경우만 무슨 처리를 한다.
		//---------------------------------------------------
			private bool ib_loadChk = false;
			/// <summary>
			/// Set on the first updateFiles call so that a repeated 100% report cannot copy the
			/// files or update the database twice.
			/// </summary>
			private bool ib_updateChk = false;
		//---------------------------------------------------
		//	업데이트가 모두 완료됐다면 버튼을 실행시키기위해
		//---------------------------------------------------
			private bool ib_updateOK = false;
		//---------------------------------------------------
		//	업데이트가 모두 완료됐다면 
		//---------------------------------------------------
			private bool ib_chk = false;
		//---------------------------------------------------
			private System.Threading.WaitHandle	cancelEvent		= null;
			/// <summary>
			/// Parallel lists filled in prepareDownload: the target name (it may hold one subfolder
			/// before a backslash), the name the file has on the server and in the updateFile
			/// folder, and the server version string.
			/// </summary>
			private System.Collections.ArrayList ial_fileName = null;
			private System.Collections.ArrayList ial_fileExeName = null;
			private System.Collections.ArrayList ial_fileVersion = null;
			private string is_storageLocation = "";
		//---------------------------------------------------

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Startup folder, used both for the database path and for the executable check below.
			String ls_startPath = Application.StartupPath;

			//---------------------------------------------------------
				String	ls_curPath	=	Application.StartupPath;
				String	ls_DestPath	=	ls_curPath+"\\BackUp";

				// Copies the main executable into BackUp and then deletes the original. The delete
				// fails while that program holds the file open, which is how a running instance is
				// detected.
				if(!Directory.Exists(ls_DestPath)) {
				 		Directory.CreateDirectory(ls_DestPath);
				}

				if (File.Exists(ls_curPath + "\\lanrerelKindergartenWeb.exe")) {
					try{
						File.Copy( ls_curPath + "\\lanrerelKindergartenWeb.exe", ls_DestPath + "\\lanrerelKindergartenWeb.exe");
						File.Delete( ls_curPath + "\\lanrerelKindergartenWeb.exe");
					} catch(Exception ex){
						// The running-instance path: removes the backup copy, sets ib_close so
						// Form1_Load closes the form, and returns before the connection string,
						// the delegates and the notice are set up.
						MessageBox.Show("유치원 장부가 현재 실행중입니다.\r\n\r\n유치원 장부를 우선 종료해주십시오.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);				
						File.Delete( ls_DestPath+ "\\lanrerelKindergartenWeb.exe");
						ib_close = true;	//종료하고 아무것도 실행하지 않게..
						return;
					}
					// The delete succeeded, so the backup copy is moved back into place and the
					// executable is left where it was.
					File.Move( ls_DestPath+ "\\lanrerelKindergartenWeb.exe" , ls_curPath + "\\lanrerelKindergartenWeb.exe"); 
				}
			//---------------------------------------------------------
			//	DB접속..............
			//---------------------------------------------------------
					oleDbConnection1.ConnectionString = 
						"Provider=\"Microsoft.Jet.OLEDB.4.0\";" + 
						"Data Source=\"" + ls_startPath + "\\prideTiaFiles.mdb\";" + 
						"User ID=Admin;" + 
						"Jet OLEDB:DataBase Password=YOUR_DB_PASSWORD";					

			//---------------------------------------------------------------
				fileNameChanger				= new StringDelegate( ChangeFileName );
				statusChanger				= new StringDelegate( ChangeStatus );
				singlePercentChanger		= new IntDelegate( ChangeSinglePercent );
				totalPercentChanger			= new IntDelegate( ChangeTotalPercent );
				activeStateChanger			= new BoolsDelegate( ChangeActiveState );
			//---------------------------------------------------------------

			textBox1.Text = "test\r\n\r\ntest2";
			// Replaces the placeholder text above with the server notice. On a network failure the
			// box ends up empty and ib_close is set.
			readUpdateNotice();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.labelFile = new System.Windows.Forms.Label();
			this.oleDbConnection1 = new System.Data.OleDb.OleDbConnection();
			this.oleDbCommand1 = new System.Data.OleDb.OleDbCommand();
			this.totalProgressBar = new Batte.Utilities.Controls.SmoothProgressBar();
			this.currentProgressBar = new Batte.Utilities.Controls.SmoothProgressBar();
			this.labelTotalPercent = new System.Windows.Forms.Label();
			this.labelPercent = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.buttonReload = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.buttonManualUpdate = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Cursor = System.Windows.Forms.Cursors.Hand;
			this.label1.Location = new System.Drawing.Point(33, 96);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(16, 13);
			this.label1.TabIndex = 0;
			this.toolTip1.SetToolTip(this.label1, "업데이트를 종료합니다.");
			this.label1.Visible = false;
			this.label1.Click += new System.EventHandler(this.label1_Click);
			// 
			// label2
			// 
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Location = new System.Drawing.Point(59, 51);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(194, 15);
			this.label2.TabIndex = 1;
			this.label2.Text = "업데이트 전체 진행 상황";
			// 
			// labelFile
			// 
			this.labelFile.BackColor = System.Drawing.Color.Transparent;
			this.labelFile.Location = new System.Drawing.Point(58, 84);
			this.labelFile.Name = "labelFile";
			this.labelFile.Size = new System.Drawing.Size(236, 14);
			this.labelFile.TabIndex = 2;
			this.labelFile.Text = "업데이트 서버에 접속중입니다.";
			// 
			// oleDbConnection1
			// 
			this.oleDbConnection1.ConnectionString = @"Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Registry Path=;Jet OLEDB:Database Locking Mode=1;Data Source=""lanrerelUpdate.mdb""; Mode=Share Deny None;Jet OLEDB:Engine Type=5;Provider=""Microsoft.Jet.OLEDB.4.0"";Jet OLEDB:System database=;Jet OLEDB:SFP=False;persist security info=False;Extended Properties=;Jet OLEDB:Compact Without Replica Repair=False;Jet OLEDB:Encrypt Database=False;Jet OLEDB:Create System Database=False;Jet OLEDB:Don't Copy Locale on Compact=False;User ID=Admin; Jet OLEDB:Database Password = YOUR_DB_PASSWORD; Jet OLEDB:Global Bulk Transactions=1";
			// 
			// totalProgressBar
			// 
			this.totalProgressBar.BarColor = System.Drawing.Color.RoyalBlue;
			this.totalProgressBar.Border = System.Windows.Forms.BorderStyle.None;
			this.totalProgressBar.Location = new System.Drawing.Point(59, 66);
			this.totalProgressBar.Maximum = 100;
			this.totalProgressBar.Minimum = 0;
			this.totalProgressBar.Name = "totalProgressBar";
			this.totalProgressBar.Size = new System.Drawing.Size(268, 10);
			this.totalProgressBar.Step = 1;
			this.totalProgressBar.TabIndex = 5;
			this.totalProgressBar.Value = 0;
			// 
			// currentProgressBar
			// 
			this.currentProgressBar.BarColor = System.Drawing.Color.RoyalBlue;
			this.currentProgressBar.Border = System.Windows.Forms.BorderStyle.None;
			this.currentProgressBar.Location = new System.Drawing.Point(59, 99);
			this.currentProgressBar.Maximum = 100;
			this.currentProgressBar.Minimum = 0;
			this.currentProgressBar.Name = "currentProgressBar";
			this.currentProgressBar.Size = new System.Drawing.Size(268, 10);
			this.currentProgressBar.Step = 1;
			this.currentProgressBar.TabIndex = 6;
			this.currentProgressBar.Value = 0;
			// 
			// labelTotalPercent
			// 
			this.labelTotalPercent.BackColor = System.Drawing.Color.Transparent;
			this.labelTotalPercent.Location = new System.Drawing.Point(249, 49);
			this.labelTotalPercent.Name = "labelTotalPercent";
			this.labelTotalPercent.Size = new System.Drawing.Size(81, 17);
			this.labelTotalPercent.TabIndex = 7;
			this.labelTotalPercent.Text = "0 %";
			this.labelTotalPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// labelPercent
			// 
			this.labelPercent.BackColor = System.Drawing.Color.Transparent;
			this.labelPercent.Location = new System.Drawing.Point(287, 82);
			this.labelPercent.Name = "labelPercent";
			this.labelPercent.Size = new System.Drawing.Size(43, 17);
			this.labelPercent.TabIndex = 8;
			this.labelPercent.Text = "0 %";
			this.labelPercent.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// buttonOK
			// 
			this.buttonOK.BackColor = System.Drawing.Color.LightSteelBlue;
			this.buttonOK.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonOK.ForeColor = System.Drawing.Color.Black;
			this.buttonOK.Location = new System.Drawing.Point(59, 48);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(271, 63);
			this.buttonOK.TabIndex = 10;
			this.buttonOK.Text = "[업데이트 완료] 유치원장부를 실행합니다.";
			this.toolTip1.SetToolTip(this.buttonOK, "이 버튼을 클릭하시면 유치원장부가 자동 실행됩니다.");
			this.buttonOK.Visible = false;
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// toolTip1
			// 
			this.toolTip1.AutoPopDelay = 5000;
			this.toolTip1.InitialDelay = 10;
			this.toolTip1.ReshowDelay = 100;
			// 
			// buttonReload
			// 
			this.buttonReload.BackColor = System.Drawing.Color.Gainsboro;
			this.buttonReload.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonReload.ForeColor = System.Drawing.Color.Black;
			this.buttonReload.Location = new System.Drawing.Point(38, 229);
			this.buttonReload.Name = "buttonReload";
			this.buttonReload.Size = new System.Drawing.Size(144, 24);
			this.buttonReload.TabIndex = 12;
			this.buttonReload.Text = "업데이트 다시 실행";
			this.toolTip1.SetToolTip(this.buttonReload, "이 버튼을 클릭하시면 업데이트를 처음부터 다시 합니다");
			this.buttonReload.Click += new System.EventHandler(this.buttonReload_Click);
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.Color.LightGoldenrodYellow;
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Location = new System.Drawing.Point(38, 123);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox1.Size = new System.Drawing.Size(291, 106);
			this.textBox1.TabIndex = 11;
			this.textBox1.Text = "";
			// 
			// buttonManualUpdate
			// 
			this.buttonManualUpdate.BackColor = System.Drawing.Color.Gainsboro;
			this.buttonManualUpdate.Cursor = System.Windows.Forms.Cursors.Hand;
			this.buttonManualUpdate.ForeColor = System.Drawing.Color.Black;
			this.buttonManualUpdate.Location = new System.Drawing.Point(181, 229);
			this.buttonManualUpdate.Name = "buttonManualUpdate";
			this.buttonManualUpdate.Size = new System.Drawing.Size(150, 24);
			this.buttonManualUpdate.TabIndex = 13;
			this.buttonManualUpdate.Text = "수동으로 업데이트 실행";
			this.toolTip1.SetToolTip(this.buttonManualUpdate, "이 버튼을 클릭하시면 업데이트를 처음부터 다시 합니다");
			this.buttonManualUpdate.Click += new System.EventHandler(this.buttonManualUpdate_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(361, 277);
			this.Controls.Add(this.buttonManualUpdate);
			this.Controls.Add(this.buttonReload);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.labelFile);
			this.Controls.Add(this.labelPercent);
			this.Controls.Add(this.labelTotalPercent);
			this.Controls.Add(this.currentProgressBar);
			this.Controls.Add(this.totalProgressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "유치원 장부 업데이트";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.Activated += new System.EventHandler(this.Form1_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Form1 is the whole application, and closing it ends the process.
			Application.Run(new Form1());
		}

		/// <summary>
		/// Activated fires every time the window regains focus. The ib_loadChk guard makes
		/// prepareDownload run only on the first activation.
		/// </summary>
		private void Form1_Activated(object sender, System.EventArgs e)
		{
			if(ib_loadChk) {
				return;
			}
			ib_loadChk = true;
			prepareDownload();
		}

		/// <summary>
		/// Sends an empty POST to the notice page and shows the whole response body in the text
		/// box, decoded with the system default code page. It also creates empty versions of the
		/// three lists, which prepareDownload creates again.
		/// </summary>
		private void readUpdateNotice() {
			String			address		=	"http://update-server.example/lanrerelKindergartenWeb/UpdateNotice.htm";
			String			result		=	"";
			
			ial_fileExeName	= new System.Collections.ArrayList();	
			ial_fileName	= new System.Collections.ArrayList();
			ial_fileVersion = new System.Collections.ArrayList();

			byte[] buff;

			try {
				WebRequest request	=	WebRequest.Create(address);				

				request.Method		=	"POST";
				request.ContentType =	"application/x-www-form-urlencoded";

				String	data		=	"";
				buff				=	Encoding.Default.GetBytes(data);

				request.ContentLength	=	buff.Length;

				Stream	postData = request.GetRequestStream();
				postData.Write(buff, 0, buff.Length);
				postData.Close();

				WebResponse response	=	request.GetResponse();
				Stream	responseStream	=	response.GetResponseStream();

				result				=  new StreamReader(responseStream, Encoding.Default).ReadToEnd();
				responseStream.Close();
			} catch(Exception ex) {
				MessageBox.Show("유치원 장부 서버 접속에 문제가 있습니다.\r\n\r\n유치원 장부 홈페이지 관리중에 접속으로 인한 일시적인 현상일수 있으며\r\n\r\n사용자가 순간적으로 접속 요청을 많이 해서 일시적으로 그럴수 있는데\r\n\r\n이런 경우는 잠시 후에 다시 접속을 해주시기 바랍니다. \r\n\r\n또는 사용자 인터넷 환경에 문제가 있을 수 있습니다.\r\n\r\n잠시후에 다시 실행을 하셔도 같은 증상일 경우 고객센터에 알려주시기 바랍니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);								
				ib_close = true;	//종료하고 아무것도 실행하지 않게..
			}
			// Runs on both paths, so a failed request leaves the box with the empty string.
			textBox1.Text = result;
		}

		/// <summary>
		/// Downloads the update list, records any file not yet in updateFileTable, queues each
		/// entry whose stored version differs from the server's, then hands over to
		/// processDownload. On a network error it closes the form and downloads nothing.
		/// </summary>
		private void prepareDownload() {
			String	ls_sql				=	"";
			byte[]  buff;

			String			address		=	"http://update-server.example/lanrerelKindergartenWeb/UpdateFileList.htm";
			

			int			idx				= 0;
			int			pos				= 0;
			String		result			= "";
			String		fileName		= "";
			String		fileExeName		= "";
			String		fileVersion		= "";
			String		nowVersion		= "";

			ial_fileExeName	= new System.Collections.ArrayList();	
			ial_fileName	= new System.Collections.ArrayList();
			ial_fileVersion = new System.Collections.ArrayList();

			StringBuilder sb = new StringBuilder();
			try {
				WebRequest	request		=	WebRequest.Create(address);							

				request.Method			=	"POST";
				request.ContentType		=	"application/x-www-form-urlencoded";

				String	data			=	"";
				buff					=	Encoding.Default.GetBytes(data);

				request.ContentLength	=	buff.Length;

				Stream		postData = request.GetRequestStream();
				postData.Write(buff, 0, buff.Length);
				postData.Close();

				WebResponse		response		=	request.GetResponse();
				Stream			responseStream	=	response.GetResponseStream();

				StreamReader	stmrdr			=	new StreamReader(responseStream, Encoding.Default);		

				// ReadLine drops the line breaks, so the lines are joined with no separator.
				// Entries therefore have to be delimited by their own characters, not by new
				// lines.
				while(stmrdr.Peek() > -1) {
					sb.Append(stmrdr.ReadLine());
				}
				response.Close();
			}
			catch(Exception ex) {
				MessageBox.Show("유치원 장부 접속에 문제가 있습니다.\r\n\r\n유치원 장부 홈페이지 관리중에 접속으로 인한 일시적인 현상일수 있으며\r\n\r\n사용자가 순간적으로 접속 요청을 많이 해서 일시적으로 그럴수 있는데\r\n\r\n이런 경우는 잠시 후에 다시 접속을 해주시기 바랍니다. \r\n\r\n또는 사용자 인터넷 환경에 문제가 있을 수 있습니다.\r\n\r\n잠시후에 다시 실행을 하셔도 같은 증상일 경우 고객센터에 알려주시기 바랍니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);								
				this.Close();
				return;
			}
			result				= sb.ToString().Trim();
			// Expected format is name:serverName=version; repeated. Example "x.dll:x.bin=2;"
			// (length 14): ':' at 5 gives "x.dll", '=' at 11 gives "x.bin", ';' at 13 gives "2".
			// idx then becomes 14, which is not below 12, so the loop stops. Each entry must carry
			// all three separators in that order.
			while(idx < result.Length - 2) {
				idx		= result.IndexOf(":", idx);	if(idx < 0)	{	idx = result.Length; break;	}
				fileName		= result.Substring(pos, idx-pos);	
				idx++;
				pos		= idx;

				idx		= result.IndexOf("=", idx);
				fileExeName		= result.Substring(pos, idx-pos);
				idx++;
				pos		= idx;

				idx		= result.IndexOf(";", idx);
				fileVersion		= result.Substring(pos, idx-pos);
				idx++;
				pos		= idx;

				// The connection is opened and closed once per entry, so every iteration starts
				// from a closed connection.
				if(oleDbConnection1.State == ConnectionState.Closed) { oleDbConnection1.Open(); }
				ls_sql					=	" select ";
				ls_sql					+=	"		fileVersion ";
				ls_sql					+=	" from ";
				ls_sql					+=	"		updateFileTable ";
				ls_sql					+=	"	where ";
				ls_sql					+=	"		fileName = ?";
				oleDbCommand1			= new OleDbCommand(ls_sql, oleDbConnection1);
				oleDbCommand1.Parameters.AddWithValue("@fileName", fileName);
				try {
					// With no matching row, ExecuteScalar returns null and ToString throws; the
					// catch turns that into "". A NULL column also yields "" through
					// DBNull.ToString.
					nowVersion				= oleDbCommand1.ExecuteScalar().ToString().Trim();
				} catch(Exception ex) {
					nowVersion				= "";
				}
				oleDbCommand1.Dispose();
				//-----------------------------------------------------------
				//	레코드는 있는데 버전이 없는경우.........	
				//-----------------------------------------------------------
					if(nowVersion == "") {
						// Adds the name with version '0'. nowVersion stays "", so the comparison
						// below still uses "" and not '0'.
						ls_sql					=	" insert ";
						ls_sql					+=	"	into updateFiletable ";
						ls_sql					+=	"		(fileName, fileVersion) ";
						ls_sql					+=	"	values ";
						ls_sql					+=	"		(?, '0') ";
						oleDbCommand1			= new OleDbCommand(ls_sql, oleDbConnection1);
						oleDbCommand1.Parameters.AddWithValue("@fileName", fileName);
						oleDbCommand1.ExecuteNonQuery();
						oleDbCommand1.Dispose();
					}
				//-----------------------------------------------------------
				//	버전이 다른 경우라면 받는다.	. 
				//-----------------------------------------------------------
					if(nowVersion != fileVersion) {
						// Versions are compared as exact strings, so "1.0" and "1.00" count as
						// different and trigger a download.
						ii_updateCount++;
						ial_fileExeName.Add(fileExeName);
						ial_fileName.Add(fileName);
						ial_fileVersion.Add(fileVersion);
					}	

				oleDbConnection1.Close();
			}

			// Runs even when nothing was queued, in which case the URL array is empty.
			processDownload();
		}

		/// <summary>
		/// Builds one URL per queued entry from the base address and the server file name, and
		/// recreates an empty updateFile folder as the download target. It then starts
		/// BatchDownload on a pool thread and returns at once, so the UI thread stays free to
		/// process progress updates.
		/// </summary>
		private void processDownload() {

			//-------------------------------------------
				int		idx					= 0;
				String	filenameStr			= "";
				String	fileExeName			= "";
				String	startPath			= "http://update-server.example/lanrerelKindergartenWeb/updateFile/";

				int		downUrlSize			= ii_updateCount;
				String[]	urlStr			= new String[downUrlSize];

				String	curPath				= Application.StartupPath;
				String	downPath			= "";
				String	updateFilePath		= curPath + "\\updateFile";

				// An existing updateFile folder is deleted with all its contents, so only files
				// from this run are present when updateFiles copies from it.
				if(!Directory.Exists(updateFilePath)) {
				 		Directory.CreateDirectory(updateFilePath);
				} else {
					Directory.Delete(updateFilePath, true);
					Directory.CreateDirectory(updateFilePath);
				}


					
				// Starts unsignaled. Form1 never calls Set on it, so downloads here run until they
				// finish or fail.
				cancelEvent = new ManualResetEvent(false);
				for(int i=0; i < ii_updateCount; i++) {
					filenameStr		= ial_fileName[i].ToString();
					fileExeName		= ial_fileExeName[i].ToString();
					// Only the part before the first backslash is treated as a folder. For
					// "sub\b.txt" the folder is startupPath\sub.
					idx				= filenameStr.IndexOf("\\");
					if(idx	< 0) {
						downPath		=	curPath;
					} else {
						downPath		=	curPath+"\\"+filenameStr.Substring(0,idx);

						// The folder is created only when it resolves inside the startup folder.
						// Names such as "..\x" are skipped here.
						if(IsInsideFolder(curPath, downPath) && !Directory.Exists(downPath)) {
							Directory.CreateDirectory(downPath);
						}
					}

					urlStr[i] = startPath + fileExeName;
				}

				// The files are named by their server names when fetched, and updateFiles later
				// looks for them under updateFile\<server name>.
				DownloadInstructions di = new DownloadInstructions(urlStr, updateFilePath);

				// Start download in other thread. Must use threads to avoid
				// blocking the form while busy.
				ThreadPool.QueueUserWorkItem(new WaitCallback(BatchDownload), di);
		}

        /// <summary>
		/// Downloads a single file.
		/// </summary>
		/// <param name="data">A DownloadInstructions object.</param>
		private void SingleDownload(object data)
		{
			// Report that we become active
			BeginInvoke(this.activeStateChanger, true, true);

			// Fetches only the first URL of the instructions to their Destination. Any exception
			// is shown in a message box and the inactive state is still reported.
			try
			{
				// Everything after this runs on a pool thread, so controls are reached only
				// through BeginInvoke.
				DownloadInstructions di = (DownloadInstructions) data;

				// Report the name of the file we're downloading
				BeginInvoke(this.fileNameChanger, Path.GetFileName(di.Destination));

				// Download the file and report the progress to our delegate
				using(FileDownloader dl = new FileDownloader())
				{
					dl.ProgressChanged += new DownloadProgressHandler(this.SingleProgressChanged);
					dl.StateChanged += new DownloadProgressHandler(this.StateChanged);
					dl.Download(di.URLs[0], di.Destination, cancelEvent);
				}
			}
			catch(Exception ex)
			{
				ShowErrorMessage(ex);
			}

			// Report that we finished the download
			BeginInvoke(this.activeStateChanger, false, true);
		}

		/// <summary>
		/// Downloads multiple files.
		/// </summary>
		/// <param name="data">A DownloadInstructions object.</param>
		private void BatchDownload(object data)
		{

			// Report that we become active
			BeginInvoke(this.activeStateChanger, true, false);

			// Runs on the pool thread queued by processDownload and forwards the downloader's four
			// events to the UI through BeginInvoke. Errors are reported by a message box instead
			// of ending the thread.
			try
			{
				DownloadInstructions di = (DownloadInstructions) data;

				// Download the file(s) and report the progress to our delegate
				using(BatchDownloader dl = new BatchDownloader())
				{
					dl.CurrentProgressChanged	+= new DownloadProgressHandler(this.SingleProgressChanged);
					dl.StateChanged				+= new DownloadProgressHandler(this.StateChanged);
					dl.FileChanged				+= new DownloadProgressHandler(this.bDL_FileChanged);
					dl.TotalProgressChanged		+= new DownloadProgressHandler(this.bDL_TotalProgressChanged);
					// The cast succeeds because processDownload assigns a ManualResetEvent to
					// cancelEvent.
					dl.Download(di.URLs, di.Destination, (ManualResetEvent)cancelEvent);
				}
			}
			catch(Exception ex)
			{
				ShowErrorMessage(ex);
			}

			// Report that we finished the download
			BeginInvoke(this.activeStateChanger, false, false);
		}

		/// <summary>
		/// Handler for the progress bar.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void SingleProgressChanged(object sender, DownloadEventArgs e)
		{
			// Called from the download thread; BeginInvoke queues ChangeSinglePercent on the UI
			// thread without waiting for it.
			BeginInvoke(this.singlePercentChanger, e.PercentDone);
		}

		/// <summary>
		/// Handler for a progress change with a string arguments. Calls ChangeStatus.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void StateChanged(object sender, DownloadEventArgs e)
		{
			// Routes to ChangeStatus, which has an empty body, so state text is not displayed.
			BeginInvoke(this.statusChanger, e.DownloadState);
		}

		/// <summary>
		/// Handler for the batch downloader progress.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bDL_FileChanged(object sender, DownloadEventArgs e)
		{
			// The batch downloader passes the new file name in DownloadState, which is why this
			// handler reads it from there.
			BeginInvoke(this.fileNameChanger, e.DownloadState);
		}

		/// <summary>
		/// Handler for the batch downloader progress.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bDL_TotalProgressChanged(object sender, DownloadEventArgs e)
		{
			// This is the event that drives completion: ChangeTotalPercent starts the copy step
			// when it receives 100.
			BeginInvoke(this.totalPercentChanger, e.PercentDone);
		}

		/// <summary>
		/// Shows only the name passed in; in batch mode that is the DownloadState of the
		/// FileChanged event.
		/// </summary>
		private void ChangeFileName(string fileName) {
			labelFile.Text = "업데이트 파일 : " + fileName;
		}

		private void ChangeStatus(string status)
		{
		}

		/// <summary>
		/// Runs on the UI thread. The value is assigned to a bar whose range is 0 to 100.
		/// </summary>
		private void ChangeSinglePercent(int percent) {
			labelPercent.Text = String.Format("{0} %", percent);
			currentProgressBar.Value = percent;
			// Holds the UI thread for 500 ms each time a file reaches 100; the form does not
			// repaint during that pause.
			if(percent == 100) {
				Thread.Sleep(500);
			}
		}

		/// <summary>
		/// Runs on the UI thread. The first 100 triggers the finishing steps in order: copy the
		/// files, show the OK button, hide label1, contact the version page, then allow the launch.
		/// </summary>
		private void ChangeTotalPercent(int percent) {
			labelTotalPercent.Text = String.Format("{0} %", percent);
			totalProgressBar.Value = percent;

			// Once ib_chk is set, later reports only move the bar and label.
			if(ib_chk) return;

			if(percent == 100) {
				if(!ib_chk) {
					updateFiles();
					buttonOK.Focus();
					buttonOK.Visible = true;
					buttonOK.Focus();
					label1.Visible = false;
					updateVersion();

					ib_updateOK = true;
				}
				ib_chk = true;
			}
		}

		/// <summary>
		/// Sends an empty POST to the version page and reads the response in 256-character blocks,
		/// discarding the text. On failure it shows a message and closes the form.
		/// </summary>
		private void updateVersion() {
			WebResponse	response	=	null;

			String				address			=		@"http://update-server.example/lanrerelKindergartenWeb/Version.htm";

			try {
				WebRequest			request			=	WebRequest.Create(address);							

				request.Method						=	"POST";
				request.ContentType					=	"application/x-www-form-urlencoded";

				request.ContentLength	=	0;

				response				=	request.GetResponse();
				Stream					responseStream	=	response.GetResponseStream();

				Encoding				encode			=	System.Text.Encoding.Default;				

				StreamReader			stmrdr			=	new StreamReader(responseStream, encode);		


				char[] read				=	new char[256];

				int count				=	stmrdr.Read(read, 0, read.Length);

				while(count > 0)
				{
						count			=	stmrdr.Read(read, 0, read.Length);
				}	
				response.Close();
			} catch(Exception ex) {
				MessageBox.Show("유치원 장부 접속에 문제가 있습니다.\r\n\r\n유치원 장부 홈페이지 관리중에 접속으로 인한 일시적인 현상일수 있으며\r\n\r\n사용자가 순간적으로 접속 요청을 많이 해서 일시적으로 그럴수 있는데\r\n\r\n이런 경우는 잠시 후에 다시 접속을 해주시기 바랍니다. \r\n\r\n또는 사용자 인터넷 환경에 문제가 있을 수 있습니다.\r\n\r\n잠시후에 다시 실행을 하셔도 같은 증상일 경우 고객센터에 알려주시기 바랍니다.\r\n\r\n", "알림", MessageBoxButtons.OK, MessageBoxIcon.Warning);								
				this.Close();
			}
		}
		/// <summary>
		/// Has an empty body, so the active-state calls from the constructor path, Form1_Load and
		/// the download methods change nothing on screen.
		/// </summary>
		private void ChangeActiveState(bool active, bool singleFile)
		{
		}

		/// <summary>
		/// Static, yet it is called from pool threads; the message box is shown from whatever
		/// thread calls it.
		/// </summary>
		private static void ShowErrorMessage(Exception ex)
		{
			MessageBox.Show( String.Format("업데이트중 문제 발생 : {0} \r\n\r\n관련 메시지 '{1}'\r\n\r\n고객센터에 메시지 내용을 알려주십시오.",
				ex.GetType(), ex.Message), "알림");
		}

		/// <summary>
		/// label1 starts hidden and is hidden again at completion. When visible, it lets the user
		/// close after a Yes answer to the confirmation.
		/// </summary>
		private void label1_Click(object sender, System.EventArgs e)
		{
			if(MessageBox.Show("업데이트 진행중입니다.\r\n\r\n안정된 업데이트를 위해서는 종료하지않으시기를 권장합니다.\r\n\r\n종료하시겠습니까 ?", "알림", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
				this.Close();
			}
		}

		/// <summary>
		/// Returns true only if path resolves under baseDir. A separator is appended to the base
		/// first, so C:\App does not match C:\AppOther. The comparison ignores case. Any exception
		/// from GetFullPath, for example invalid characters, gives false.
		/// </summary>
		private static bool IsInsideFolder(string baseDir, string path) {
			try {
				string basePath	= Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath	= Path.GetFullPath(path);
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			} catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// Deletes the startup-folder copy of each queued file, by its server name, skipping the
		/// marker name and paths outside the folder. It stops at the first file that cannot be
		/// deleted and returns false; files deleted before that stay deleted.
		/// </summary>
		private bool deletePreviousFile() {
			//원본을 삭제 시키고나서 다운로드 시작..
			String curPath			= Application.StartupPath;
			for(int i=0; i < ii_updateCount; i++) {
				if(ial_fileName[i].ToString() == "easynoteUpdate.OK") {	//업데이트 파일은 넘어간다.
				} else if(!IsInsideFolder(curPath, curPath + "\\" + ial_fileExeName[i].ToString())) {
				} else {
					try {
						File.Delete(curPath + "\\" + ial_fileExeName[i].ToString());
					} catch(Exception ex) {
						MessageBox.Show(ial_fileName[i].ToString() + "가 현재 실행중입니다.\r\n\r\n종료후에 다시 실행해주십시오.", "유치원 장부", MessageBoxButtons.OK, MessageBoxIcon.Information);
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Copies each downloaded file from updateFile to its target path, overwriting the existing
		/// file, and records the new version in updateFileTable. Entries that fail a containment
		/// check are skipped and keep their old version row.
		/// </summary>
		private void updateFiles() {
			String curPath			= Application.StartupPath;
			String destPath			= "";
			int idx					= 0;
			String ls_query			= "";
			String ls_extFileName	= "";
			String	ls_sourcePath	= curPath + "\\updateFile";
			String[] files			= Directory.GetFiles(ls_sourcePath);

			// The folder listing above is taken before this guard, so it runs on every call.
			if(ib_updateChk) return;

			if(oleDbConnection1.State == ConnectionState.Closed) oleDbConnection1.Open();

			ib_updateChk = true;
			String fileExeName		= "";
			for(int i=0 ; i < ii_updateCount; i++) {
				// IndexOf must be greater than 0, so marker names containing "Update.OK" are
				// skipped only when that text is not at the very start.
				if((ial_fileName[i].ToString()).IndexOf("Update.OK") > 0) {	//업데이트라면 넘어간다.
					continue;
				}
				// Splits on the first backslash. For "sub\b.txt", idx is 3, the folder is
				// startupPath\sub, and Substring(4, 9-3-1) gives "b.txt".
				idx = ial_fileName[i].ToString().IndexOf("\\");
				fileExeName		= ial_fileExeName[i].ToString();

				if(idx < 0) {
					destPath		= curPath;
					ls_extFileName	= ial_fileName[i].ToString();
				} else {
					destPath		= curPath+"\\"+ial_fileName[i].ToString().Substring(0,idx);
					ls_extFileName	= ial_fileName[i].ToString().Substring(idx+1, ial_fileName[i].ToString().Length - idx - 1);
				}

				// All three paths must stay inside their base folders: the target file, its
				// subfolder, and the source file under updateFile. Otherwise the entry is neither
				// copied nor versioned.
				if(!IsInsideFolder(curPath, destPath + "\\" + ls_extFileName)
					|| (idx >= 0 && !IsInsideFolder(curPath, destPath))
					|| !IsInsideFolder(ls_sourcePath, ls_sourcePath + "\\" + fileExeName)) {
					continue;
				}

				if(idx >= 0) {
					if(!Directory.Exists(destPath)) {
					 		Directory.CreateDirectory(destPath);
					}				
				}

				// The third argument allows overwriting, so an existing file of the same name is
				// replaced.
				File.Copy(ls_sourcePath + "\\" + fileExeName, destPath + "\\" + ls_extFileName, true);

				// The version is written only after the copy succeeds. Because nothing here
				// catches errors, an exception in File.Copy stops the loop before this entry's row
				// is changed.
				ls_query			=	" update ";
				ls_query			+=	"		updateFiletable ";
				ls_query			+=	"	set ";
				ls_query			+=	"		fileVersion = ?";
				ls_query			+=	"	where ";
				ls_query			+=	"		fileName = ?";
				oleDbCommand1			= new OleDbCommand(ls_query, oleDbConnection1);
				oleDbCommand1.Parameters.AddWithValue("@fileVersion", ial_fileVersion[i].ToString());
				oleDbCommand1.Parameters.AddWithValue("@fileName", ial_fileName[i].ToString());
				oleDbCommand1.ExecuteNonQuery();
				oleDbCommand1.Dispose();
			}

			// Blocks the UI thread for one second before the button gets focus.
			Thread.Sleep(1000);
			buttonOK.Focus();

			oleDbConnection1.Close();
		}

		/// <summary>
		/// Launches the main executable only after the copy step has finished (ib_updateOK). The
		/// form closes whether or not the launch succeeds.
		/// </summary>
		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			if(ib_updateOK) {
				try {
					System.Diagnostics.Process.Start(Application.StartupPath+"\\lanrerelKindergartenWeb.exe");
				} catch(Exception ex) {
					MessageBox.Show(ex.Message);
					MessageBox.Show("[업데이트 안내문]\r\n\r\n를 다시 실행해주십시오.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}

			this.Close();
		}

		/// <summary>
		/// Runs after the constructor. If the constructor set ib_close, the form closes here before
		/// any database work.
		/// </summary>
		private void Form1_Load(object sender, System.EventArgs e)
		{
			if(ib_close) {
				this.Close();
				return;
			}

			// A failure to open is only reported; the delete below then fails too and is ignored.
			try {
				if(oleDbConnection1.State == ConnectionState.Closed) oleDbConnection1.Open();
			} catch(Exception ex) {
				MessageBox.Show(ex.Message,"확인");
			}

			// Removes the marker row on every start. The next list parse finds no version for that
			// name, re-inserts it with '0' and queues it again.
			String ls_sql			=		" delete ";
			ls_sql					+=		"		from updateFileTable ";
			ls_sql					+=		"	where ";
			ls_sql					+=		"		fileName = 'lanrerelUpdate.OK'";
			try {
				oleDbCommand1			= new OleDbCommand(ls_sql, oleDbConnection1);
				oleDbCommand1.ExecuteNonQuery();
				oleDbCommand1.Dispose();
			} catch(Exception ex) {
			}

			oleDbConnection1.Close();

			BeginInvoke(this.activeStateChanger, false, true);
		}

		/// <summary>
		/// Releases the database file if a handler left the connection open.
		/// </summary>
		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(oleDbConnection1.State == ConnectionState.Open) oleDbConnection1.Close();
		}

		private void textBox1_TextChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Starts the updater executable again from the startup folder, then closes this instance
		/// so only the new one runs.
		/// </summary>
		private void buttonReload_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "lanrerelKindergartenWebUpdate.exe"));
			this.Close();
		}

		/// <summary>
		/// Starts a separate process with the manual installer address as its argument, then closes
		/// the updater.
		/// </summary>
		private void buttonManualUpdate_Click(object sender, System.EventArgs e)
		{
			System.Diagnostics.Process p = new System.Diagnostics.Process();
			p.StartInfo.FileName			=	"iexplore";
			p.StartInfo.Arguments			=	"http://update-server.example/lanrerelKindergartenWeb/updateFile/ManualUpdate.exe";
			p.StartInfo.CreateNoWindow		=	true;
			p.Start();
			this.Close();
		}

		/// <summary>
		/// Encapsulate all instructions in one entity.
		/// </summary>
		private class DownloadInstructions
		{
			/// <summary>
			/// Holds the URL list and the destination folder passed from processDownload to the
			/// worker thread through QueueUserWorkItem's single object argument.
			/// </summary>
			private string[] urls;
			private string destination;

			public DownloadInstructions(string[] urls, string destination)
			{
				this.urls = urls;
				this.destination = destination;
			}

			public string[] URLs
			{
				get
				{
					// Returns a copy of the array, so a caller that changes elements does not
					// alter the stored list.
					return (String[])urls.Clone();
				}
			}

			public string Destination
			{
				get
				{
					return destination;
				}
			}
		}
		/// <summary>
		/// Signatures match ChangeActiveState, the two percent methods and the string methods,
		/// which BeginInvoke needs in order to call them with the supplied arguments.
		/// </summary>
		private delegate void BoolsDelegate(bool value1, bool value2);
		private delegate void IntDelegate(int value);
		private delegate void StringDelegate(string value);
	}
}
