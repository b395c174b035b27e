/*
 * Checks the shipped PNConfig.xml against the service's parameter list and the message texts. One
 * test pulls the parameter names out of the service's source with a regex and requires each to be
 * a property of the file, with no extra properties. The other collects every name, description,
 * category and select-list value from the configuration tree and requires each to have a text in
 * the message lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Cryptography.FileStreamProvider;
using PNConfiguration;
using PNConfiguration.UserTypes;
using SoltaVo.LanguageData;
using Xunit;

namespace Tests
{
    public class SettingsFileTests
    {
        static PNConfig Shipped()
        {
            return PNConfig.Deserialize(new FileStreamFactory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PNConfig.xml")));
        }

        [Fact]
        public void ShippedFileHoldsEveryServiceParameter()
        {
            // The source path is relative to the test output folder, so the test depends on the
            // repository layout.
            string src = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../CalveDex/src/EvrerixOpt.cs"));
            // The lazy group with Singleline captures everything between the array's opening brace
            // and its first closing brace, across lines.
            string rows = Regex.Match(src, @"m_caParamsRows = new String\[\]\{(.*?)\};", RegexOptions.Singleline).Groups[1].Value;
            MatchCollection names = Regex.Matches(rows, "\"(\\w+)\"");
            Assert.Equal(33, names.Count);
            PNServiceConfig cfg = Shipped().ServiceConfiguration;
            foreach (Match name in names)
            {
                Assert.True(cfg.ContainsProperty(name.Groups[1].Value), name.Groups[1].Value);
            }
            // Each of the 33 names was found and the file holds exactly 33 properties, so it has
            // no property beyond the list.
            Assert.Equal(33, cfg.GetProperties().Count);
        }

        [Fact]
        public void EveryKeyTheFileShowsHasAText()
        {
            List<string> keys = new List<string>();
            Collect(Shipped().ServiceConfiguration.Nodes, keys);
            // Keys repeated across nodes are counted once here, but each occurrence is still
            // checked below.
            Assert.Equal(89, new HashSet<string>(keys).Count);
            foreach (string key in keys)
            {
                Assert.True(UILangMsg.Instance().GetMsg(key) != "!!MESSAGE_ERROR!!", key);
            }
        }

        /// <summary>
        /// Walks the tree depth-first by recursion, gathering each node's name and description,
        /// then each property's name, description and category.
        /// </summary>
        static void Collect(NodeProperty[] nodes, List<string> keys)
        {
            foreach (NodeProperty node in nodes)
            {
                keys.Add(node.Name);
                keys.Add(node.Description);
                foreach (Property prop in node.Properties)
                {
                    keys.AddRange(new[] { prop.Name, prop.Description, prop.Category });
                    // Only select-list values are looked up as keys; other property values are
                    // not.
                    if (prop.Value is SelectStringList)
                    {
                        keys.AddRange(((SelectStringList)prop.Value).valuesList);
                    }
                }
                Collect(node.Nodes, keys);
            }
        }
    }
}
