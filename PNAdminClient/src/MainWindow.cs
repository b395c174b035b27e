/*
 * Runs a Windows Forms window that edits a shared XML service configuration and controls the
 * Windows service it belongs to. The constructor sets up the language menu and points
 * mSaveLoadFileStream at CONFIG_FILE_PATH. Load then deserializes that file into mPNConfigObj,
 * draws its available nodes into the tree and creates mServObj from the configured service name.
 * Selecting a node puts the CustomProperties held in its Tag into the property grid, and grid
 * edits raise the mCanSave and ChangesReqRestart flags, which decide which save and restore
 * actions are enabled. Save, restore, import, export and language change all go through
 * PNConfig.Deserialize or Serialize, while the service buttons follow status events from mServObj.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using PNAdminClient.Properties;

using Microsoft.Win32;

using SoltaVo.LanguageData;
using PNConfiguration;
using PNConfiguration.UserTypes;
using PNConfiguration.LoggerProvider;
using Cryptography.FileStreamProvider;
using PNNativeMethods;

namespace PNAdminClient
{
	/// <summary>
	/// Summary description for MainWindow.
	/// </summary>
	public class MainWindow : Form
	{
		/// <summary>
		/// Milliseconds, so 3600000 is one hour.
		/// </summary>
		private const int certificateExpirationTimerInterval = 3600000;
		
		#region Variables
		/// <summary>
		/// Created when the type is first used and shared by every handler. Load configures it from
		/// MaxSizeRollBackups and MaxLogSize, and LogUnhandledException shuts it down before the
		/// application exits.
		/// </summary>
		public static readonly ILoggerProvider mLoggerObj = LoggerProviderFactory.Create(LoggerProviderFactory.ELoggingAppl.PNAdminClient, "PNAdminClient");

		AboutBox				 mAboutBox = null;
		/// <summary>
		/// Set from UILangMsg.Instance() in the constructor. DrawNodes and FillNodes call
		/// Instance() directly instead of using this field.
		/// </summary>
		private UILangMsg        mUILangMsg = null;
		/// <summary>
		/// Stays null until UpdateServiceName finds a service name. The four service handlers do
		/// nothing while it is null, but SaveAll calls ExecuteCommand on it without a check, so a
		/// null here turns a save into the failure path after the file has already been written.
		/// </summary>
		private CServiceControl  mServObj = null;
		/// <summary>
		/// Assigned at the end of the constructor. Load, Save All, Restore Last Saved, language
		/// change and the import fallback all read and write through it, while import and export
		/// build their own factory for the file the user picks.
		/// </summary>
		private AbstractFileStreamFactory mSaveLoadFileStream = null;
		/// <summary>
		/// True while mPNConfigObj holds changes that are not yet in the configuration file. Write
		/// it through CanSave so the buttons follow. Only LogUnhandledException sets the field
		/// directly.
		/// </summary>
		private bool	mCanSave = false;
		/// <summary>
		/// Set by grid edits to ReadWrite properties, by factory restore and by import. Only a
		/// successful SaveAll clears it, after showing the restart warning once.
		/// </summary>
		private bool	ChangesReqRestart = false;
		/// <summary>
		/// First the PNConfig.Instance() object, which the constructor tunes. After that it is
		/// replaced by whatever PNConfig.Deserialize returns on each load, restore or import.
		/// </summary>
		private PNConfig	mPNConfigObj;

		/// <summary>
		/// Lies under CommonApplicationData, so all users share it. It is both the save and load
		/// target and the source of the import backup.
		/// </summary>
		public static readonly string CONFIG_FILE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + 
			@"\Pritatro\Presence Notifier\PNConfig.xml";
		
		/// <summary>
		/// Starting folder for the import and export dialogs and the location of configuration.bak.
		/// </summary>
		public static readonly string EXPORTPATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + 
			@"\" + @"Pritatro\Presence Notifier" + @"\ImportExport";

		/// <summary>
		/// ShowHelp joins these two parts around the current culture string to build the help file
		/// name.
		/// </summary>
		private readonly string HELPFILE_BASE = "PNAdministrationClientHelp_";
		private readonly string HELPFILE_SFX      = ".chm";

		/// <summary>
		/// Custom service control codes must lie between 128 and 255, so this is the lowest allowed
		/// value. It is sent after every successful save.
		/// </summary>
		private readonly int    SERVICE_RESET         =  128;

  		/// <summary>
  		/// Names looked up with ServiceConfiguration.GetValueByName in whatever configuration is
  		/// currently loaded, including unsaved edits.
  		/// </summary>
  		private readonly string SERVICE_MODE_PROPERTY      = "ServiceMode";
  		private readonly string SERVICE_NAME_PROPERTY      = "ServiceName";
  		private readonly string MAX_SIZE_ROLL_BACKUPS_PROPERTY = "MaxSizeRollBackups";
  		private readonly string MAX_LOG_SIZE_PROPERTY = "MaxLogSize";
		/// <summary>
		/// Per-user store for the chosen interface language.
		/// </summary>
		private readonly string REGISTRY_USERROOT      = "HKEY_CURRENT_USER";
		/// <summary>
		/// Registry.GetValue and SetValue take the root and this subkey joined with a backslash as
		/// one key name. SetValue creates the key if it is missing, and GetValue returns null when
		/// either the key or the value is absent.
		/// </summary>
		private readonly string REGISTRY_SUBKEY        = @"SOFTWARE\Pritatro\Presence Notifier\PNAdminClient";
		private readonly string REGISTRY_LANGUAGE      = "Language";

		private string    PNCaCertFile      = null;
		private string    PNServerKeyFile   = null;

		// Timer to periodically check for expirations of client certificates
		private System.Timers.Timer certificateExpirationTimer = null;
		
		/// <summary>
		/// Ends with a backslash, so a file name can be appended to it directly.
		/// </summary>
		private static string PNKeysDir   = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Pritatro\" +
			"Presence Notifier" + @"\Keys\";

		/// <summary>
		/// Owns contextMenuStrip and imageList, which InitializeComponent creates with it; Dispose
		/// releases them through this container.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolStrip toolStrip;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.StatusStrip statusBar;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.PropertyGrid propertyGrid;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.ToolStripButton tsBtnHelp;
		private System.Windows.Forms.ToolStripButton tsBtnSStart;
		private System.Windows.Forms.ToolStripMenuItem mnuFile;
		private System.Windows.Forms.ToolStripStatusLabel statusNodeDescription;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton tsBtnSPause;
		private System.Windows.Forms.ToolStripButton tsBtnSStop;
		private System.Windows.Forms.ToolStripButton tsBtnSEnable;
		private System.Windows.Forms.ToolStripButton tsBtnSDisable;
		private System.Windows.Forms.ToolStripMenuItem mnuExit;
		private System.Windows.Forms.ToolStripMenuItem mnuImport;
		private System.Windows.Forms.ToolStripMenuItem mnuExport;
		private System.Windows.Forms.ToolStripMenuItem mnuHelp;
		private System.Windows.Forms.ToolStripMenuItem mnuAbout;
		private System.Windows.Forms.ToolStripMenuItem mnuAction;
		private System.Windows.Forms.ToolStripMenuItem mnuService;
		private System.Windows.Forms.ToolStripMenuItem mnuServiceStart;
		private System.Windows.Forms.ToolStripMenuItem mnuServiceStop;
		private System.Windows.Forms.ToolStripMenuItem mnuServicePause;
		private System.Windows.Forms.ToolStripMenuItem mnuServiceEnable;
		private System.Windows.Forms.ToolStripMenuItem mnuServiceDisable;
		private System.Windows.Forms.ToolStripMenuItem mnuSaveAll;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem mnuRestoreFactorySettings;
		private System.Windows.Forms.ToolStripMenuItem mnuRestoreLastSavedSettings;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem cmRestoreFactorySettings;
		private System.Windows.Forms.ToolStripMenuItem cmReloadLastSavedSettings;
		private System.Windows.Forms.ToolStripMenuItem cmSaveAll;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem mnuLanguage;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem mnuHelpBtn;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
		private System.Windows.Forms.ToolStripButton tsBtnSaveAll;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
		private System.Windows.Forms.ToolStripButton tsBtnRestoreLastSavedSettings;
		private System.Windows.Forms.ToolStripStatusLabel statusServerCertificateExpiration;
		private System.Windows.Forms.ToolStripStatusLabel statusCaCertificateExpiration;
		#endregion Variables

		#region Properties

		/// <summary>
		/// Setting true also enables both restore actions. Setting false leaves them as they are,
		/// so callers set them themselves afterwards.
		/// </summary>
		private bool CanSave
		{
			// The toolbar button, the Action menu item and the context menu item always mirror
			// mCanSave.
			set 
			{ 
				mCanSave = value;
				tsBtnSaveAll.Enabled = mCanSave;
				mnuSaveAll.Enabled = mCanSave;
				cmSaveAll.Enabled = mCanSave;
				if (value)
				{
					CanRestoreLastSaved = mCanSave;
					CanRestoreFactory = mCanSave;
				}
			}

			// Reads the field, so after LogUnhandledException clears mCanSave directly, this
			// returns false even though the save buttons may still be enabled.
			get { return mCanSave;}
		
		}

		/// <summary>
		/// Write-only and without a backing field: the three controls' Enabled flags are the only
		/// record of this state.
		/// </summary>
		private bool CanRestoreLastSaved
		{
			set
			{
				tsBtnRestoreLastSavedSettings.Enabled = value;
				mnuRestoreLastSavedSettings.Enabled = value;
				cmReloadLastSavedSettings.Enabled = value;
			}
		}

		/// <summary>
		/// Factory restore has no toolbar button, so only the two menu items are switched.
		/// </summary>
		private bool CanRestoreFactory
		{
			set
			{
				mnuRestoreFactorySettings.Enabled = value;
				cmRestoreFactorySettings.Enabled = value;
			}
 		}
		#endregion Properties

		#region UtilHelperMethods
		/// <summary>
		/// If loading fails, the error is shown and the window closes. The logger is configured
		/// only when both size settings are found; otherwise a warning is shown and the window
		/// stays open.
		/// </summary>
		private void MainWindow_Load(object sender, EventArgs e)
		{
			try 
			{
				// On failure XMLToTreeView throws an exception whose Message is already the
				// localized cannot-load text, which is what the box below shows.
				this.XMLToTreeView(mSaveLoadFileStream);
			}
			catch (Exception ex)
			{
				MessageBox.Show( ex.Message, mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION), MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
			}

			int logCount = 0, logSize = 0;

			try
			{
				// The second lookup runs only if the first one succeeds.
				if(
					mPNConfigObj.ServiceConfiguration.GetValueByName(
							this.MAX_SIZE_ROLL_BACKUPS_PROPERTY, out logCount	)
					&&
					mPNConfigObj.ServiceConfiguration.GetValueByName(
								   this.MAX_LOG_SIZE_PROPERTY,   out logSize	)
				  )
				{
					// Runs only when both values were read from the configuration just loaded.
					mLoggerObj.ConfigureLogger(logCount, logSize);
				}
				else
				{
					// Caught just below, so missing settings and ConfigureLogger failures share
					// one warning path.
					throw new Exception("Could not find logger configuration parameters.");
				}
			}
			catch ( Exception ex)
			{
				mLoggerObj.LogMsg( "Could not configure logger."+ex.Message, ILoggerProvider.ELogLevel.Error);
				MessageBox.Show( mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_CONFIGURE_LOGGER_FAIL),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// ExceptionObject need not be an Exception. A failed cast is replaced by a generic
		/// exception, and the finally block logs in both cases.
		/// </summary>
		private void UnhandledExceptionHandler(Object sender, UnhandledExceptionEventArgs e)
		{
			Exception exc = null;
		
			try
			{
				// A non-Exception object makes this cast throw InvalidCastException, which the
				// bare catch below turns into a generic exception.
				exc = (Exception)e.ExceptionObject;
			}
			catch
			{
				exc = new Exception("Unknown exception details.");
			}
			finally
			{
				LogUnhandledException(exc);
			}
		}

		/// <summary>
		/// Raised for exceptions that escape event handlers on the UI thread. It ends the
		/// application through the same path as the domain-wide handler.
		/// </summary>
		private void UnhandledThreadExceptionHandler(Object sender, ThreadExceptionEventArgs e)
		{
			LogUnhandledException(e.Exception);
		}

		/// <summary>
		/// Writes to the log and the event log, then shuts the logger down before the blocking
		/// message box. The field, not CanSave, is cleared so that FormClosing, raised by
		/// Application.Exit, skips the unsaved-changes prompt without touching the toolbar.
		/// </summary>
		private void LogUnhandledException(Exception e)
		{
			mLoggerObj.LogMsg("Unexpected exception: " + e.ToString(), ILoggerProvider.ELogLevel.Fatal);
			mLoggerObj.LogWinEventMsg("Unexpected error occured. See application's logs for details.", ILoggerProvider.ELogLevel.Fatal);
			// The logger is shut down before the modal box, so the log entries are written even if
			// the process stops while the box is open.
			mLoggerObj.ShutDown();
			MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_UNEXPECTED_ERROR_MESSAGE), mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_UNEXPECTED_ERROR_CAPTION), MessageBoxButtons.OK, MessageBoxIcon.Error);
			mCanSave = false;
			Application.Exit();
		}

		/// <summary>
		/// Start also covers Continue, so the same button resumes a paused service. Enable shows as
		/// checked for any start mode other than Disabled.
		/// </summary>
		public void ServObj_OnStatusChange(ServiceControllerStatus status, ServiceStartMode startMode) 
		{															       
			// Enabled comes from mServObj's capability flags, while Checked comes from the event
			// arguments. For example, when status is Paused, Pause is checked and Start is enabled
			// if BtnServiceContinue is true. The menu items mirror only Enabled, not Checked.
			tsBtnSPause.Enabled  = mServObj.BtnServicePause;
			tsBtnSStart.Enabled  = mServObj.BtnServiceStart || mServObj.BtnServiceContinue; 
			tsBtnSStop.Enabled   = mServObj.BtnServiceStop;

			tsBtnSEnable.Enabled  = mServObj.BtnServiceEnable;
			tsBtnSDisable.Enabled = mServObj.BtnServiceDisable;

			tsBtnSPause.Checked  = (status == ServiceControllerStatus.Paused);
			tsBtnSStart.Checked  = (status == ServiceControllerStatus.Running);	
			tsBtnSStop.Checked   = (status == ServiceControllerStatus.Stopped); 
			tsBtnSEnable.Checked  = (startMode != ServiceStartMode.Disabled);
			tsBtnSDisable.Checked = (startMode ==  ServiceStartMode.Disabled); 
			
			mnuServicePause.Enabled = mServObj.BtnServicePause;
			mnuServiceStart.Enabled  = mServObj.BtnServiceStart || mServObj.BtnServiceContinue; 
			mnuServiceStop.Enabled   = mServObj.BtnServiceStop;

			mnuServiceEnable.Enabled  = mServObj.BtnServiceEnable;
			mnuServiceDisable.Enabled = mServObj.BtnServiceDisable;

			return;
		}

		/// <summary>
		/// Called from the constructor and after every language change. It overwrites each designer
		/// text, including the placeholder text of the restore-last-saved toolbar button. The
		/// context menu reuses the Action menu strings.
		/// </summary>
		public void PopulateLabels()
		{
			mnuFile.Text	= mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_FILE);
			mnuExit.Text	= mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_EXIT);
			mnuImport.Text	= mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_IMPORT);
			mnuExport.Text	= mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_EXPORT);
			mnuAction.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_ACTION);
			mnuRestoreFactorySettings.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_RESTORE_FACTORY_SETTINGS);
			mnuRestoreLastSavedSettings.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_RESTORE_LAST_SAVED_SETTINGS);
			mnuSaveAll.Text				   = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_SAVE_ALL);
			cmRestoreFactorySettings.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_RESTORE_FACTORY_SETTINGS);
			cmReloadLastSavedSettings.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_RESTORE_LAST_SAVED_SETTINGS);
			cmSaveAll.Text				   = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_SAVE_ALL);
			mnuService.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_SERVICE);
			mnuServiceStart.Text			= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_START);
			mnuServiceStop.Text			= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_STOP);
			mnuServicePause.Text			= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_PAUSE);
			mnuServiceEnable.Text			= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_ENABLE);
			mnuServiceDisable.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_DISABLE);
			mnuLanguage.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_LANGUAGE);

			mnuHelp.Text  = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_HELP);
			mnuHelpBtn.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_HELP_HELP);
			mnuAbout.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.MNU_ABOUT);

			// An entry is checked when its Tag equals the current culture string.
			foreach (ToolStripMenuItem lang in this.mnuLanguage.DropDownItems)
			{
				// An exact, case-sensitive string comparison, so a culture string that matches no
				// Tag leaves every entry unchecked.
				lang.Checked = ((string)(lang.Tag) == mUILangMsg.UIMsgCultureInfo);
			}

			tsBtnSStart.Text	= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_START);
			tsBtnSStop.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_STOP);
			tsBtnSPause.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_PAUSE);
			tsBtnSEnable.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_ENABLE);
			tsBtnSDisable.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.SERVICE_DISABLE);
			tsBtnHelp.Text			= mUILangMsg.GetMsg(SupportedMsgAdmin.LBL_HELP);
			tsBtnSaveAll.Text		= mUILangMsg.GetMsg(SupportedMsgAdmin.LBL_SAVE_ALL);
			tsBtnRestoreLastSavedSettings.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.LBL_RESTORE_LAST_SAVED);

			this.Text = mUILangMsg.GetMsg(SupportedMsgAdmin.APP_NAME);

			return;
		}

		/// <summary>
		/// A null or empty name falls back to the ServiceName property. Returns false only when no
		/// name is found there either.
		/// </summary>
		private bool UpdateServiceName( string ServiceName )
		{
			// ServiceName is passed as out, so the configured value replaces the argument.
			if( string.IsNullOrEmpty(ServiceName) && 
				!mPNConfigObj.ServiceConfiguration.GetValueByName( SERVICE_NAME_PROPERTY, out ServiceName) )
			{
				// The only caller, XMLToTreeView, passes null and ignores this result, so a
				// missing name leaves mServObj as it was and is only logged.
				mLoggerObj.LogMsg("UpdateServiceName: Cannot update service name." , ILoggerProvider.ELogLevel.Warn);
				return false;
			}

			// Created on the first load, with the service name from the settings.
			if( mServObj == null )
			{
				// The handler is attached only when the object is created, so reloads never
				// subscribe ServObj_OnStatusChange twice.
				mServObj = new CServiceControl( ServiceName, this, false, 0 );
				mServObj.OnStatusChange += new CServiceControl.StatusHandler(ServObj_OnStatusChange);
			}

			mServObj.StatusRefresh();

			// On later loads the existing object is kept and only switched to the name from the
			// newly loaded configuration.
			return mServObj.ChangeServiceName( ServiceName );
		}

		/// <summary>
		/// Tag holds the culture string set in the constructor. The tree is rebuilt from the file
		/// so node names appear in the new language; mPNConfigObj is replaced by the file content.
		/// </summary>
		private void LanguageItem_Click(Object sender, System.EventArgs e)
		{
			// Only the language entries added in the constructor use this handler, so sender is
			// always one of them.
			ToolStripMenuItem menu = sender as ToolStripMenuItem;

			// change messages culture
			mUILangMsg.UIMsgCultureInfo = (string)menu.Tag;

			// The choice is stored before the reload. XMLToTreeView is not wrapped here, so a load
			// failure goes to UnhandledThreadExceptionHandler and ends the application with the
			// new language already saved.
			Registry.SetValue(REGISTRY_USERROOT + @"\" + REGISTRY_SUBKEY, REGISTRY_LANGUAGE, mUILangMsg.UIMsgCultureInfo);
			
			this.XMLToTreeView(mSaveLoadFileStream);
			PopulateLabels();
		}
        
		/// <summary>
		/// This method performs the initial deserialization of configuration xml file.
		/// It handles the serialization (from xml to tree-view) process and populates tree view
		/// with data.
		/// </summary>
		/// <param name="fileStreamFactory">configuration file</param>
		private void XMLToTreeView(AbstractFileStreamFactory fileStreamFactory)
		{
			try
			{
				// If Deserialize throws, neither mPNConfigObj nor the tree has changed yet.
				mPNConfigObj = PNConfig.Deserialize( fileStreamFactory );

				treeView.Nodes.Clear();
				// The grid still points at a CustomProperties from the old tree, so it is cleared
				// together with the nodes.
				propertyGrid.SelectedObject = null;

				DrawNodes(mPNConfigObj.ServiceConfiguration.Nodes,treeView.Nodes);

				// Passing null makes the service name come from the configuration just loaded.
				UpdateServiceName( null );

				if( treeView.Nodes != null )
				{
					// When no node is available, Nodes[0] throws ArgumentOutOfRangeException,
					// which the catch below turns into the cannot-load message.
					treeView.SelectedNode = treeView.Nodes[0];
				}

				// Fills the grid and status text for the root node selected above.
				this.refreshNode(treeView.SelectedNode);
			}
			catch(Exception ex)
			{
				mLoggerObj.LogMsg( "XMLToTreeView: "+ex.Message, ILoggerProvider.ELogLevel.Error );
				// The original message goes only to the log. Callers get a new exception with
				// localized text and no inner exception.
				throw new Exception( mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_CANNOT_LOAD_FILE) );
			}
		}

		/// <summary>
		/// Only Available nodes and properties are shown. Every node is a PNServiceConfig, so
		/// that its children can be drawn. Tag always holds { description, CustomProperties }, the
		/// layout refreshNode reads.
		/// </summary>
		private void DrawNodes( NodeProperty[] List, TreeNodeCollection treeNodes)
		{
			foreach( NodeProperty node in List)
			{
				if(node.Availability == EAvailability.True)
				{
					// Key and text are both the localized name, so the key depends on the language
					// at drawing time. FillNodes looks nodes up by this key, which is why a
					// language change rebuilds the tree instead of calling FillNodes.
					TreeNode treeNode = treeNodes.Add(
							UILangMsg.Instance().GetMsg(node.Name), 
							UILangMsg.Instance().GetMsg(node.Name)
						);
					// IconIndex indexes imageList, which holds nine images, 0 to 8. A selected
					// node always shows image 8, because the designer sets that as
					// SelectedImageIndex.
					treeNode.ImageIndex = node.IconIndex;
			
					CustomProperties properties = new CustomProperties();

					foreach( Property property in node.Properties)
					{
						if(property.Availability == EAvailability.True)
						{
							properties.Add(property);
						}
					}

					treeNode.Tag = new object[] { UILangMsg.Instance().GetMsg(node.Description), 
													properties };
								
					// Recursion happens only inside the availability check, so an unavailable node
					// hides its whole subtree.
					DrawNodes(node.Nodes, treeNode.Nodes);
				}
				continue;
			}
			return;
		}

		/// <summary>
		/// This method updates tree view items with new values after language
		/// has been changed.
		/// </summary>
		/// <param name="List"></param>
		/// <param name="treeNodes"></param>
		private void FillNodes( NodeProperty[] List, TreeNodeCollection treeNodes)
		{
			// Only Tags are replaced. Tree structure and texts stay, so the loaded configuration
			// must have the same available nodes, with the same localized names, as the current
			// tree.
			foreach( NodeProperty node in List)
			{
				// DrawNodes left unavailable nodes out of the tree.
				if(node.Availability != EAvailability.True)
				{
					continue;
				}
				// Find with true searches the whole subtree below treeNodes, so when several nodes
				// share a localized name the first one wins. No match makes [0] throw, which
				// RestoreLastSaved catches by rebuilding the tree.
				TreeNode treeNode = treeNodes.Find(UILangMsg.Instance().GetMsg(node.Name), true)[0];

				CustomProperties properties = new CustomProperties();

				foreach( Property property in node.Properties)
				{
					if(property.Availability == EAvailability.True)
					{
						properties.Add(property);
					}
				}

				treeNode.Tag = new object[] { UILangMsg.Instance().GetMsg(node.Description), properties };

				// Descends into the children of the matched tree node, keeping the configuration
				// and tree levels aligned.
				this.FillNodes(node.Nodes, treeNode.Nodes);
				continue;
			}
			return;
		}

		private void ShowHelp(object sender, EventArgs e)
		{
			// For a culture "de" this opens PNAdministrationClientHelp_de.chm.
			Help.ShowHelp(this, HELPFILE_BASE + mUILangMsg.UIMsgCultureInfo + HELPFILE_SFX);
		}

		/// <summary>
		/// These handlers never change button states themselves; those change only in
		/// ServObj_OnStatusChange. On failure each handler shows mServObj.ErrorMessage.
		/// </summary>
		private void ServiceStart(object sender, EventArgs e)  
		{    
			if( mServObj != null )
			{
				if( !mServObj.ServiceStart() )
				{
					MessageBox.Show( 
						mServObj.ErrorMessage, 
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_SERVICE_ERROR_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error
						);
				}
			}
		}

		private void ServiceStop(object sender, EventArgs e)   
		{
			if( mServObj != null )
			{
				if( !mServObj.ServiceStop() )
				{
					MessageBox.Show( 
						mServObj.ErrorMessage, 
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_SERVICE_ERROR_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error
						);
				}
			}
		}
	
		private void ServicePause(object sender, EventArgs e)    
		{
			if( mServObj != null )
			{
				if( !mServObj.ServicePause() )
				{
					MessageBox.Show( 
						mServObj.ErrorMessage, 
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_SERVICE_ERROR_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error
						);
				}
			}
		}
		  
		/// <summary>
		/// ServiceMode 0 selects Manual and 1 selects Automatic. Any other value is only logged;
		/// ret stays true, so no error box appears.
		/// </summary>
		private void ServiceEnable(object sender, EventArgs e)
		{
			int serviceMode = -1;
            bool ret = true;

			if( mServObj != null )
			{
				if ( mPNConfigObj.ServiceConfiguration.GetValueByName(
										this.SERVICE_MODE_PROPERTY, out serviceMode) )
				{
					switch ( serviceMode )
					{
					  // The mode is read from the in-memory configuration, so an unsaved
					  // ServiceMode edit already applies here. For example, a value of 1 sets
					  // Automatic before Save All has written it.
					  case 0 : ret = mServObj.ServiceStartupMode( ServiceStartMode.Manual );
						break;
					  case 1 : ret = mServObj.ServiceStartupMode( ServiceStartMode.Automatic );
						break;
					  default : 
						mLoggerObj.LogMsg( "ServiceEnable: "+ serviceMode +" service mode not supported.", ILoggerProvider.ELogLevel.Warn);
						break;
					}
                    
					if( !ret )
					{
						MessageBox.Show( 
							mServObj.ErrorMessage, 
							mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_SERVICE_ERROR_CAPTION),
							MessageBoxButtons.OK, MessageBoxIcon.Error
							);
					}
				}
				else
				{
					// A missing property is only logged, with no message box, so the click appears
					// to do nothing.
					mLoggerObj.LogMsg( "ServiceEnable: Service mode not updated. Cannot get "+
							SERVICE_MODE_PROPERTY +" property.", ILoggerProvider.ELogLevel.Warn);
				}
			}
		}

		private void ServiceDisable(object sender, EventArgs e)
		{    
			if( mServObj != null )
			{
				// Needs no configuration value, unlike ServiceEnable.
				if( !mServObj.ServiceStartupMode( ServiceStartMode.Disabled ) )
				{
					MessageBox.Show( 
						mServObj.ErrorMessage, 
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_SERVICE_ERROR_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error
						);
				}
			}
		}

		private void ExitApplication(object sender, System.EventArgs e)
		{
			// Close raises FormClosing, where the unsaved-changes prompt can still cancel the
			// exit.
			this.Close();
		}

		private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// AfterSelect also fires for keyboard selection, so the grid always shows the current
			// node.
			this.refreshNode(e.Node);
			return;
		}

		/// <summary>
		/// Tag must be the object[] built by DrawNodes or FillNodes. A null node clears the grid
		/// and the status text.
		/// </summary>
		private void refreshNode( TreeNode node )
		{
			if( node != null )
			{
			  // The casts throw InvalidCastException if Tag is not the two-element object[] with a
			  // string first.
			  statusNodeDescription.Text	= (string)((object[])node.Tag)[0];
			  this.propertyGrid.SelectedObject = ((object[])node.Tag)[1];
			}
			else
			{
			  this.propertyGrid.SelectedObject = null;
			  statusNodeDescription.Text = string.Empty;
			}

			return;
		}

		private void SaveAll(object sender, System.EventArgs e)
		{
			// No prompt appears unless there are unsaved changes. Answering No keeps them pending.
			if( this.CanSave )
			{
				if ( MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_UPDATE_SERVICE_SETTINGS_QUESTION),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					// The result is ignored because SaveAll already shows its own failure box.
					this.SaveAll();
				}
			}
		}

		/// <summary>
		/// Writes the file, warns if a restart is needed, then sends SERVICE_RESET to the service.
		/// If any step throws, the flags stay as they were, so the edits still count as unsaved.
		/// Returns false on failure; the close loop and export rely on that.
		/// </summary>
		private bool SaveAll()
		{
			try
			{
				// The file is written first. If the restart warning or ExecuteCommand then throws,
				// the file is already updated but the flags still report unsaved changes.
				PNConfig.Serialize(mSaveLoadFileStream, mPNConfigObj );

				// if changes require restart - display warning
				if(ChangesReqRestart)
				{
					MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_SERVICE_RESTART_REQUIRED),
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}

				// Sent after every successful write, whether or not a restart is needed.
				mServObj.ExecuteCommand(SERVICE_RESET);
			    
				this.CanSave = false;
				ChangesReqRestart = false;
				// Clearing CanSave leaves the restore actions untouched, so they are set here
				// explicitly.
				this.CanRestoreLastSaved = false;
				// Memory now matches the file, so reloading it is pointless, while factory
				// defaults can still be applied.
				this.CanRestoreFactory = true;
			}
			catch (Exception ex)
			{
				mLoggerObj.LogMsg( "SaveAll: "+ex.Message, ILoggerProvider.ELogLevel.Error);
				MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_SAVE_FAIL),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				
				return false;
			}

			mLoggerObj.LogMsg("Configuration saved." , ILoggerProvider.ELogLevel.Info);
			
			return true;
		}

		/// <summary>
		/// Reloads the saved file into the existing tree nodes. If that fails, the whole tree is
		/// rebuilt from the file.
		/// </summary>
		private void RestoreLastSaved(object sender, System.EventArgs e)
		{
			// Unlike factory restore, this action does nothing unless there are unsaved changes.
			if ( this.CanSave )
			{
				if ( MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_RESTORE_LAST_SAVED_QUESTION),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					try
					{
						mLoggerObj.LogMsg("Restore last saved configuration", ILoggerProvider.ELogLevel.Info);
						
						// mPNConfigObj is replaced before FillNodes runs. If FillNodes fails part
						// way, some Tags may belong to the new object and some to the old one,
						// which the rebuild in the catch resolves.
						mPNConfigObj = PNConfig.Deserialize( mSaveLoadFileStream 	);

						//Fill nodes with values
						this.FillNodes(mPNConfigObj.ServiceConfiguration.Nodes,
							treeView.Nodes);
						this.refreshNode(treeView.SelectedNode);
                   
					}
					catch(Exception ex)
					{
						mLoggerObj.LogMsg( "RestoreLastSaved: "+ex.Message, ILoggerProvider.ELogLevel.Error);
						MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_RESTORE_LAST_SAVED_FAIL),
										mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
										MessageBoxButtons.OK, MessageBoxIcon.Error);

						try
						{
							// If this fallback also fails, only its message is shown and the tree
							// stays as it is.
							this.XMLToTreeView(mSaveLoadFileStream);
						}
						catch(Exception ex1)
						{
							MessageBox.Show(ex1.Message,
							mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
							MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
					// The CanSave setter turns both restore actions back on, so
					// CanRestoreLastSaved must be cleared after it, not before. The reloaded
					// values still count as unsaved until Save All.
					this.CanSave = true;
					this.CanRestoreLastSaved = false;
				}
			}
		}

		/// <summary>
		/// RestoreDefault(true) changes only the in-memory configuration; the file is not touched.
		/// </summary>
		private void RestoreFactorySettings(object sender, System.EventArgs e)
		{
			// Not gated by CanSave, so it also works right after a save, when CanRestoreFactory
			// has been re-enabled.
			if ( MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_RESTORE_FACTORY_QUESTION),
				mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				try
				{
					mLoggerObj.LogMsg("Restoring factory settings... ", ILoggerProvider.ELogLevel.Info);
					mPNConfigObj.ServiceConfiguration.RestoreDefault(true);

					//Make effect immediately
					this.refreshNode(treeView.SelectedNode);

					// Setting CanSave to true re-enables factory restore, so CanRestoreFactory is
					// cleared after it. Defaults exist only in memory until Save All writes them.
					this.CanSave  = true;

					// Set regardless of which values the defaults changed.
					ChangesReqRestart = true;
					CanRestoreFactory = false;
				}
				catch(Exception ex)
				{
					mLoggerObj.LogMsg( "RestoreFactorySettings: "+ex.Message, ILoggerProvider.ELogLevel.Error);
					MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_RESTORE_FACTORY_FAIL),
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Unsaved edits must be saved first. Answering No, or a failed save, aborts the export, so
		/// the exported content matches the saved file.
		/// </summary>
		private void ExportSettings(object sender, System.EventArgs e)
		{
			//Test if unsaved data exist
			if(this.CanSave)
			{
				DialogResult result = MessageBox.Show(
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_SAVE_SETTINGS_QUESTION),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question);

				//Save settings or return
				if(result != DialogResult.Yes || !SaveAll())
				{
					return;
				}
			}

			SaveFileDialog dialog = new SaveFileDialog();
			SetDialog(dialog);
			
			//Save file clicked
			if(dialog.ShowDialog() == DialogResult.OK)
			{
				try
				{
					// At this point mPNConfigObj matches the saved file, as required above.
					PNConfig.Serialize(new FileStreamFactory( dialog.FileName ),
						mPNConfigObj);
				}
				catch(Exception ex)
				{
					mLoggerObj.LogMsg( "ExportSettings: "+ex.Message, ILoggerProvider.ELogLevel.Error);
					MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_EXPORT_FAIL),
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
						MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// The current configuration file is copied to a backup before the chosen file is loaded.
		/// The imported values live only in memory until Save All writes them over
		/// CONFIG_FILE_PATH. If anything fails, the tree is rebuilt from the configuration file.
		/// </summary>
		private void ImportSettings(object sender, System.EventArgs e)
		{
			//Load fileInfo dialog
			OpenFileDialog dialog = new OpenFileDialog();
			// The file is not loaded until the user confirms in the question box below. Cancelling
			// either dialog changes nothing.
			SetDialog(dialog);

			if(dialog.ShowDialog() == DialogResult.OK)
			{
				//Ask if the user want to save current settings
				DialogResult result = MessageBox.Show(
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_IMPORT_SETTINGS_QUESTION),
					mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Question);

				//Import settings only if the user want to do that
				if(result == DialogResult.Yes)
				{
					try
					{
						//make a backup
						string strBackupPath =
							System.IO.Path.Combine(EXPORTPATH, "configuration.bak");

						if(System.IO.File.Exists(strBackupPath))
						{
							// Only ReadOnly is cleared; other attributes are kept, so File.Copy
							// can overwrite the backup.
							System.IO.FileAttributes fa =
								System.IO.File.GetAttributes(strBackupPath);

							//Remove readonly attribute from file
							System.IO.File.SetAttributes(strBackupPath,
								fa & ~System.IO.FileAttributes.ReadOnly);

						}

						//Copy current configuration to backup
						File.Copy(CONFIG_FILE_PATH, strBackupPath, true);

						//Load data
						this.XMLToTreeView(new FileStreamFactory( dialog.FileName ) );


						// Imported data counts as unsaved and as needing a restart.
						CanSave = true;
						// Set only after a successful load. XMLToTreeView has also already
						// switched mServObj to the imported ServiceName, so service control
						// follows the import before it is saved.
						ChangesReqRestart = true;
						CanRestoreLastSaved = false;
						CanRestoreFactory = true;
					}
					catch(Exception ex)
					{
						mLoggerObj.LogMsg( "ImportSettings: "+ex.Message, ILoggerProvider.ELogLevel.Error);
						MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_IMPORT_FAIL),
							mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
							MessageBoxButtons.OK, MessageBoxIcon.Error);
						try
						{
							// The configuration file itself is unchanged by the import, so this
							// restores the state that was there before.
							this.XMLToTreeView(mSaveLoadFileStream);
						}
						catch(Exception ex1)
						{
							MessageBox.Show(ex1.Message,
							mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
							MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				}
			}
		}

		private void SetDialog(FileDialog dialog)
		{
			//Set InitialDirectory to export directory
			dialog.InitialDirectory = MainWindow.EXPORTPATH;
			// With DefaultExt and AddExtension, a typed name without an extension gets ".xml"
			// appended; for example, backup becomes backup.xml.
			dialog.Filter = "XML file (*.xml)|*.xml|All files (*.*)|*.*";
			dialog.DefaultExt="xml";
			dialog.AddExtension=true;
		}

		/// <summary>
		/// The grid can hand back a plain string for a SelectStringList property. The string is
		/// then written into the old SelectStringList and that object is put back, so the property
		/// keeps its type. Any change to a ReadWrite property marks the save as needing a service
		/// restart.
		/// </summary>
		private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			// Old and new values are logged through their string form. A failed edit that the grid
			// rejects never reaches this handler.
			mLoggerObj.LogMsg( "Configuration value changed for item: " + e.ChangedItem.Label + ". From: "+e.OldValue+
						" to: "+e.ChangedItem.Value, ILoggerProvider.ELogLevel.Info );

			// For example, when the grid returns the string "B" for a SelectStringList holding
			// "A", the old object's StrValue becomes "B" and that object is stored again through
			// the descriptor.
			if( e.OldValue is SelectStringList )
			{
				if( !(e.ChangedItem.Value is SelectStringList) )
				{
					((SelectStringList)e.OldValue).StrValue = (string)e.ChangedItem.Value;
					// Writes into the CustomProperties currently selected in the grid, which is
					// the same object held in the selected node's Tag.
					e.ChangedItem.PropertyDescriptor.SetValue(this.propertyGrid.SelectedObject, e.OldValue);
				}
			}

			// Descriptors that do not implement ICustomPropertyAdd never set the restart flag.
			if( (e.ChangedItem.PropertyDescriptor is ICustomPropertyAdd) &&
				((e.ChangedItem.PropertyDescriptor as ICustomPropertyAdd).ReadOnly() == EReadOnly.False) )
			{
				//some of changes requres restart...
				this.ChangesReqRestart = true;
			}

			// Any edit marks the configuration dirty, even one that sets the value back to what it
			// was.
			this.CanSave = true;

			return;
		}

		/// <summary>
		/// The prompt repeats as long as saving fails. Cancel keeps the window open, and No closes
		/// it without saving.
		/// </summary>
		private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
		{   
			// Logged for every close attempt, including ones that are later cancelled.
			mLoggerObj.LogMsg( "Application shutting down... ", ILoggerProvider.ELogLevel.Info);
	
			//Ask in any unsaved data
			if  (mCanSave)
			{
				DialogResult res;
				bool bRet;
				
				do
				{
					// Reset on each pass, so only a failed save repeats the prompt. For example,
					// Yes with a failing save shows the save-failure box, then asks again, and No
					// then closes without saving.
					bRet = true;
					res = MessageBox.Show(mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_UPDATE_SERVICE_SETTINGS_ONQUIT_QUESTION),
						mUILangMsg.GetMsg(SupportedMsgAdmin.MSG_CONFIG_PARAMETERS_CAPTION),
						MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

					// cancel close operation
					switch(res)
					{
						case DialogResult.Cancel:
							// The form stays open with mCanSave still true, so the next close asks
							// again.
							e.Cancel = true;
							break;
						case DialogResult.Yes:
							// save all before close
							bRet = this.SaveAll();
							break;
						default :
							break;
					}

				}while( !bRet );
			}
		}

		private void ShowAbout(object sender, System.EventArgs e)
		{
			// Created once and reused on every later call.
			if (mAboutBox == null)
			{
				mAboutBox = new AboutBox();
			}
			// Modal, so the main window is blocked until the box is closed.
			mAboutBox.ShowDialog();
		}
		#endregion UtilHelperMethods
		#region Constructor_Destructor
		#region Constructors

		/// <summary>
		/// InitializeComponent must run before the menus are filled and labelled. The stored
		/// culture is applied before PopulateLabels, while ApplicationName above is read under the
		/// culture in effect before that. Languages that are not installed get no menu entry.
		/// </summary>
		public MainWindow()
		{   
            // Runs before InitializeComponent and before any configuration object is obtained.
            NativeMethods.CheckConfigVerificationOption();
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();

			mUILangMsg = UILangMsg.Instance();
			// These settings go on the PNConfig.Instance() object before any file is loaded.
			mPNConfigObj = PNConfig.Instance();
			mPNConfigObj.ApplicationName = mUILangMsg.GetMsg(SupportedMsgAdmin.STRING_MAIN_WINDOW_NAME_NO_SPACE);
			mPNConfigObj.LoggerName = "PNAdminClient";
			mPNConfigObj.AlwaysDownOK = false;

			// The result is null when no language has been stored for this user.
			UILangMsg.Instance().UIMsgCultureInfo = Registry.GetValue(REGISTRY_USERROOT + @"\" + REGISTRY_SUBKEY, REGISTRY_LANGUAGE, null) as string;
			
			//Populate menus
			foreach( SoltaVo.Name.Language lang in SoltaVo.Name.LanguageDictionary.Instance().GetLanguageList() )
			{
				if( !lang.Installed )
				{
					continue;
				}

				// Each matching installed language sets the Help menu image, so if several match,
				// the last one in the list wins.
				if( lang.LangAbbrev.Equals( UILangMsg.Instance().GetFirstApplicableLanguage() ) )
				{
					// The Help menu shows the icon of the first applicable language.
					mnuHelp.Image = Bitmap.FromStream(PNConfiguration.Properties.Resources.Color16.value(lang.IconIndex));
				}
				// DropDownItems.Add returns a ToolStripItem, which is cast back to reach Checked
				// and Tag.
				ToolStripMenuItem tsMenuItem = mnuLanguage.DropDownItems.Add(			
                        lang.LangFull,
						((Icon)PNConfiguration.Properties.Resources.bullet_icon.value()).ToBitmap() , 
						LanguageItem_Click
					) as ToolStripMenuItem;

				// LanguageItem_Click and PopulateLabels read the culture string back from Tag.
				tsMenuItem.Tag = lang.CultureInfo;
				continue;
			}

			// Must come after the loop, because it checks the language entry whose Tag matches the
			// current culture.
			PopulateLabels();

			// Uses the size Windows gives a maximized window on the primary monitor, not the
			// designer's ClientSize.
			Size size = SystemInformation.PrimaryMonitorMaximizedWindowSize;

			// Fills the primary monitor's maximized window area.
			this.Top     = this.Left = 0;
			this.Height  = size.Height;
			this.Width   = size.Width;

			//Set save/load file stream to default file
			mSaveLoadFileStream = new FileStreamFactory( MainWindow.CONFIG_FILE_PATH );
		}
		#endregion Constructors
		#endregion Constructor_Destructor

		/// <summary>
		/// Windows Forms and the common file dialogs require a single-threaded apartment on the UI
		/// thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// The window is built before the handlers are attached, so exceptions thrown in the
			// constructor do not reach them.
			MainWindow window = new MainWindow();
			// Must be attached before Application.Run starts the message loop, or UI-thread
			// exceptions would not reach this handler.
			Application.ThreadException += new ThreadExceptionEventHandler(window.UnhandledThreadExceptionHandler);
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(window.UnhandledExceptionHandler);
			Application.Run(window);
		}

		#region Methods
		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// When called from a finalizer, disposing is false, and the managed components are
			// left to their own finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion Dispose

		#region Windows Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
			this.toolStrip = new System.Windows.Forms.ToolStrip();
			this.tsBtnSStart = new System.Windows.Forms.ToolStripButton();
			this.tsBtnSPause = new System.Windows.Forms.ToolStripButton();
			this.tsBtnSStop = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtnSEnable = new System.Windows.Forms.ToolStripButton();
			this.tsBtnSDisable = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtnSaveAll = new System.Windows.Forms.ToolStripButton();
			this.tsBtnRestoreLastSavedSettings = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
			this.tsBtnHelp = new System.Windows.Forms.ToolStripButton();
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuImport = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuExport = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuAction = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRestoreFactorySettings = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuRestoreLastSavedSettings = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuSaveAll = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuService = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuServiceStart = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuServiceStop = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuServicePause = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuServiceEnable = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuServiceDisable = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuLanguage = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuHelpBtn = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.statusBar = new System.Windows.Forms.StatusStrip();
			this.statusNodeDescription = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusServerCertificateExpiration = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusCaCertificateExpiration = new System.Windows.Forms.ToolStripStatusLabel();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.treeView = new System.Windows.Forms.TreeView();
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.cmRestoreFactorySettings = new System.Windows.Forms.ToolStripMenuItem();
			this.cmReloadLastSavedSettings = new System.Windows.Forms.ToolStripMenuItem();
			this.cmSaveAll = new System.Windows.Forms.ToolStripMenuItem();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.propertyGrid = new System.Windows.Forms.PropertyGrid();
			this.toolStrip.SuspendLayout();
			this.menuStrip.SuspendLayout();
			this.statusBar.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.contextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip
			// 
			this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsBtnSStart,
            this.tsBtnSPause,
            this.tsBtnSStop,
            this.toolStripSeparator5,
            this.tsBtnSEnable,
            this.tsBtnSDisable,
            this.toolStripSeparator1,
            this.tsBtnSaveAll,
            this.tsBtnRestoreLastSavedSettings,
            this.toolStripSeparator7,
            this.tsBtnHelp});
			this.toolStrip.Location = new System.Drawing.Point(0, 26);
			this.toolStrip.Name = "toolStrip";
			this.toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.toolStrip.Size = new System.Drawing.Size(1088, 25);
			this.toolStrip.TabIndex = 0;
			this.toolStrip.Text = "toolStrip1";
			// 
			// tsBtnSStart
			// 
			this.tsBtnSStart.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSStart.Enabled = false;
			this.tsBtnSStart.Image = global::PNAdminClient.Properties.Resources.imgSPlay;
			this.tsBtnSStart.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSStart.Name = "tsBtnSStart";
			this.tsBtnSStart.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSStart.Text = "Start Service";
			this.tsBtnSStart.Click += new System.EventHandler(this.ServiceStart);
			// 
			// tsBtnSPause
			// 
			this.tsBtnSPause.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSPause.Enabled = false;
			this.tsBtnSPause.Image = global::PNAdminClient.Properties.Resources.imgSPause;
			this.tsBtnSPause.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSPause.Name = "tsBtnSPause";
			this.tsBtnSPause.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSPause.Text = "Pause Service";
			this.tsBtnSPause.Click += new System.EventHandler(this.ServicePause);
			// 
			// tsBtnSStop
			// 
			this.tsBtnSStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSStop.Enabled = false;
			this.tsBtnSStop.Image = global::PNAdminClient.Properties.Resources.imgSStop;
			this.tsBtnSStop.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSStop.Name = "tsBtnSStop";
			this.tsBtnSStop.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSStop.Text = "Stop Service";
			this.tsBtnSStop.Click += new System.EventHandler(this.ServiceStop);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(6, 25);
			// 
			// tsBtnSEnable
			// 
			this.tsBtnSEnable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSEnable.Enabled = false;
			this.tsBtnSEnable.Image = global::PNAdminClient.Properties.Resources.imgSEnable;
			this.tsBtnSEnable.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSEnable.Name = "tsBtnSEnable";
			this.tsBtnSEnable.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSEnable.Text = "Enable Service";
			this.tsBtnSEnable.Click += new System.EventHandler(this.ServiceEnable);
			// 
			// tsBtnSDisable
			// 
			this.tsBtnSDisable.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSDisable.Enabled = false;
			this.tsBtnSDisable.Image = global::PNAdminClient.Properties.Resources.imgSDisable;
			this.tsBtnSDisable.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSDisable.Name = "tsBtnSDisable";
			this.tsBtnSDisable.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSDisable.Text = "Disable Service";
			this.tsBtnSDisable.Click += new System.EventHandler(this.ServiceDisable);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// tsBtnSaveAll
			// 
			this.tsBtnSaveAll.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnSaveAll.Image = global::PNAdminClient.Properties.Resources.imgSaveAll;
			this.tsBtnSaveAll.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnSaveAll.Name = "tsBtnSaveAll";
			this.tsBtnSaveAll.Size = new System.Drawing.Size(23, 22);
			this.tsBtnSaveAll.Text = "Save All";
			this.tsBtnSaveAll.Click += new System.EventHandler(this.SaveAll);
			// 
			// tsBtnRestoreLastSavedSettings
			// 
			this.tsBtnRestoreLastSavedSettings.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnRestoreLastSavedSettings.Image = global::PNAdminClient.Properties.Resources.imgRestoreSaved;
			this.tsBtnRestoreLastSavedSettings.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnRestoreLastSavedSettings.Name = "tsBtnRestoreLastSavedSettings";
			this.tsBtnRestoreLastSavedSettings.Size = new System.Drawing.Size(23, 22);
			this.tsBtnRestoreLastSavedSettings.Text = "toolStripButton1";
			this.tsBtnRestoreLastSavedSettings.Click += new System.EventHandler(this.RestoreLastSaved);
			// 
			// toolStripSeparator7
			// 
			this.toolStripSeparator7.Name = "toolStripSeparator7";
			this.toolStripSeparator7.Size = new System.Drawing.Size(6, 25);
			// 
			// tsBtnHelp
			// 
			this.tsBtnHelp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.tsBtnHelp.Image = global::PNAdminClient.Properties.Resources.imgHelp;
			this.tsBtnHelp.ImageTransparentColor = System.Drawing.Color.Silver;
			this.tsBtnHelp.Name = "tsBtnHelp";
			this.tsBtnHelp.Size = new System.Drawing.Size(23, 22);
			this.tsBtnHelp.Text = "Help";
			this.tsBtnHelp.Click += new System.EventHandler(this.ShowHelp);
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuAction,
            this.mnuHelp});
			this.menuStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Padding = new System.Windows.Forms.Padding(8, 2, 0, 2);
			this.menuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.menuStrip.Size = new System.Drawing.Size(1088, 26);
			this.menuStrip.TabIndex = 1;
			this.menuStrip.Text = "menuStrip";
			// 
			// mnuFile
			// 
			this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuImport,
            this.mnuExport,
            this.mnuExit});
			this.mnuFile.Name = "mnuFile";
			this.mnuFile.Size = new System.Drawing.Size(40, 22);
			this.mnuFile.Text = "&File";
			this.mnuFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.mnuImport.Name = "mnuImport";
			this.mnuImport.Click += new System.EventHandler(this.ImportSettings);
			this.mnuExport.Name = "mnuExport";
			this.mnuExport.Click += new System.EventHandler(this.ExportSettings);
			// 
			// mnuExit
			// 
			this.mnuExit.Image = global::PNAdminClient.Properties.Resources.imgExit;
			this.mnuExit.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuExit.Name = "mnuExit";
			this.mnuExit.Size = new System.Drawing.Size(114, 22);
			this.mnuExit.Text = "E&xit";
			this.mnuExit.Click += new System.EventHandler(this.ExitApplication);
			// 
			// mnuAction
			// 
			this.mnuAction.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuRestoreFactorySettings,
            this.mnuRestoreLastSavedSettings,
            this.mnuSaveAll,
            this.toolStripSeparator2,
            this.mnuService,
            this.toolStripSeparator3,
            this.mnuLanguage});
			this.mnuAction.Name = "mnuAction";
			this.mnuAction.Size = new System.Drawing.Size(59, 22);
			this.mnuAction.Text = "&Action";
			// 
			// mnuRestoreFactorySettings
			// 
			this.mnuRestoreFactorySettings.Image = global::PNAdminClient.Properties.Resources.imgRestoreFactory;
			this.mnuRestoreFactorySettings.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuRestoreFactorySettings.Name = "mnuRestoreFactorySettings";
			this.mnuRestoreFactorySettings.Size = new System.Drawing.Size(274, 22);
			this.mnuRestoreFactorySettings.Text = "Restore Factory Settings";
			this.mnuRestoreFactorySettings.Click += new System.EventHandler(this.RestoreFactorySettings);
			// 
			// mnuRestoreLastSavedSettings
			// 
			this.mnuRestoreLastSavedSettings.Image = global::PNAdminClient.Properties.Resources.imgRestoreSaved;
			this.mnuRestoreLastSavedSettings.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuRestoreLastSavedSettings.Name = "mnuRestoreLastSavedSettings";
			this.mnuRestoreLastSavedSettings.Size = new System.Drawing.Size(274, 22);
			this.mnuRestoreLastSavedSettings.Text = "Restore Last Saved Settings";
			this.mnuRestoreLastSavedSettings.Click += new System.EventHandler(this.RestoreLastSaved);
			// 
			// mnuSaveAll
			// 
			this.mnuSaveAll.Image = global::PNAdminClient.Properties.Resources.imgSaveAll;
			this.mnuSaveAll.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuSaveAll.Name = "mnuSaveAll";
			this.mnuSaveAll.Size = new System.Drawing.Size(274, 22);
			this.mnuSaveAll.Text = "Save All";
			this.mnuSaveAll.Click += new System.EventHandler(this.SaveAll);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(271, 6);
			// 
			// mnuService
			// 
			this.mnuService.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuServiceStart,
            this.mnuServiceStop,
            this.mnuServicePause,
            this.toolStripSeparator4,
            this.mnuServiceEnable,
            this.mnuServiceDisable});
			this.mnuService.Name = "mnuService";
			this.mnuService.Size = new System.Drawing.Size(274, 22);
			this.mnuService.Text = "Service";
			// 
			// mnuServiceStart
			// 
			this.mnuServiceStart.Enabled = false;
			this.mnuServiceStart.Image = global::PNAdminClient.Properties.Resources.imgSPlay;
			this.mnuServiceStart.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuServiceStart.Name = "mnuServiceStart";
			this.mnuServiceStart.Size = new System.Drawing.Size(152, 22);
			this.mnuServiceStart.Text = "Start";
			this.mnuServiceStart.Click += new System.EventHandler(this.ServiceStart);
			// 
			// mnuServiceStop
			// 
			this.mnuServiceStop.Enabled = false;
			this.mnuServiceStop.Image = global::PNAdminClient.Properties.Resources.imgSStop;
			this.mnuServiceStop.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuServiceStop.Name = "mnuServiceStop";
			this.mnuServiceStop.Size = new System.Drawing.Size(152, 22);
			this.mnuServiceStop.Text = "Stop";
			this.mnuServiceStop.Click += new System.EventHandler(this.ServiceStop);
			// 
			// mnuServicePause
			// 
			this.mnuServicePause.Enabled = false;
			this.mnuServicePause.Image = global::PNAdminClient.Properties.Resources.imgSPause;
			this.mnuServicePause.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuServicePause.Name = "mnuServicePause";
			this.mnuServicePause.Size = new System.Drawing.Size(152, 22);
			this.mnuServicePause.Text = "Pause";
			this.mnuServicePause.Click += new System.EventHandler(this.ServicePause);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(149, 6);
			// 
			// mnuServiceEnable
			// 
			this.mnuServiceEnable.Enabled = false;
			this.mnuServiceEnable.Image = global::PNAdminClient.Properties.Resources.imgSEnable;
			this.mnuServiceEnable.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuServiceEnable.Name = "mnuServiceEnable";
			this.mnuServiceEnable.Size = new System.Drawing.Size(152, 22);
			this.mnuServiceEnable.Text = "Enable";
			this.mnuServiceEnable.Click += new System.EventHandler(this.ServiceEnable);
			// 
			// mnuServiceDisable
			// 
			this.mnuServiceDisable.Enabled = false;
			this.mnuServiceDisable.Image = global::PNAdminClient.Properties.Resources.imgSDisable;
			this.mnuServiceDisable.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuServiceDisable.Name = "mnuServiceDisable";
			this.mnuServiceDisable.Size = new System.Drawing.Size(152, 22);
			this.mnuServiceDisable.Text = "Disable";
			this.mnuServiceDisable.Click += new System.EventHandler(this.ServiceDisable);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(271, 6);
			// 
			// mnuLanguage
			// 
			this.mnuLanguage.Name = "mnuLanguage";
			this.mnuLanguage.Size = new System.Drawing.Size(274, 22);
			this.mnuLanguage.Text = "Language";
			// 
			// mnuHelp
			// 
			this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuHelpBtn,
            this.toolStripSeparator6,
            this.mnuAbout});
			this.mnuHelp.Name = "mnuHelp";
			this.mnuHelp.Size = new System.Drawing.Size(48, 22);
			this.mnuHelp.Text = "&Help";
			this.mnuHelp.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// mnuHelpBtn
			// 
			this.mnuHelpBtn.Image = global::PNAdminClient.Properties.Resources.imgHelp;
			this.mnuHelpBtn.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuHelpBtn.Name = "mnuHelpBtn";
			this.mnuHelpBtn.Size = new System.Drawing.Size(129, 22);
			this.mnuHelpBtn.Text = "Help";
			this.mnuHelpBtn.Click += new System.EventHandler(this.ShowHelp);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(126, 6);
			// 
			// mnuAbout
			// 
			this.mnuAbout.Image = global::PNAdminClient.Properties.Resources.imgInfo;
			this.mnuAbout.ImageTransparentColor = System.Drawing.Color.Silver;
			this.mnuAbout.Name = "mnuAbout";
			this.mnuAbout.Size = new System.Drawing.Size(129, 22);
			this.mnuAbout.Text = "&About";
			this.mnuAbout.Click += new System.EventHandler(this.ShowAbout);
			// 
			// statusBar
			// 
			this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.statusNodeDescription,
			this.statusServerCertificateExpiration,
			this.statusCaCertificateExpiration});
			this.statusBar.Location = new System.Drawing.Point(0, 526);
			this.statusBar.Name = "statusBar";
			this.statusBar.Padding = new System.Windows.Forms.Padding(1, 0, 19, 0);
			this.statusBar.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.statusBar.Size = new System.Drawing.Size(1088, 23);
			this.statusBar.TabIndex = 2;
			this.statusBar.Text = "statusStrip1";
			// 
			// statusNodeDescription
			// 
			this.statusNodeDescription.Name = "statusNodeDescription";
			this.statusNodeDescription.Size = new System.Drawing.Size(117, 18);
			this.statusNodeDescription.Text = "Node Description";
			// 
			// statusServerCertificateExpiration
			// 
			this.statusServerCertificateExpiration.Name = "statusServerCertificateExpiration";
			this.statusServerCertificateExpiration.Size = new System.Drawing.Size(0, 18);
			// 
			// statusCaCertificateExpiration
			// 
			this.statusCaCertificateExpiration.Name = "statusCaCertificateExpiration";
			this.statusCaCertificateExpiration.Size = new System.Drawing.Size(0, 18);
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 51);
			this.splitContainer1.Margin = new System.Windows.Forms.Padding(4);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.treeView);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.propertyGrid);
			this.splitContainer1.Size = new System.Drawing.Size(1088, 475);
			this.splitContainer1.SplitterDistance = 348;
			this.splitContainer1.SplitterWidth = 5;
			this.splitContainer1.TabIndex = 3;
			// 
			// treeView
			// 
			this.treeView.ContextMenuStrip = this.contextMenuStrip;
			this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.treeView.HideSelection = false;
			this.treeView.ImageIndex = 0;
			this.treeView.ImageList = this.imageList;
			this.treeView.Location = new System.Drawing.Point(0, 0);
			this.treeView.Margin = new System.Windows.Forms.Padding(4);
			this.treeView.Name = "treeView";
			this.treeView.SelectedImageIndex = 8;
			this.treeView.Size = new System.Drawing.Size(348, 475);
			this.treeView.TabIndex = 0;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmRestoreFactorySettings,
            this.cmReloadLastSavedSettings,
            this.cmSaveAll});
			this.contextMenuStrip.Name = "contextMenuStrip";
			this.contextMenuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.contextMenuStrip.Size = new System.Drawing.Size(217, 70);
			// 
			// cmRestoreFactorySettings
			// 
			this.cmRestoreFactorySettings.Image = global::PNAdminClient.Properties.Resources.imgRestoreFactory;
			this.cmRestoreFactorySettings.ImageTransparentColor = System.Drawing.Color.Silver;
			this.cmRestoreFactorySettings.Name = "cmRestoreFactorySettings";
			this.cmRestoreFactorySettings.Size = new System.Drawing.Size(216, 22);
			this.cmRestoreFactorySettings.Text = "Restore Factory Settings";
			this.cmRestoreFactorySettings.Click += new System.EventHandler(this.RestoreFactorySettings);
			// 
			// cmReloadLastSavedSettings
			// 
			this.cmReloadLastSavedSettings.Image = global::PNAdminClient.Properties.Resources.imgRestoreSaved;
			this.cmReloadLastSavedSettings.ImageTransparentColor = System.Drawing.Color.Silver;
			this.cmReloadLastSavedSettings.Name = "cmReloadLastSavedSettings";
			this.cmReloadLastSavedSettings.Size = new System.Drawing.Size(216, 22);
			this.cmReloadLastSavedSettings.Text = "Reload Last Saved Settings";
			this.cmReloadLastSavedSettings.Click += new System.EventHandler(this.RestoreLastSaved);
			// 
			// cmSaveAll
			// 
			this.cmSaveAll.Image = global::PNAdminClient.Properties.Resources.imgSaveAll;
			this.cmSaveAll.ImageTransparentColor = System.Drawing.Color.Silver;
			this.cmSaveAll.Name = "cmSaveAll";
			this.cmSaveAll.Size = new System.Drawing.Size(216, 22);
			this.cmSaveAll.Text = "Save All";
			this.cmSaveAll.Click += new System.EventHandler(this.SaveAll);
			// 
			// imageList
			// 
			this.imageList.Images.AddStrip(((System.Drawing.Image)(resources.GetObject("imageList.Images"))));
			this.imageList.TransparentColor = System.Drawing.Color.Teal;
			this.imageList.Images.SetKeyName(0, "1.bmp");
			this.imageList.Images.SetKeyName(1, "2.bmp");
			this.imageList.Images.SetKeyName(2, "3.bmp");
			this.imageList.Images.SetKeyName(3, "4.bmp");
			this.imageList.Images.SetKeyName(4, "5.bmp");
			this.imageList.Images.SetKeyName(5, "6.bmp");
			this.imageList.Images.SetKeyName(6, "7.bmp");
			this.imageList.Images.SetKeyName(7, "8.bmp");
			this.imageList.Images.SetKeyName(8, "9.bmp");
			// 
			// propertyGrid
			// 
			this.propertyGrid.ContextMenuStrip = this.contextMenuStrip;
			this.propertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.propertyGrid.Location = new System.Drawing.Point(0, 0);
			this.propertyGrid.Margin = new System.Windows.Forms.Padding(4);
			this.propertyGrid.Name = "propertyGrid";
			this.propertyGrid.PropertySort = System.Windows.Forms.PropertySort.Categorized;
			this.propertyGrid.Size = new System.Drawing.Size(735, 475);
			this.propertyGrid.TabIndex = 0;
			this.propertyGrid.ToolbarVisible = false;
			this.propertyGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyGrid_PropertyValueChanged);
			// 
			// MainWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1088, 549);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.toolStrip);
			this.Controls.Add(this.menuStrip);
			this.MainMenuStrip = this.menuStrip;
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "MainWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PN Administration Client";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainWindow_FormClosing);
			this.Load += new System.EventHandler(this.MainWindow_Load);
			this.toolStrip.ResumeLayout(false);
			this.toolStrip.PerformLayout();
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			this.statusBar.ResumeLayout(false);
			this.statusBar.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.contextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion Windows Designer generated code

		#endregion Methods
    
	} //End Of Class:MainWindow
} //End Of Namespace:PNAdminClient
