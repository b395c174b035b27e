using Cryptography.FileStreamProvider;
using PNConfiguration.Rules;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using PNConfiguration.UserTypes;

namespace PNConfiguration
{
    // Need to override the default encoding 
    public class StringWriterWithEncoding : StringWriter
    {
        private Encoding encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }

    /// <summary>
    /// Root of the XML document; it wraps the service configuration tree.
    /// </summary>
    [XmlRoot("PNConfiguration")]
    public class PNConfig
    {
        [XmlElement("PNServiceConfiguration")]
        public PNServiceConfig ServiceConfiguration;

        // Who holds the configuration; set by the program, never written to the file.
        [XmlIgnore]
        public string ApplicationName;
        [XmlIgnore]
        public string LoggerName;
        [XmlIgnore]
        public bool AlwaysDownOK;

        private static PNConfig mInstance;

        /// <summary>
        /// The program's one configuration object, created on first use.
        /// </summary>
        public static PNConfig Instance()
        {
            if (mInstance == null)
            {
                mInstance = new PNConfig();
            }
            return mInstance;
        }

        /// <summary>
        /// Validates the whole tree before anything is written, so an invalid configuration never
        /// reaches the stream. Every failure is logged with its inner messages and rethrown as one
        /// generic Exception.
        /// </summary>
        public static void Serialize(AbstractFileStreamFactory streamFactory, PNConfig objToSer)
        {
            StringWriter tmpWriter = null;
            Stream tmpWriterStream = null;
            try
            {
                string errorMessage = String.Empty;
                if (!objToSer.ServiceConfiguration.IsValid(true, out errorMessage))
                {
                    throw new Exception(errorMessage);
                }

                // Get serializer for predefined types. 
                XmlSerializer ser = new XmlSerializer(typeof(PNConfig), new Type[] { typeof(IpAddr), typeof(SelectStringList) ,typeof(LengthRule),typeof(FileNameRule) });

                // Serialize data to memory
                tmpWriter = new StringWriterWithEncoding(Encoding.UTF8);
                ser.Serialize(tmpWriter, objToSer);

                // Get byte[] from memory buffer.
                byte[] data = tmpWriter.Encoding.GetBytes(tmpWriter.ToString());

                // Write data from memory stream to file stream.  
                tmpWriterStream = streamFactory.CreateWriteStream();
                tmpWriterStream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Logger.LogError("(Serialize) " + Logger.JoinInnerExceptions(ex));
                throw new Exception("Cannot write data to configuration file.");
            }
            finally
            {
                if (tmpWriterStream != null)
                {
                    tmpWriterStream.Close();
                }

                if (tmpWriter != null)
                {
                    tmpWriter.Close();
                }
            }
        }

        /// <summary>
        /// Validates after reading, so a file that parses but breaks a rule is rejected. All errors
        /// become one generic Exception and the stream is always closed.
        /// </summary>
        public static PNConfig Deserialize(AbstractFileStreamFactory streamFactory)
        {
            Stream tmpReader = null;
            try
            {
                // Create customized serializer capable o deserializing inputs. 
                XmlSerializer serializer = new XmlSerializer(typeof(PNConfig),
                    new Type[] { typeof(IpAddr), typeof(SelectStringList), typeof(LengthRule), typeof(FileNameRule) });

                tmpReader = streamFactory.CreateReadStream();
                PNConfig objToRet = (PNConfig)serializer.Deserialize(tmpReader);

                string errorMessage = String.Empty;
                if (!objToRet.ServiceConfiguration.IsValid(true, out errorMessage))
                {
                    throw new Exception(errorMessage);
                }

                return objToRet;
            }
            catch (Exception ex)
            {
                Logger.LogError("(Deserialize) " + Logger.JoinInnerExceptions(ex));
                throw new Exception("Cannot read data from configuration file.");
            }
            finally
            {
                if (tmpReader != null)
                {
                    tmpReader.Close();
                }
            }
        }
    }
}
