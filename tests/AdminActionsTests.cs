/*
 * Drives the admin window through its private fields and menu items by reflection, while Boxes
 * answers each modal box or file dialog on a timer and records what the boxes said. xUnit builds a
 * new instance for each test, so the constructor and Dispose run around every test. Each test gets
 * its own temporary copy of PNConfig.xml in which the int 3000 is rewritten to 3100. This keeps
 * three values apart: the factory default (3000), the saved file (3100) and a test's unsaved edit
 * (3200). The copy is wired into the window before Show, and Boxes exists before Show, so the
 * window's load reads the copy and any box the load raises is answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Cryptography.FileStreamProvider;
using Microsoft.Win32;
using PNAdminClient;
using PNConfiguration;
using PNConfiguration.UserTypes;
using SoltaVo.LanguageData;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Answers every box or file dialog a window opens (Mono's forms) and keeps the box texts.
    /// </summary>
    internal sealed class Boxes : IDisposable
    {
        /// <summary>
        /// Message text of each answered form, in the order answered; a form with no msgbox_text
        /// field is recorded by its type name, which is how the About test sees "AboutBox".
        /// </summary>
        public readonly List<string> Texts = new List<string>();
        /// <summary>
        /// DialogResult handed to every answered form; Yes unless a test switches it, as the
        /// closing test does with Cancel and then No.
        /// </summary>
        public DialogResult Answer = DialogResult.Yes;
        /// <summary>
        /// Typed into every file dialog before its open/save button is pressed, so a test sets it
        /// before clicking Import or Export.
        /// </summary>
        public string FileName;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread whenever messages are pumped,
        /// including inside a modal dialog's own loop, which is what lets it answer a box while the
        /// test is blocked in a click.
        /// </summary>
        private readonly Timer timer = new Timer();

        /// <summary>
        /// Walks from the runtime type up through its base types because GetField with NonPublic
        /// only finds private fields declared on the type it is asked; returns null when no type in
        /// the chain declares the field.
        /// </summary>
        public static object Field(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(owner);
                }
            }
            return null;
        }

        public Boxes(Form window)
        {
            // Forms already answered, so a box that is still open on a later tick is not answered
            // again or recorded twice.
            HashSet<Form> answered = new HashSet<Form>();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                // Snapshots OpenForms with ToList because answering a form can close it and change
                // the collection; the tested window itself is never answered.
                foreach (Form form in Application.OpenForms.OfType<Form>().Where(f => f != window && f.Visible && !answered.Contains(f)).ToList())
                {
                    // In Mono's forms a file dialog runs inside a form whose private owner field
                    // holds the FileDialog.
                    FileDialog dialog = Field(form, "owner") as FileDialog;
                    if (dialog != null)
                    {
                        ((ComboBox)Field(dialog, "fileNameComboBox")).Text = FileName;
                        ((Button)Field(dialog, "openSaveButton")).PerformClick();
                        // File dialogs are neither recorded nor marked answered, so one still open
                        // on the next tick is filled and clicked again.
                        continue;
                    }
                    answered.Add(form);
                    Texts.Add((string)Field(form, "msgbox_text") ?? form.GetType().Name);
                    // Setting DialogResult closes the modal form and returns this value from its
                    // ShowDialog.
                    form.DialogResult = Answer;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            // Boxes that open after this are left unanswered.
            timer.Dispose();
        }
    }

    public class AdminActionsTests : IDisposable
    {
        /// <summary>
        /// A fresh empty temp file per test, deleted in Dispose.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        /// <summary>
        /// Built before the constructor body runs, so the stream factory it starts with is replaced
        /// by Set below.
        /// </summary>
        private readonly MainWindow window = new MainWindow();
        private readonly Boxes boxes;

        public AdminActionsTests()
        {
            // Replace acts on every matching element, so each int 3000 in the copy becomes 3100.
            File.WriteAllText(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNConfig.xml"))
                .Replace("<value xsi:type=\"xsd:int\">3000</value>", "<value xsi:type=\"xsd:int\">3100</value>"));
            // Done before Show so the load reads the temp copy and Save All writes back to it.
            Set("mSaveLoadFileStream", new FileStreamFactory(file));
            // The import and export dialogs start in this folder, and the import backs up into it.
            Directory.CreateDirectory(MainWindow.EXPORTPATH);
            // Before Show, so a box raised by the load is answered instead of blocking the test.
            boxes = new Boxes(window);
            window.Show();
        }

        public void Dispose()
        {
            // Clears the unsaved-changes flag so that disposing the window after an edit does not
            // take the path ClosingWithUnsavedChangesAsksAndCancelKeepsTheWindow tests; Boxes is
            // disposed after the window, so a box raised during disposal is still answered.
            Set("mCanSave", false);
            window.Dispose();
            boxes.Dispose();
            File.Delete(file);
        }

        private object Field(string name)
        {
            return Boxes.Field(window, name);
        }

        /// <summary>
        /// Looks only at fields declared on MainWindow itself, unlike Field, which also searches
        /// base types.
        /// </summary>
        private void Set(string name, object value)
        {
            typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, value);
        }

        /// <summary>
        /// PerformClick runs the item's Click handlers synchronously; any box they open is answered
        /// by the Boxes timer.
        /// </summary>
        private void Click(string item)
        {
            ((ToolStripItem)Field(item)).PerformClick();
        }

        private static string Msg(SupportedMsgAdmin key)
        {
            return UILangMsg.Instance().GetMsg(key);
        }

        /// <summary>
        /// Climbs from the selected row to the root, then looks two levels down (categories, then
        /// their property rows); First throws when no property row has this name.
        /// </summary>
        private GridItem Row(string name)
        {
            GridItem root = ((PropertyGrid)Field("propertyGrid")).SelectedGridItem;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            return root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>()).First(r => r.PropertyDescriptor.Name == name);
        }

        /// <summary>
        /// What the grid does with the text typed into a row: null when taken, else the error it shows.
        /// </summary>
        private string Edit(string name, string text)
        {
            // The second slot receives the out error text that the grid entry's SetValue writes
            // back through reflection.
            object[] args = { text, null };
            GridItem row = Row(name);
            row.GetType().GetMethod("SetValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(row, args);
            return (string)args[1];
        }

        /// <summary>
        /// Selecting a tree node makes the grid show that node's properties; node 1 holds the
        /// authentication server rows used below.
        /// </summary>
        private void ShowNode(int index)
        {
            TreeView tree = (TreeView)Field("treeView");
            tree.SelectedNode = tree.Nodes[index];
        }

        [Fact]
        public void EditTakesValidValuesAndListItemsAndEnablesSaveAll()
        {
            // Node 0 is the node selected after loading, so its rows are reachable without
            // ShowNode.
            Assert.Null(Edit("PortSU", "5005"));
            Assert.Null(Edit("ServiceMode", UILangMsg.Instance().GetMsg("ITEM_MANUAL")));

            Assert.Equal(5005, Row("PortSU").Value);
            // The translated "manual" item is index 0 of the list.
            Assert.Equal(0, ((SelectStringList)Row("ServiceMode").Value).Value);
            // These edits are expected to enable Save All, set the unsaved-changes flag and mark
            // that a restart is needed.
            Assert.True(((ToolStripItem)Field("tsBtnSaveAll")).Enabled && (bool)Field("mCanSave") && (bool)Field("ChangesReqRestart"));
        }

        [Fact]
        public void InvalidValueIsRefusedWithTheRulesMessage()
        {
            ShowNode(1);
            // 999 is out of range for an IP octet; the error ends with the rule message formatted
            // with the typed text and "IPAddress".
            string error = Edit("AuthenticationServerIP", "999.1.1.1");
            // 70000 is past the port range; its error is not checked, only that the file's 5055
            // stays.
            Edit("AuthenticationServerPort", "70000");

            Assert.EndsWith(string.Format(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_IP_NOT_VALID), "999.1.1.1", "IPAddress"), error);
            Assert.Equal("127.0.0.1", Row("AuthenticationServerIP").Value.ToString());
            Assert.Equal(5055, Row("AuthenticationServerPort").Value);
            // Refused edits leave the window with nothing to save.
            Assert.False((bool)Field("mCanSave"));
        }

        [Fact]
        public void SaveAllWritesTheFileAndWarnsOfTheRestart()
        {
            Edit("ServiceMode", UILangMsg.Instance().GetMsg("ITEM_MANUAL"));
            // Boxes answers Yes to the save question; the restart warning follows because
            // ServiceMode needs a restart.
            Click("mnuSaveAll");

            // The list is written as its index, 0 for manual.
            Assert.Contains("<value>0</value>", File.ReadAllText(file));
            Assert.Equal(new[] { Msg(SupportedMsgAdmin.MSG_CONFIG_UPDATE_SERVICE_SETTINGS_QUESTION), Msg(SupportedMsgAdmin.MSG_CONFIG_SERVICE_RESTART_REQUIRED) }, boxes.Texts);
            // After a save there is nothing left to save, so the context-menu item is disabled.
            Assert.False(((ToolStripItem)Field("cmSaveAll")).Enabled);
        }

        [Fact]
        public void RestoreLastSavedShowsTheFilesValues()
        {
            Edit("PortWatcher", "3200");
            // 3200 is discarded and the file's 3100 comes back; the status bar returns to the
            // service node's description.
            Click("cmReloadLastSavedSettings");

            Assert.Equal(3100, Row("PortWatcher").Value);
            Assert.Equal(UILangMsg.Instance().GetMsg("NODE_SERVICE_DESCRIPTION"), ((ToolStripItem)Field("statusNodeDescription")).Text);
        }

        [Fact]
        public void RestoreFactoryShowsTheDefaultsAndLeavesTheFile()
        {
            Click("mnuRestoreFactorySettings");

            // 3000 is the default the file had before the constructor changed it.
            Assert.Equal(3000, Row("PortWatcher").Value);
            Assert.Contains("3100", File.ReadAllText(file));
            // The defaults are only shown, not written, so the file keeps 3100 and the window has
            // changes to save.
            Assert.True((bool)Field("mCanSave"));
        }

        [Fact]
        public void ExportWritesTheSettingsAndImportShowsThem()
        {
            // The import first backs up the installed settings file.
            bool installed = File.Exists(MainWindow.CONFIG_FILE_PATH);
            if (!installed)
            {
                // When no installed settings file exists, the temp copy stands in for it while the
                // test runs and is removed afterwards.
                File.Copy(file, MainWindow.CONFIG_FILE_PATH);
            }
            // Export and import both use this name through the file dialog.
            boxes.FileName = file + ".export.xml";
            Click("mnuExport");
            string exported = File.ReadAllText(boxes.FileName);
            // 3100 becomes 3300 so a grid showing 3300 can only come from the import.
            File.WriteAllText(boxes.FileName, exported.Replace("3100", "3300"));
            Click("mnuImport");
            // Cleanup runs before the asserts so a failing assert leaves no files behind.
            if (!installed)
            {
                File.Delete(MainWindow.CONFIG_FILE_PATH);
            }
            File.Delete(boxes.FileName);

            Assert.Contains("<value xsi:type=\"xsd:int\">3100</value>", exported);
            // Only the import asks a question; the export raises no box other than its file
            // dialog, which is not recorded.
            Assert.Equal(new[] { Msg(SupportedMsgAdmin.MSG_CONFIG_IMPORT_SETTINGS_QUESTION) }, boxes.Texts);
            Assert.Equal(3300, Row("PortWatcher").Value);
            Assert.True((bool)Field("mCanSave"));
        }

        [Fact]
        public void FailedImportShowsTheSavedSettingsAgain()
        {
            Edit("PortWatcher", "3200");
            boxes.FileName = file + ".broken.xml";
            // Unclosed XML, so reading it fails.
            File.WriteAllText(boxes.FileName, "<PNConfiguration><broken");
            Click("mnuImport");
            File.Delete(boxes.FileName);

            Assert.Equal(Msg(SupportedMsgAdmin.MSG_CONFIG_IMPORT_FAIL), boxes.Texts.Last());
            // After the failed import the grid shows the saved 3100, not the unsaved 3200.
            Assert.Equal(3100, Row("PortWatcher").Value);
        }

        [Fact]
        public void LanguageIsStoredForTheUserAndLabelsRedrawn()
        {
            // The first item of the language menu; its Tag holds the culture name stored on
            // selection.
            ToolStripMenuItem language = (ToolStripMenuItem)((ToolStripMenuItem)Field("mnuLanguage")).DropDownItems[0];
            ((ToolStripItem)Field("mnuImport")).Text = string.Empty;
            language.PerformClick();

            // The choice is written under this user's registry key as the value Language.
            Assert.Equal(language.Tag, Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Pritatro\Presence Notifier\PNAdminClient", "Language", null));
            Assert.True(language.Checked);
            Assert.Equal(Msg(SupportedMsgAdmin.MNU_IMPORT), ((ToolStripItem)Field("mnuImport")).Text);
            // The next window starts in the stored language.
            UILangMsg.Instance().UIMsgCultureInfo = "de-DE";
            new MainWindow().Dispose();
            Assert.Equal(language.Tag, UILangMsg.Instance().UIMsgCultureInfo);
        }

        [Fact]
        public void AboutOpensTheAboutBox()
        {
            // The About box has no msgbox_text field, so Boxes records its type name.
            Click("mnuAbout");

            Assert.Equal(new[] { "AboutBox" }, boxes.Texts);
        }

        [Fact]
        public void ClosingWithUnsavedChangesAsksAndCancelKeepsTheWindow()
        {
            Edit("PortWatcher", "3200");
            boxes.Answer = DialogResult.Cancel;
            // Cancel on the unsaved-changes question keeps the window open.
            Click("mnuExit");
            Assert.True(window.Visible);
            boxes.Answer = DialogResult.No;
            // No closes without saving, so the file still holds 3100.
            Click("mnuExit");

            Assert.False(window.Visible);
            Assert.Equal(Msg(SupportedMsgAdmin.MSG_CONFIG_UPDATE_SERVICE_SETTINGS_ONQUIT_QUESTION), boxes.Texts.Last());
            Assert.Contains("3100", File.ReadAllText(file));
        }

        [Fact]
        public void ServiceGoneAfterItsKeyWasFoundShowsTheErrorAndDisablesStart()
        {
            // The service object whose state drives the service buttons.
            CServiceControl service = (CServiceControl)Field("mServObj");
            // The service key was found, then the service was removed.
            typeof(CServiceControl).GetField("mServiceExist", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);
            // The Start handler is invoked directly, with the null sender and empty arguments a
            // click would otherwise supply.
            typeof(MainWindow).GetMethod("ServiceStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, EventArgs.Empty });

            Assert.Equal(new[] { Msg(SupportedMsgAdmin.MSG_SERVICE_CANNOT_START) }, boxes.Texts);
            // After the failed start the object reports no installed service, and the start button
            // is disabled.
            Assert.False(service.IsServerInstalled());
            Assert.False(((ToolStripItem)Field("tsBtnSStart")).Enabled);
        }

        [Fact]
        public void ServiceButtonsStayDisabledWithoutAServiceAndShowTheirOwnError()
        {
            // Toolbar and menu items for the five service actions, all forced on so the test shows
            // they get turned off.
            string[] buttons = { "tsBtnSStart", "tsBtnSStop", "tsBtnSPause", "tsBtnSEnable", "tsBtnSDisable", "mnuServiceStart", "mnuServiceStop", "mnuServicePause", "mnuServiceEnable", "mnuServiceDisable" };
            foreach (string button in buttons)
            {
                ((ToolStripItem)Field(button)).Enabled = true;
            }
            ((CServiceControl)Field("mServObj")).StatusRefresh();
            foreach (string handler in new[] { "ServiceStart", "ServiceStop", "ServicePause", "ServiceEnable", "ServiceDisable" })
            {
                typeof(MainWindow).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, EventArgs.Empty });
            }

            Assert.DoesNotContain(buttons, b => ((ToolStripItem)Field(b)).Enabled);
            // Enable and Disable share one message, so five handlers give five boxes in handler
            // order.
            Assert.Equal(new[] { SupportedMsgAdmin.MSG_SERVICE_CANNOT_START, SupportedMsgAdmin.MSG_SERVICE_CANNOT_STOP, SupportedMsgAdmin.MSG_SERVICE_CANNOT_PAUSE,
                SupportedMsgAdmin.MSG_SERVICE_CANNOT_CHANGE_STARTUP, SupportedMsgAdmin.MSG_SERVICE_CANNOT_CHANGE_STARTUP }.Select(Msg), boxes.Texts);
        }
    }
}
