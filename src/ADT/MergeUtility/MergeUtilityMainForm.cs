using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Autodesk.ADT.AecDtlDbUI.Forms;
using Autodesk.ADT.AecDtlDbUI.Controls;

namespace Autodesk.ADT.MergeUtility
{
    /// <summary>
    /// Summary description for MergeUtilityMainForm.
    /// </summary>
    public class MergeUtilityMainForm : DtlDialogBase
    {
        /// <summary>
        /// absolute paths to databases
        /// </summary>
        string sourceDatabasePath;
        string targetDatabasePath;
        Thread workerThread;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        private System.Windows.Forms.GroupBox groupBoxStatus;
        private System.Windows.Forms.TextBox textBoxOutput;
        private DtlButton buttonStart;
        private DtlButton buttonCancel;
        private DtlButton buttonOK;
        private DtlButton buttonBrowseTargetDBFile;
        private DtlButton buttonBrowseUSerDBFile;
        private TextBoxWithToolTips textBoxTargetDBPath;
        private TextBoxWithToolTips textBoxSourceDBPath;
        private System.Windows.Forms.Label labelTargetDBFile;
        private System.Windows.Forms.Label labelSourceDBFile;
        private System.Windows.Forms.GroupBox groupBoxDBPathData;

        [DllImport("AecCER.dll")]
        static extern void cerSetHostApplicationInformation(IntPtr hInstance,
            [MarshalAs(UnmanagedType.LPTStr)] string pszProgramName);

        public MergeUtilityMainForm()
		{
            // show the form immediately
			InitializeComponent();
		}


		/// <summary>
		/// The main entry point for the application.
        /// </summary>
        [STAThread]
		static void Main() 
		{
            // set the DTL Host Application
            IntPtr hInstance = Marshal.GetHINSTANCE(typeof(MergeUtilityMainForm).Module);
            cerSetHostApplicationInformation(hInstance,
                 "Autodesk Keynote Migration Utility");

            // enable visual styles
            Application.EnableVisualStyles();

            // show the form
            Application.Run(new MergeUtilityMainForm());
		}

        /// <summary>
        /// method for Start button
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            OleDbConnection sourceDbConnection = null;
            OleDbConnection targetDbConnection = null;

            // Start is disabled first so that a second click cannot begin another merge while this
            // one is being set up.
            buttonStart.Enabled = false;

            try
            {
                // Both files are opened before any type check. Open throws for a missing or locked
                // file, and the catch below closes what was opened, shows why and recomputes Start.
                sourceDbConnection = ConnectToDB(this.sourceDatabasePath);
                targetDbConnection = ConnectToDB(this.targetDatabasePath);

                // On false, VerifyDatabaseTypes has already shown the reason to the user.
                if (!VerifyDatabaseTypes(this, sourceDbConnection, targetDbConnection))
                {
                    return;
                }

                // disable start button, OK button and browse buttons while migration is in progress
                buttonStart.Enabled = false;
                buttonOK.Enabled = false;
                buttonBrowseUSerDBFile.Enabled = false;
                buttonBrowseTargetDBFile.Enabled = false;

                // create new thread for Migration Manager
                MergeManagerThread mergeThread = new MergeManagerThread(sourceDbConnection, targetDbConnection);
                // Both callbacks are assigned before Start, so they are in place when MergeData
                // begins.
                mergeThread.threadMessageDelegate = new ThreadMessageDelegate(PrintMessage);
                mergeThread.threadMergeEndDelegate = new ThreadMergeEndDelegate(MergeDone);
                workerThread = new Thread(new ThreadStart(mergeThread.MergeData));
                // A background thread does not keep the process alive after the form closes.
                workerThread.IsBackground = true;
                workerThread.Priority = ThreadPriority.Normal;
                
                workerThread.Start();
                // Cancel is enabled only after the thread has started, so workerThread is set
                // whenever Cancel can be clicked.
                buttonCancel.Enabled = true;
            }
            catch (Exception ex)
            {
                if (sourceDbConnection != null)
                {
                    sourceDbConnection.Close();
                }
                if (targetDbConnection != null)
                {
                    targetDbConnection.Close();
                }
                MessageBox.Show(this, ex.Message);
                SetStartButtonState();
                return;
            }
        }

