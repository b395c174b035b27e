using System;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace CalveDex
{
    /// <summary>
    /// Communication protocol between ARS and SU most of the logic is in the ACRS
    /// </summary>
    internal sealed class EvrerixARS
    {
        /// <summary>
        /// Private constructor, so no instance can exist; every member is static and reached
        /// through the type name.
        /// </summary>
        private EvrerixARS() { } // can not create static class

        // message fields
        public const int m_cnHeaderARS = 2;		// ARS already removed 2 bytes header
        public const int m_cnLenSUID = 8;

        // message header mask
        public const byte m_cbCmdMask = 0x0f;

        // message commands
        public const byte m_cbDevRegCmd = 0x00;		// Device registration
        public const byte m_cbDevDeregCmd = 0x01;		// Device Deregistration
        public const byte m_cbNameResCmd = 0x02;		// Name resolution
        public const byte m_cbAdrResCmd = 0x03;		// Address resolution
        public const byte m_cbQueryCmd = 0x04;		// Query
        public const byte m_cbUserRegCmd = 0x05;		// User Registration;
        public const byte m_cbUserDeregCmd = 0x06;		// User Deregistration
        public const byte m_cbUserAckCmd = 0x07;		// Acknowledge to User Registration or User Deregistration
        public const byte m_cbKeepAliveCmd = 0x08;		// Keep Alive message
        public const byte m_cbAckCmd = 0x0f;		// General Acknowledgment

        // message commands as received
        public const byte m_cbDevReg = 0x70;		// Device registration
        /// <summary>
        /// An Ex form is the plain form with the extension bit 0x80 added: 0x70 | 0x80 = 0xf0.
        /// </summary>
        public const byte m_cbDevRegEx = 0xf0;		// Device registration Ex
        public const byte m_cbUserReg = 0x75;		// User registration
        public const byte m_cbUserRegEx = 0xf5;		// User registration Ex
        public const byte m_cbDevDereg = 0x31;		// Device Deregistration
        public const byte m_cbUserDereg = 0x76;		// User Deregistration
        public const byte m_cbUserDeregNoAck = 0x36;	// User Deregistration without successfull ack
        public const byte m_cbQuery = 0x74;		// Query
        public const byte m_cbExtendedAck = 0xbf;		// Extended Acknowledgment
        public const byte m_cbSimpleAck = 0x3f;		// Simple Acknowledgment
        // message codes
        //-----Simple Acknowledgment
        public const byte m_cbRegAckOk = 0xbf;		// Successful REGISTRATION Ack
        public const byte m_cbRegAckErr = 0xff;		// Unsuccessful REGISTRATION Ack
        public const byte m_cbQueryAck = 0x3f;		// Successful QUERY Ack
        //-----Extended Acknowledgment
        public const byte m_cbUserAckOk = 0xb7;		// Successful USER REGISTRATION/DEREGISTRATION Ack
        public const byte m_cbUserAckErr = 0xf7;		// Unsuccessful USER REGISTRATION/DEREGISTRATION Ack
        public const byte m_cbDeregAck = 0x37;		// Successful DEREGISTRATION Acknowledgment

        public const byte m_cbKeepAliveMsg = 0x78;		// Keep Alive message
        public const byte m_cbKeepAliveAck = 0x3f;		// Keep Alive Ack

        // message additonal bits
        public const byte m_cbExtension = 0x80;		// Message Type Extension bit

        // fixed field content
        public const byte m_cbDevInvalid = 0x00;		// Device Not Valid value
        public const byte m_cbUserInvalid = 0x01;		// User Not Valid value

        // optional bits as megabit prefix
        public const byte m_cbEventMask = 0x60;		// Event Type mask
        public const byte m_cbEncMask = 0x1f;		// Encryption Mode mask
        public const byte m_cbRegMask = 0x7f;		// Registration Event/Encryption mask
        public const byte m_cbLegacyEvent = 0x00;		// Legacy Event type
        public const byte m_cbInitialEvent = 0x20;		// Initial Event type
        public const byte m_cbRefreshEvent = 0x40;		// Refresh Event type

        // length of appended RSSI report
        private const int m_rssiReportLength = 25;

        // outbound UDP socket - used when RNI
        private static UdpClient m_oUdpClient;

        /// <summary>
        /// Close RNI socket.
        /// </summary>
        public static void CloseConnection()
        {
            // Does nothing when no socket is open.
            if (null != m_oUdpClient)
            {
                m_oUdpClient.Close();
                // Clearing the field is what makes SendData open a fresh socket next time.
                m_oUdpClient = null;
            } // if
        } // CloseConnection
        /// <summary>
        /// Return string representing name of message type. Masked command field used.
        /// </summary>
        public static string GetMessageName(byte bCmd)
        {
            // Only the low nibble is used. So 0x70 and 0xf0 both give "Device Registration", and
            // the acknowledgment bytes 0xbf, 0xff and 0x3f all give "General Acknowledgment".
            switch (bCmd & m_cbCmdMask)
            {
                case m_cbDevRegCmd:
                    return "Device Registration";
                case m_cbDevDeregCmd:
                    return "Device Deregistration";
                case m_cbNameResCmd:
                    return "Name Resolution";
                case m_cbAdrResCmd:
                    return "Address Resolution";
                case m_cbQueryCmd:
                    return "Query";
                case m_cbUserRegCmd:
                    return "User Registration";
                case m_cbUserDeregCmd:
                    return "User Deregistration";
                case m_cbUserAckCmd:
                    return "User Command Acknowledgment";
                case m_cbKeepAliveCmd:
                    return "Keep Alive";
                case m_cbAckCmd:
                    return "General Acknowledgment";
                default:
                    return "Unknown";
            } // switch
        } // GetMessageName
        /// <summary>
        /// Validate received message as per ARS specification.
        /// Client expected to provide IP address in case of RNI message format.
        /// </summary>
        public static bool ValidateMsg(string sIP, byte[] aMsgData, ref string csbkCapable)
        {
            // Returns true only when the type and the declared size agree and, outside RNI mode,
            // the buffer length and the whole body agree too. Outside RNI mode csbkCapable is set on
            // every registration whose body is accepted and keeps the caller's value on all others.
            int nIndex = m_cnHeaderARS;
            bool bValid = false;
            // Needs at least three bytes: the two-byte length and the type byte. Null or shorter
            // input returns false and logs nothing.
            if ((null != aMsgData) && (aMsgData.Length > nIndex))
            {
                // RNI mode flag
                bool bRni = EvrerixSettings.ModeRNI();

                // 1. Check Length Field
                int nLenMsg = 0;
                int nShift = 1;
                // Reads offset 1 with weight 1, then offset 0 with weight 256. For example, bytes
                // 0x01 0x02 give 2 + 1 * 256 = 258.
                for (int nPos = nIndex - 1; nPos >= 0; nPos--)
                {
                    nLenMsg = nLenMsg + (nShift * System.Convert.ToInt32(aMsgData[nPos]));
                    nShift = nShift * 256;
                }

                // Type is checked before size, since ValidateSize returns false for any type it
                // does not list.
                if (!ValidateType(aMsgData[nIndex]))
                {
                    EvrerixLog.LogEventSU("illegal message type", "", sIP);
                }
                else if ((0 >= nLenMsg) || !ValidateSize(aMsgData[nIndex], nLenMsg))
                {
                    EvrerixLog.LogEventSU("incorrect message size", "", sIP);
                }
                else if (bRni)
                {
                    // In RNI mode only the type and declared size are checked. The buffer length
                    // and body are not compared, and the rejection log below is skipped.
                    bValid = true;
                }
                else
                {
                    // Command type not used in pipe lined messages (suffix is missing).
                    if ((nLenMsg != (aMsgData.Length - nIndex)) && (nLenMsg != (aMsgData.Length - nIndex - m_rssiReportLength)))
                    {
                        // The declared length counts from the type byte onward. It must cover the
                        // rest of the buffer exactly, or leave exactly one 25-byte RSSI report
                        // after it; a 30-byte buffer must declare 28 or 3.
                        EvrerixLog.LogEventSU("incorrect message size", "", sIP);
                    } // if
                    else if (!ValidateHeader(aMsgData[nIndex], nLenMsg))
                    {
                        EvrerixLog.LogEventSU("incorrect message header", "", sIP);
                    }
                    else
                    {		// validate body of received message
                        // bUserMsg makes the second field mandatory. bExtended skips one extension
                        // octet. bRegMsg false means the type has no body to walk.
                        bool bUserMsg = false;
                        bool bMsgCsbk = false;
                        bool bExtended = false;
                        bool bRegMsg = true;

                        // Switch based upon command field in message header.
                        switch (aMsgData[nIndex])
                        {
                            case m_cbDevReg:
                                break;
                            case m_cbDevRegEx:
                                bExtended = true;
                                break;
                            case m_cbUserReg:
                                bUserMsg = true;
                                break;
                            case m_cbUserRegEx:
                                bUserMsg = true;
                                bExtended = true;
                                break;
                            default:
                                bRegMsg = false;
                                break;
                        } // switch

                        if (!bRegMsg)
                        {		// no body fields to validate
                            // Only the four registration types have their fields walked; every
                            // other accepted type passes once its size matched.
                            bValid = true;
                        } // if
                        else
                        {
                            // header
                            nIndex++;
                            // extension octet
                            if (bExtended)
                            {
                                nIndex++;
                            } // if
                            // Each field is a length byte followed by that many bytes. Adding the
                            // length plus one reaches the next length byte: length 3 at index 4
                            // leads to index 8.
                            int nTLV = ValidateField(ref aMsgData, nIndex);
                            if (0 <= nTLV)
                            {		// UserName/SUName
                                nIndex = nIndex + nTLV + 1;
                                // An empty first field rejects the message.
                                if (0 == nTLV)
                                {
                                    // message rejected
                                }
                                else
                                {
                                    nTLV = ValidateField(ref aMsgData, nIndex);
                                    // The second field may be empty only for device registrations.
                                    if (0 > nTLV || (bUserMsg && (0 == nTLV)))
                                    {
                                        // message rejected
                                    }
                                    else
                                    {		// Talkgroup
                                        nIndex = nIndex + nTLV + 1;
                                        // The third field may be empty.
                                        nTLV = ValidateField(ref aMsgData, nIndex);
                                        if (0 > nTLV)
                                        {
                                            // message rejected
                                        } // if
                                        else
                                        {		// Registration encryption + events in range 0 - 127
                                            nIndex = nIndex + nTLV + 1;

                                            // End of Message
                                            if (nIndex == aMsgData.Length)
                                            {
                                                bValid = true;
                                                // This default is applied only when the body ends
                                                // right after the third field.
                                                csbkCapable = EvrerixConst.m_ccCsbkNotCapable.ToString(); // default
                                            } // if

                                            // TLV - CSBK Report - OPTIONAL
                                            else
                                            {
                                                // A CSBK TLV that does not parse leaves nIndex
                                                // unchanged, so the same bytes are tried again as an
                                                // RSSI report.
                                                nTLV = ValidateTLV(ref aMsgData, nIndex, ref csbkCapable);
                                                if (0 > nTLV)
                                                {		// no CSBK Report
                                                    // Marks that no CSBK TLV was taken.
                                                    bMsgCsbk = true;
                                                } // if
                                                else
                                                {
                                                    EvrerixLog.LogEventSU("optional CSBK capability present", "", sIP);
                                                    // ValidateTLV returns only the value length, so one
                                                    // more byte is skipped for the tag/length byte.
                                                    nIndex = nIndex + nTLV + 1;
                                                    // if message terminates after this TLV - OK
                                                    if (nIndex == aMsgData.Length)
                                                    {
                                                        bValid = true;
                                                    } // if
                                                } // else 
                                            } // else

                                            // End of Message
                                            if (nIndex != aMsgData.Length)
                                            {		// RSSI Report - OPTIONAL
                                                // The trailing bytes must form exactly one RSSI
                                                // report; anything left after it rejects the
                                                // message.
                                                nTLV = ValidateRssiReport(ref aMsgData, nIndex);
                                                if (0 > nTLV)
                                                {		// invalid Rssi report
                                                    // message rejected
                                                } // if
                                                else
                                                {
                                                    EvrerixLog.LogEventSU("inbound RSSI Report present", "", sIP);
                                                    // No extra byte is added here, because
                                                    // ValidateRssiReport already counts its own type and
                                                    // length bytes.
                                                    nIndex = nIndex + nTLV;
                                                    if (nIndex == aMsgData.Length)
                                                    {
                                                        bValid = true;

                                                        // CSBK not expected to be capable if CSBK Report received AND user RSSI (App consumption at PN side) is provided
                                                        if (bMsgCsbk)
                                                        {
                                                            // Reached only when no CSBK TLV was taken, so
                                                            // csbkCapable is set to not capable rather than
                                                            // keeping the caller's value.
                                                            csbkCapable = EvrerixConst.m_ccCsbkNotCapable.ToString();
                                                        } // if
                                                    }
                                                    else
                                                    {
                                                        // message rejected
                                                    } // else
                                                } // else
                                            } // if
                                        } // else
                                    } // else
                                } // else
                            } // if
                            else
                            {
                                // message rejected
                            } // else
                        } // else
                    } // else

                    // Report deserialization issue
                    if (!bValid && EvrerixLog.IsLoggingSU())
                    {
                        string sMsg = "ARS ";
                        // Re-reads the type at offset 2, because nIndex was moved while walking
                        // the body.
                        nIndex = m_cnHeaderARS;
                        if ((null != aMsgData) && (aMsgData.Length > nIndex))
                        {
                            byte cMsg = aMsgData[nIndex];
                            sMsg = sMsg + GetMessageName(cMsg);
                        } // if
                        sMsg = sMsg + " message rejected";
                        EvrerixLog.LogEventSU(sMsg, "", sIP);
                    } // if
                } // else
            }
            return bValid;
        } // ValidateMsg

        public static Boolean SendData(byte[] aData, int nDataLen, string sAddressIP)
        {
            // Passive mode reports success without sending anything.
            if (EvrerixSettings.PassivePNMode())
            {
                return true;
            }

            int nPort = EvrerixSettings.RemotePortSU();

            // False for null data, a non-positive length or a length past the array end. In RNI
            // mode the message is wrapped with the destination address and sent to the proxy;
            // otherwise it goes straight to sAddressIP. Both paths use the same remote port.
            bool rtn = false;
            // RNI
            if (null != aData && 0 < nDataLen && nDataLen <= aData.Length)
            {
                if (EvrerixSettings.ModeRNI())
                {
                    string sProxy = EvrerixSettings.AddressProxy();

                    Byte[] aData2 = null;

                    try
                    {
                        // A null result leaves the return value false and sends nothing.
                        aData2 = EvrerixUtil.EncodeIP(aData, nDataLen, sAddressIP);
                        if (aData2 != null)
                        {
                            // RNI - local to remote interface
                            // message encapsulation in RNI header
                            if (null == m_oUdpClient)
                            {
                                // RNI - local to remote interface
                                // message encapsulation in RNI header
                                m_oUdpClient = new UdpClient();
                                // Connect fixes the proxy and port for this socket's lifetime. A
                                // later change to either setting only applies after
                                // CloseConnection.
                                m_oUdpClient.Connect(sProxy, nPort);
                            }
                            if (null != m_oUdpClient)
                            {
                                m_oUdpClient.Send(aData2, aData2.Length);
                                rtn = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        rtn = false;
                        EvrerixLog.LogEventIP(ex.ToString(), sProxy, nPort);

                        // Dropping the socket after any failure makes the next call reconnect
                        // rather than reuse it.
                        CloseConnection();
                    }
                    aData2 = null;
                }
                else
                {     // direct UDP
                    // The result is whatever DoSendData reports.
                    if(EvrerixUDP.DoSendData(aData, nDataLen, sAddressIP, nPort))
                        rtn = true;
                } // else
            }
            return rtn;
        } // SendData

        /// <summary>
        /// Validate message type field.
        /// </summary>
        private static bool ValidateType(byte bMsgType)
        {
            // registration accepted
            if ((m_cbDevReg == bMsgType) ||
            // query accepted
            (m_cbQuery == bMsgType) ||
            // registration accepted
            (m_cbUserReg == bMsgType) ||
            // de-registration accepted
            (m_cbUserDereg == bMsgType) ||
            // de-registration accepted
            (m_cbDevDereg == bMsgType) ||
            // user de-registration accepted
            (m_cbUserDeregNoAck == bMsgType) ||
            // registration accepted
            (m_cbDevRegEx == bMsgType) ||
            // registration accepted
            (m_cbUserRegEx == bMsgType) ||
            // success registration ACK accepted
            (m_cbRegAckOk == bMsgType) ||
            // un-success registration ACK accepted
            (m_cbRegAckErr == bMsgType) ||
            // success query ACK accepted
            (m_cbQueryAck == bMsgType) ||
            // success user registration ACK accepted
            (m_cbUserAckOk == bMsgType) ||
            // un-success user registration ACK accepted
            (m_cbUserAckErr == bMsgType) ||
            // success de-registration ACK accepted
            (m_cbDeregAck == bMsgType) ||
            // keep alive message
            (m_cbKeepAliveMsg == bMsgType) ||
            // keep alive ack message
            (m_cbKeepAliveAck == bMsgType))
                return true;

            // Any byte not listed is refused. Listing one of the shared values (0x3f, 0xbf) also
            // admits every code with that value.
            return false;
        } // ValidateType

        // Size check compare size field to size of message without prefix and suffix
        private static bool ValidateSize(byte bMsgType, int nMsgSize)
        {
            // The size counts the type byte and what follows it, excluding an appended RSSI
            // report, so 1 means a bare type byte. Queries and keep-alives must be exactly 1,
            // deregistrations and simple acks 1 or 3, and extended and user acks 1 to 3. Unlisted
            // types return false.
            if ((m_cbDevReg == bMsgType) ||
                (m_cbUserReg == bMsgType))
            {
                return (4 <= nMsgSize);
            }
            else if ((m_cbDevDereg == bMsgType) || (m_cbUserDereg == bMsgType) || (m_cbUserDeregNoAck == bMsgType) || (m_cbDeregAck == bMsgType) || (m_cbSimpleAck == bMsgType))      // optional fields
            {
                return ((1 == nMsgSize) || (3 == nMsgSize));
            }
            else if (m_cbQuery == bMsgType)
            {
                return (1 == nMsgSize);
            }
            else if ((m_cbExtendedAck == bMsgType) || (m_cbUserAckOk == bMsgType) || (m_cbUserAckErr == bMsgType) || (m_cbRegAckErr == bMsgType))
            {
                return ((1 <= nMsgSize) && (3 >= nMsgSize));
            }
            else if (m_cbKeepAliveMsg == bMsgType)
            {
                return (1 == nMsgSize);
            }
            else if (m_cbDevRegEx == bMsgType || (m_cbUserRegEx == bMsgType))
            {
                // One more than plain registrations, for the extension octet.
                return (5 <= nMsgSize);
            }
            return false;
        } //ValidateSize

        /// <summary>
        /// An extended type needs at least one byte after the type byte. For example, 0xbf with
        /// size 1 passes ValidateSize but fails here.
        /// </summary>
        private static bool ValidateHeader(byte bHeader, int nMsgSize)
        {
            // extended with no additional fields
            if (((bHeader & m_cbExtension) == m_cbExtension) && (1 >= nMsgSize))
            {
                return false;
            }
            return true;
        } //ValidateHeader

        /// <summary>
        /// Returns the content length (0 for an empty field), or -1 in three cases: the length byte
        /// is missing, the content runs past the buffer, or a byte is not allowed. Allowed bytes
        /// are NUL, letters, digits, symbols, punctuation and space separators.
        /// </summary>
        private static int ValidateField(ref byte[] aMsgData, int nStartIndex)
        {
            int nLen = 0;

            // no field at start index = 0 length
            if (nStartIndex >= aMsgData.Length)
            {
                nLen = -1;
            } // if
            else
            {
                int nRef = System.Convert.ToInt32(aMsgData[nStartIndex]);
                // invalid size of field
                if ((0 > nRef) || (255 < nRef) || ((nStartIndex + nRef) >= aMsgData.Length))
                {
                    // The last content byte sits at nStartIndex + nRef and must lie inside the
                    // array.
                    nLen = -1;
                } // if
                else
                {		// valid length
                    nLen = nRef;
                    // validate field contents
                    for (int iCounter = 1; iCounter <= nRef; iCounter++)
                    {
                        // skip NULL character
                        if (0 != aMsgData[nStartIndex + iCounter])
                        {
                            // Each byte maps to the char with the same code (0–255), so the checks
                            // judge single bytes, not decoded text.
                            char csValue = System.Convert.ToChar(aMsgData[nStartIndex + iCounter]);
                            // not valid char if not letter or digit - check any other char
                            if (!Char.IsLetterOrDigit(csValue))
                            {
                                // contains control chars
                                if (Char.IsControl(csValue))
                                {
                                    nLen = -1;
                                    break;
                                } // if
                                else
                                {
                                    // UTF-8: Punctuation, Symbol, Space separator
                                    if (!Char.IsSymbol(csValue) &&
                                        !Char.IsPunctuation(csValue) &&
                                        (System.Globalization.UnicodeCategory.SpaceSeparator != Char.GetUnicodeCategory(csValue)))
                                    {
                                        nLen = -1;
                                        break;
                                    } // if
                                } // else
                            } // if
                        } // if
                    } // for
                } // else
            } // else
            // -1 invalid field
            return nLen;
        } //ValidateField

        /// <summary>
        /// The first byte holds the value length in its high nibble and the type in its low nibble;
        /// 0x10 means one value byte of type 0. Returns that length, or -1 in three cases: a
        /// missing byte, a value past the end, or a type other than 0.
        /// </summary>
        private static int ValidateTLV(ref byte[] aMsgData, int nStartIndex, ref string csbkCapable)
        {
            int nLen = 0;

            // no TLV at start index = 0 length
            if (nStartIndex >= aMsgData.Length)
            {
                nLen = -1;
            } // if
            else
            {
                int nRef = System.Convert.ToInt32(aMsgData[nStartIndex]);

                nLen = nRef / 16;

                // invalid size of field
                if (((nStartIndex + 1) >= aMsgData.Length) || ((nStartIndex + nLen) >= aMsgData.Length))
                {
                    // Both the value byte at nStartIndex + 1 and the last value byte must exist.
                    nLen = -1;
                } // if
                else
                {
                    // valid type = 0 for CSBK capability
                    if ((nRef & 0x0f) == 0x00)
                    {
                        // Bit 0x80 of the first value byte marks CSBK capable; clear, not capable.
                        int nValue = System.Convert.ToInt32(aMsgData[nStartIndex + 1]);

                        // valid TLV - CSBK Capable
                        if ((nValue & EvrerixConst.m_cbCsbkEnableMask) == EvrerixConst.m_cbCsbkEnable)
                        {
                            // capable
                            csbkCapable = EvrerixConst.m_ccCsbkCapable.ToString();
                        } // if
                        else
                        {
                            // not capable
                            csbkCapable = EvrerixConst.m_ccCsbkNotCapable.ToString();
                        } // else
                    } // if
                    // invalid tag for TLV section
                    else
                    {
                        nLen = -1;
                    } // else
                } // else
            } // else
            // -1 invalid field
            return nLen;
        } //ValidateTLV

        /// <summary>
        /// Layout: type byte 1, length byte n, then n data bytes. A two-byte big-endian count equal
        /// to n + 4 follows, then four fixed marker bytes. Returns the total size n + 8 (n = 17
        /// gives 25), or -1.
        /// </summary>
        private static int ValidateRssiReport(ref byte[] aMsgData, int nStartIndex)
        {
            int nIndex = 0;

            // no TLV at start index = 0 length
            if (nStartIndex >= aMsgData.Length)
            {
                nIndex = -1;
            } // if
            else
            {
                // Type - RSSI Report
                if ((1 != aMsgData[nStartIndex]) || ((nStartIndex + 1) >= aMsgData.Length))
                {
                    nIndex = -1;
                } // if
                else
                {
                    int nLen = aMsgData[nStartIndex + 1];

                    // report does not fit in message
                    if ((nStartIndex + 7 + nLen) >= aMsgData.Length)
                    {
                        // The last marker byte is at nStartIndex + 7 + n and must lie inside the
                        // array. This check also covers the reads in ValidateRssiMarker.
                        nIndex = -1;
                    } // if
                    else
                    {
                        // 21 + 4 bytes long - variable data length
                        int nMsg = aMsgData[nStartIndex + 2 + nLen] * 256 + aMsgData[nStartIndex + 3 + nLen];

                        if (nMsg != (nLen + 4))
                        {
                            nIndex = -1;
                        } // if
                        else
                        {
                            if (!ValidateRssiMarker(ref aMsgData, nStartIndex + 4 + nLen))
                            {
                                nIndex = -1;
                            } // if
                            else
                            {
                                // valid Rssi Report
                                nIndex = nMsg + 4;
                            } // else
                        } // else
                    } // else
                } // else
            } // else
            // -1 invalid field
            return nIndex;
        } // ValidateRssiReport

        /// <summary>
        /// Compares four bytes from nStartIndex with a fixed pattern. The caller must have checked
        /// that nStartIndex + 3 is in range.
        /// </summary>
        private static bool ValidateRssiMarker(ref byte[] aMsgData, int nStartIndex)
        {
            if ((31 == aMsgData[nStartIndex]) &&
                (241 == aMsgData[nStartIndex + 1]) &&
                (31 == aMsgData[nStartIndex + 2]) &&
                (241 == aMsgData[nStartIndex + 3]))
            {
                return true;
            } // if

            return false;
        } // ValidateRssiMarker
        /////////////////////////////////	
    } // EvrerixARS
} // CalveDex
