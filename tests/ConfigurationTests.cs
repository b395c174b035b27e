/*
 * Exercises the configuration model on a two-level tree built in memory: General holds LogFile and
 * Mode, and its child Network holds PortSU and ServerIP. The tests cover a file round trip through
 * FileStreamFactory and its refusal of a value that breaks a rule. They also cover the length and
 * file-name rules, the text converters of IpAddr and SelectStringList, and the name-based
 * accessors that reach into the nested node. List items are stored as message keys and shown as
 * their translated texts, so the expected values come from UILangMsg.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Cryptography.FileStreamProvider;
using PNConfiguration;
using PNConfiguration.Rules;
using PNConfiguration.UserTypes;
using SoltaVo.LanguageData;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        private static PNConfig MakeConfig()
        {
            NodeProperty child = new NodeProperty("NODE_NETWORK", "NODE_NETWORK_DESC", 1, EAvailability.True);
            // PortSU takes a LengthRule of 1..65535; for an int this rule checks the value, not
            // its length.
            child.AddProperty(new Property("PortSU", 4005, 4005, new RuleBase[] { new LengthRule(1, 65535) }, "D", "", "C", EReadOnly.False, EAvailability.True));
            child.AddProperty(new Property("ServerIP", new IpAddr("127.0.0.1"), new IpAddr("127.0.0.1"), null, "D", "", "C", EReadOnly.False, EAvailability.True));
            NodeProperty root = new NodeProperty("NODE_GENERAL", "NODE_GENERAL_DESC", 0, EAvailability.True);
            // The fifth constructor argument is the note that GetPropNoteByName returns.
            root.AddProperty(new Property("LogFile", "PNService.log", "PNService.log", new RuleBase[] { new FileNameRule() }, "D", "NOTE", "C", EReadOnly.False, EAvailability.True));
            // Mode's current index is 1 and its default 0; the items are message keys, shown
            // translated.
            root.AddProperty(new Property("Mode", new SelectStringList(1, new[] { "MSG_RULE_LENGTH_FAIL", "MSG_IP_NOT_VALID" }),
                new SelectStringList(0, new[] { "MSG_RULE_LENGTH_FAIL", "MSG_IP_NOT_VALID" }), null, "D", "", "C", EReadOnly.False, EAvailability.True));
            root.AddNode(child);
            PNConfig config = new PNConfig { ServiceConfiguration = new PNServiceConfig() };
            config.ServiceConfiguration.AddNode(root);
            return config;
        }

        [Fact]
        public void FileRoundTripAndRefusalOfInvalidValue()
        {
            // A GUID name keeps runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            PNConfig.Serialize(new FileStreamFactory(path), MakeConfig());
            PNServiceConfig read = PNConfig.Deserialize(new FileStreamFactory(path)).ServiceConfiguration;

            Assert.True(read.GetValueByName("PortSU", out int port));
            Assert.Equal(4005, port);
            Assert.True(read.GetValueByName("ServerIP", out IpAddr ip));
            Assert.Equal("127.0.0.1", ip.IpAddress);
            Assert.True(read.GetValueByName("Mode", out SelectStringList mode));
            Assert.Equal(1, mode.Value);
            // StrValue gives the translated text of item 1, not its key.
            Assert.Equal(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_IP_NOT_VALID), mode.StrValue);

            // 70000 breaks PortSU's 1..65535 rule, so reading the file fails as a whole with the
            // generic message asserted below.
            File.WriteAllText(path, File.ReadAllText(path).Replace(">4005<", ">70000<"));
            Exception ex = Assert.Throws<Exception>(() => PNConfig.Deserialize(new FileStreamFactory(path)));
            Assert.Equal("Cannot read data from configuration file.", ex.Message);
        }

        [Fact]
        public void RulesCheckLengthRangeAndFileNames()
        {
            LengthRule length = new LengthRule(3, 10);
            Assert.True(length.IsValid("abc"));
            // Ints are checked by value: 10 lies in 3..10, while 11 does not.
            Assert.True(length.IsValid(10));
            Assert.False(length.IsValid("ab"));
            // A double is refused even though 3.0 lies within the range.
            Assert.False(length.IsValid(3.0));
            Assert.False(length.IsValid(11));
            // After the failing check the message is formatted with the value 11, then the minimum
            // 3 and maximum 10.
            Assert.Equal(string.Format(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_RULE_LENGTH_FAIL), 11, 3, 10), length.ErrorMessage);

            FileNameRule file = new FileNameRule();
            Assert.True(file.IsValid("a.txt"));
            // A name needs text on both sides of the dot, and null or a path separator is refused.
            Assert.False(file.IsValid(".txt"));
            Assert.False(file.IsValid("a."));
            Assert.False(file.IsValid(null));
            Assert.False(file.IsValid("a/b"));
            Assert.Contains("a/b", file.ErrorMessage);
        }

        [Fact]
        public void IpAddrAndSelectStringListConvertToAndFromText()
        {
            TypeConverter ipConverter = TypeDescriptor.GetConverter(typeof(IpAddr));
            Assert.Equal("10.1.2.3", ((IpAddr)ipConverter.ConvertFrom("10.1.2.3")).IpAddress);
            Assert.Equal("10.1.2.3", ipConverter.ConvertTo(new IpAddr("10.1.2.3"), typeof(string)));
            // 300 is out of range for an octet, so the constructor throws.
            Assert.Throws<ArgumentException>(() => new IpAddr("10.1.2.300"));

            // Made with keys only, so Value is 0; lzValuesList holds the translated texts.
            SelectStringList list = new SelectStringList { valuesList = new[] { "MSG_RULE_LENGTH_FAIL", "MSG_IP_NOT_VALID" } };
            TypeConverter listConverter = TypeDescriptor.GetConverter(typeof(SelectStringList));
            Assert.Equal(0, listConverter.ConvertTo(list, typeof(int)));
            Assert.Equal(list.lzValuesList[0], listConverter.ConvertTo(list, typeof(string)));
            // StrValue selects by translated text, so this sets Value to 1.
            list.StrValue = list.lzValuesList[1];
            Assert.Equal(1, list.Value);
            Assert.Throws<ArgumentException>(() => list.StrValue = "no such item");
            // Only indexes 0 and 1 exist, so 2 throws, as does unknown text.
            Assert.Throws<ArgumentException>(() => list.Value = 2);

            // The grid's pick list and its choice go through the property's current value.
            var holder = new { Mode = list };
            // An anonymous holder supplies a real PropertyDescriptor for the converter's context.
            ITypeDescriptorContext context = new Context(holder, TypeDescriptor.GetProperties(holder)["Mode"]);
            Assert.Equal(list.lzValuesList, listConverter.GetStandardValues(context).Cast<string>());
            // Converting from text gives a new list at index 0 and leaves the holder's list at 1.
            SelectStringList chosen = (SelectStringList)listConverter.ConvertFrom(context, null, list.lzValuesList[0]);
            Assert.Equal(0, chosen.Value);
            Assert.Equal(1, list.Value);

            // A list made with its index shows and takes the translated texts too.
            SelectStringList made = new SelectStringList(1, new[] { "MSG_RULE_LENGTH_FAIL", "MSG_IP_NOT_VALID" });
            Assert.Equal(UILangMsg.Instance().GetMsg(SupportedMsg.MSG_IP_NOT_VALID), made.ToString());
            made.StrValue = UILangMsg.Instance().GetMsg(SupportedMsg.MSG_RULE_LENGTH_FAIL);
            Assert.Equal(0, made.Value);
        }

        [Fact]
        public void NameBasedGetAndSetReachNestedNodesAndKeepRules()
        {
            PNServiceConfig config = MakeConfig().ServiceConfiguration;
            Assert.True(config.SetValueByName("PortSU", 4010));
            Assert.True(config.GetValueByName("PortSU", out int port));
            Assert.Equal(4010, port);
            // 0 is below the rule's minimum, so the set fails and 4010 stays.
            Assert.False(config.SetValueByName("PortSU", 0));
            Assert.True(config.GetValueByName("PortSU", out port));
            Assert.Equal(4010, port);

            // A string is accepted for an IpAddr property, and it is read back as a string too.
            Assert.True(config.SetValueByName("ServerIP", "10.0.0.9"));
            Assert.True(config.GetValueByName("ServerIP", out string ip));
            Assert.Equal("10.0.0.9", ip);
            // A list property reads as its index.
            Assert.True(config.GetValueByName("Mode", out int mode));
            Assert.Equal(1, mode);
            Assert.True(config.GetValueTypeByName("Mode", out Type type));
            Assert.Equal(typeof(SelectStringList), type);
            Assert.True(config.GetPropNoteByName("LogFile", out string note));
            Assert.Equal("NOTE", note);
            Assert.False(config.GetValueByName("Missing", out int missing));
            // All four names from both nodes, in this order.
            Assert.Equal(new[] { "LogFile", "Mode", "PortSU", "ServerIP" }, config.GetProperties());
        }

        /// <summary>
        /// Only Instance and PropertyDescriptor carry data; the other members return null or do
        /// nothing.
        /// </summary>
        private sealed class Context : ITypeDescriptorContext
        {
            public Context(object instance, PropertyDescriptor descriptor) { Instance = instance; PropertyDescriptor = descriptor; }
            public IContainer Container => null;
            public object Instance { get; }
            public PropertyDescriptor PropertyDescriptor { get; }
            public object GetService(Type serviceType) => null;
            public void OnComponentChanged() { }
            public bool OnComponentChanging() => true;
        }
    }
}