        /// <summary>
        /// Checks that file is read-only
        /// </summary>
        /// <param name="path">path to the file</param>
        /// <returns>result of check</returns>
        private static bool IsFileReadOnly(string path)
        {
            bool returnValue;
            try
            {
                // GetAttributes throws for a missing file, a malformed path or denied access.
                // These cases are caught below and treated the same as a read-only file.
                returnValue = (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            }
            catch (SystemException)
            {
                // Any failure to read the attributes counts as read-only, so Start stays disabled
                // for a target that cannot be inspected.
                returnValue = true;
            }
            return returnValue;
        }
        
        /// <summary>
        /// Enables Start button if it is appropriate
        /// </summary>
        private void SetStartButtonState()
        {
            // A null path means no file has been picked yet. BrowseMDBFile returns null on cancel,
            // and the browse handlers then keep the earlier choice.
            if (this.sourceDatabasePath == null || this.targetDatabasePath == null)
            {
                this.buttonStart.Enabled = false;
            }
            else 
            {
                // Only the target's attributes decide the state. The source file is not checked
                // here.
                this.buttonStart.Enabled = !IsFileReadOnly(this.targetDatabasePath);
            }
        }
        
        /// <summary>
        /// method for Browse Source DB button
        /// </summary>
        private void buttonBrowseSourceDBFile_Click(object sender, EventArgs e)
        {
            string selectedFilePath = BrowseMDBFile();

            if (selectedFilePath != null)
            {
                // store the selected MDB file path
                this.sourceDatabasePath = selectedFilePath;

                this.textBoxSourceDBPath.Text = selectedFilePath;  // this triggers text changed event
                this.textBoxSourceDBPath.SetToolTip();
            }
            SetStartButtonState();
        }

        /// <summary>
        /// method for Browse Target DB button
        /// </summary>
        private void buttonBrowseTargetDBFile_Click(object sender, EventArgs e)
        {
            string selectedFilePath = BrowseMDBFile();

            if (selectedFilePath != null)
            {
                // store the selected MDB file path
                this.targetDatabasePath = selectedFilePath;

                this.textBoxTargetDBPath.Text = selectedFilePath;  // this triggers text changed event
                this.textBoxTargetDBPath.SetToolTip();
            }
            
            // This runs even when the dialog was cancelled, so an earlier read-only target is
            // reported again.
            if (this.targetDatabasePath != null && IsFileReadOnly(this.targetDatabasePath))
            {
                StringResourceManager strmanager = new StringResourceManager();
                MessageBox.Show(this, strmanager.GetString("ErrMsgTargetDbIsReadOnly"));
            }

            SetStartButtonState();
        }

        /// <summary>
        /// Allows the user to browse and select the MDB file to update
        /// </summary>
        /// <returns>String with selected full path to MDB file</returns>
        private string BrowseMDBFile()
        {
            // tell the user to select the MDB file to update 
            // the following entries will add to the Navigator in File --> Open
            
            // Create new FileNavigator class
            OpenFileDialog dlg = new OpenFileDialog();
            StringResourceManager strmanager = new StringResourceManager();
            
            // Set File Navigator Title
            dlg.Title = strmanager.GetString("FileNavSelectDatabaseTitle");

            // Set filters for MS ACCESS FILES with MDB extension
            dlg.Filter =  strmanager.GetString("FileNavMSAccessFilesFilter");
            dlg.FilterIndex = 0;
            // Restores the process's current directory after the dialog closes, so later relative
            // paths are not affected by the browsed folder.
            dlg.RestoreDirectory = true;

            // Show Navigator 
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // store the selected MDB file path
                return dlg.FileName;
            }
            return null;
        }

        /// <summary>
        /// method for OK button
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// returns a "Type" string that sets what type of DB file this is
        /// the returned string has been trimmed and made all caps so it
        /// can be easily displayed or compared
        /// </summary>
        private static string GetDatabaseType(OleDbConnection dbConnection)
        {
            string databaseType = null;

            try
            {
                // A missing Fingerprint table or column throws here. No row with ID 1 makes
                // ExecuteScalar return null. A NULL or non-text value makes the string cast throw.
                // Every one of these paths ends with databaseType null.
                OleDbCommand cmd = new OleDbCommand("SELECT [TYPE] FROM Fingerprint WHERE [ID] = 1", dbConnection);
                databaseType = (string)cmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                // the database may not be the right type of database
                MessageBox.Show(e.Message);
            }

            // On failure this method closes the connection it was given. The caller relies on that
            // and closes only the other one.
            if (databaseType == null)
            {
                // this database doesn't appear to be correct, so close it
                dbConnection.Close();
                return null;
            }

            // The value is normalized so that comparison ignores padding and case, e.g. " Detail "
            // becomes "DETAIL".
            return databaseType.Trim().ToUpper();
        }

