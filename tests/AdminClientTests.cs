/*
 * Loads a small hand-written settings file into the admin window and checks that only available
 * items reach the screen. The Service node has a child node and three available properties plus a
 * Hidden one whose availability is False, and the Old node is unavailable too. So the tree should
 * show two top nodes with one child under the first, and the grid should show the first node's
 * three available properties. The window is pointed at the temp file before Show, because Show
 * triggers the load, and a Boxes helper answers any box raised meanwhile.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Cryptography.FileStreamProvider;
using PNAdminClient;
using PNConfiguration;
using Xunit;

namespace Tests
{
    public class AdminClientTests
    {
        /// <summary>
        /// A two-level layout: Service holds four properties and the Logging node; Network and Old
        /// are top-level, and Old is unavailable.
        /// </summary>
        private const string Settings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<PNConfiguration xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <PNServiceConfiguration>
    <node Name=""Service"" Description=""ServiceDesc"" IconIndex=""0"" availability=""True"">
      <prop name=""ServiceName"" category=""General"" readOnly=""True"" availability=""True""><value xsi:type=""xsd:string"">PNService</value></prop>
      <prop name=""Hidden"" category=""General"" readOnly=""False"" availability=""False""><value xsi:type=""xsd:int"">1</value></prop>
      <prop name=""MaxLogSize"" category=""Log"" readOnly=""False"" availability=""True""><value xsi:type=""xsd:int"">1024</value></prop>
      <prop name=""MaxSizeRollBackups"" category=""Log"" readOnly=""False"" availability=""True""><value xsi:type=""xsd:int"">5</value></prop>
      <node Name=""Logging"" Description=""LoggingDesc"" IconIndex=""1"" availability=""True"" />
    </node>
    <node Name=""Network"" Description=""NetworkDesc"" IconIndex=""2"" availability=""True"" />
    <node Name=""Old"" Description=""OldDesc"" IconIndex=""3"" availability=""False"" />
  </PNServiceConfiguration>
</PNConfiguration>";

        /// <summary>
        /// Reads a private field declared on MainWindow.
        /// </summary>
        private static object Field(MainWindow window, string name)
        {
            return typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        [Fact]
        public void LoadFillsTreeWithAvailableNodesAndGridWithFirstNodesProperties()
        {
            // A temp file of the test's own, deleted once the window is disposed.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Settings);
            using (MainWindow window = new MainWindow())
            {
                // The window reads the file its constructor names; here a file of the test's own.
                typeof(MainWindow).GetField("mSaveLoadFileStream", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(window, new FileStreamFactory(file));
                // A failed load would show a modal box; it is closed so that the test fails instead.
                using (new Boxes(window))
                {
                    // Boxes is disposed right after Show, so only boxes raised during the load are
                    // answered.
                    window.Show();
                }

                TreeView tree = (TreeView)Field(window, "treeView");
                // Old is left out because its availability is False.
                Assert.Equal(2, tree.Nodes.Count);
                Assert.Single(tree.Nodes[0].Nodes);
                Assert.Same(tree.Nodes[0], tree.SelectedNode);

                CustomProperties shown = (CustomProperties)((PropertyGrid)Field(window, "propertyGrid")).SelectedObject;
                List<string> names = new List<string>();
                foreach (Property property in shown)
                {
                    names.Add(property.Name);
                }
                // Hidden is left out because its availability is False; the order follows the
                // file.
                Assert.Equal(new[] { "ServiceName", "MaxLogSize", "MaxSizeRollBackups" }, names);
                // Closed before the using disposes the window.
                window.Close();
            }
            File.Delete(file);
        }
    }
}