        /// <summary>
        /// returns whether or not the type of database 
        /// source and target are matches
        /// </summary>
        private static bool VerifyDatabaseTypes(IWin32Window parentWindow, OleDbConnection sourceDbConnection, OleDbConnection targetDbConnection)
        {
            // enforce that the two DBs have a matching type and version
            string sourceDbType = GetDatabaseType(sourceDbConnection);
            // The source is queried first, and a failure has already closed it. The target has not
            // been queried yet, so only the target is closed here.
            if (sourceDbType == null)
            {
                StringResourceManager strmanager = new StringResourceManager();
                MessageBox.Show(parentWindow, strmanager.GetString("ErrMsgCannotGetSourceDbType"));

                if (targetDbConnection.State == ConnectionState.Open)
                {
                    targetDbConnection.Close();
                }
                return false;
            }

            string targetDbType = GetDatabaseType(targetDbConnection);
            // GetDatabaseType has already closed the target connection on this path; the source
            // read succeeded, so the source is still open and is closed here.
            if (targetDbType == null)
            {
                StringResourceManager strmanager = new StringResourceManager();
                MessageBox.Show(parentWindow, strmanager.GetString("ErrMsgCannotGetTargetDbType"));
                sourceDbConnection.Close();
                return false;
            }

            // Both strings are already trimmed and upper-cased, so this ordinal comparison ignores
            // case and padding.
            if (sourceDbType != targetDbType)
            {
                StringResourceManager strmanager = new StringResourceManager();
                MessageBox.Show(parentWindow, strmanager.GetString("ErrMsgSourceAndTargetDBsHaveDifferentTypes"));

                // Both connections are still open at this point because both type reads succeeded.
                targetDbConnection.Close();
                sourceDbConnection.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// method for opening OLEDB connection to mdb file
        /// </summary>
        private static OleDbConnection ConnectToDB(string dbPath)
        {
            // set DB connection string
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
            // The Jet 4.0 OLE DB provider exists only for 32-bit processes.
            builder.Provider = "Microsoft.Jet.OLEDB.4.0";
            builder.DataSource = dbPath;
            // With false, the password is removed from ConnectionString once the connection is
            // open.
            builder.PersistSecurityInfo = false;
            string connectionString = builder.ConnectionString;

            // create connection
            OleDbConnection dbConnection = new OleDbConnection(connectionString);

            // open the DB connection
            dbConnection.Open();

            // return created connection
            return dbConnection;
        }

        /// <summary>
        /// Text is appended as given, with no line break added. Each message must carry its own
        /// line break.
        /// </summary>
        internal void PrintMessage(string message)
        {
            // The merge thread calls this: the text box is touched only on the thread that made it.
            if (InvokeRequired)
            {
                Invoke(new ThreadMessageDelegate(PrintMessage), message);
                return;
            }
            textBoxOutput.AppendText(message);
        }

        /// <summary>
        /// method for thread end event
        /// </summary>
        private void MergeDone()
        {
            if (InvokeRequired)
            {
                Invoke(new ThreadMergeEndDelegate(MergeDone));
                return;
            }
            buttonCancel.Enabled = false;
            buttonStart.Enabled = true;  
            buttonOK.Enabled = true;
            buttonBrowseUSerDBFile.Enabled = true;
            buttonBrowseTargetDBFile.Enabled = true;
            // A null workerThread marks that no merge is running, and Cancel checks it.
            workerThread = null;
        }

        // method for cancel button 
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            if(workerThread != null)
            {    
                //current thread is existing, abort it
                workerThread.Abort();
            }

            // empty textBox with output Text
            textBoxOutput.Clear();

            // The buttons are restored at once rather than waiting for the worker to report its
            // end.
            MergeDone();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MergeUtilityMainForm));
            this.groupBoxStatus = new System.Windows.Forms.GroupBox();
            this.textBoxOutput = new System.Windows.Forms.TextBox();
            this.buttonStart = new DtlButton();
            this.buttonCancel = new DtlButton();
            this.buttonOK = new DtlButton();
            this.buttonBrowseTargetDBFile = new DtlButton();
            this.buttonBrowseUSerDBFile = new DtlButton();
            this.textBoxTargetDBPath = new TextBoxWithToolTips();
            this.textBoxSourceDBPath = new TextBoxWithToolTips();
            this.labelTargetDBFile = new System.Windows.Forms.Label();
            this.labelSourceDBFile = new System.Windows.Forms.Label();
            this.groupBoxDBPathData = new System.Windows.Forms.GroupBox();
            this.groupBoxStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxStatus
            // 
            resources.ApplyResources(this.groupBoxStatus, "groupBoxStatus");
            this.groupBoxStatus.Controls.Add(this.textBoxOutput);
            this.groupBoxStatus.Name = "groupBoxStatus";
            this.groupBoxStatus.TabStop = false;
            // 
            // textBoxOutput
            // 
            this.textBoxOutput.AcceptsReturn = true;
            resources.ApplyResources(this.textBoxOutput, "textBoxOutput");
            this.textBoxOutput.Name = "textBoxOutput";
            this.textBoxOutput.ReadOnly = true;
            // 
            // buttonStart
            // 
            resources.ApplyResources(this.buttonStart, "buttonStart");
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Click += new EventHandler(buttonStart_Click);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Click += new EventHandler(buttonCancel_Click);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new EventHandler(buttonOK_Click);
            // 
            // buttonBrowseTargetDBFile
            // 
            resources.ApplyResources(this.buttonBrowseTargetDBFile, "buttonBrowseTargetDBFile");
            this.buttonBrowseTargetDBFile.Name = "buttonBrowseTargetDBFile";
            this.buttonBrowseTargetDBFile.Click += new EventHandler(buttonBrowseTargetDBFile_Click);
            // 
            // buttonBrowseUSerDBFile
            // 
            resources.ApplyResources(this.buttonBrowseUSerDBFile, "buttonBrowseUSerDBFile");
            this.buttonBrowseUSerDBFile.Name = "buttonBrowseUSerDBFile";
            this.buttonBrowseUSerDBFile.Click += new EventHandler(buttonBrowseSourceDBFile_Click);
            // 
            // textBoxTargetDBPath
            // 
            resources.ApplyResources(this.textBoxTargetDBPath, "textBoxTargetDBPath");
            this.textBoxTargetDBPath.Cursor = System.Windows.Forms.Cursors.Default;
            this.textBoxTargetDBPath.Name = "textBoxTargetDBPath";
            this.textBoxTargetDBPath.ReadOnly = true;
            this.textBoxTargetDBPath.TabStop = false;
            // 
            // textBoxSourceDBPath
            // 
            resources.ApplyResources(this.textBoxSourceDBPath, "textBoxSourceDBPath");
            this.textBoxSourceDBPath.Cursor = System.Windows.Forms.Cursors.Default;
            this.textBoxSourceDBPath.Name = "textBoxSourceDBPath";
            this.textBoxSourceDBPath.ReadOnly = true;
            this.textBoxSourceDBPath.TabStop = false;
            // 
            // labelTargetDBFile
            // 
            resources.ApplyResources(this.labelTargetDBFile, "labelTargetDBFile");
            this.labelTargetDBFile.Name = "labelTargetDBFile";
            // 
            // labelSourceDBFile
            // 
            resources.ApplyResources(this.labelSourceDBFile, "labelSourceDBFile");
            this.labelSourceDBFile.Name = "labelSourceDBFile";
            // 
            // groupBoxDBPathData
            // 
            resources.ApplyResources(this.groupBoxDBPathData, "groupBoxDBPathData");
            this.groupBoxDBPathData.Name = "groupBoxDBPathData";
            this.groupBoxDBPathData.TabStop = false;
            // 
            // MergeUtilityMainForm
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.groupBoxStatus);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonBrowseTargetDBFile);
            this.Controls.Add(this.buttonBrowseUSerDBFile);
            this.Controls.Add(this.textBoxTargetDBPath);
            this.Controls.Add(this.textBoxSourceDBPath);
            this.Controls.Add(this.labelTargetDBFile);
            this.Controls.Add(this.labelSourceDBFile);
            this.Controls.Add(this.groupBoxDBPathData);
            this.Name = "MergeUtilityMainForm";
            this.groupBoxStatus.ResumeLayout(false);
            this.groupBoxStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
	}
}
