using ManagedSqlite;
using System;
using System.Linq;
using System.Net;
using PNConfiguration;

namespace CalveDex
{
    /*
    * Mobility Data: 
    * Message Type
    * (10) User ID
    * (21) System
    * (22) System Config
    * (23) Master Inc.    Domain Address  	IP address of Master Inc.  
    * (24) Master Inc.    Port Number
    * (25) Site ID
    * (26) Radio Slot Number
    * (27) Radio Slot Type
    * (28) Peer ID
    * */

    internal class EvrerixMobility
    {

        /// <summary>
        /// The message type takes one byte ahead of the TLVs, which is why parsing starts at offset
        /// 1 (see the constructor).
        /// </summary>
        private const int m_cnHeaderMsg = 1; // 1bytes for message type
        private const int m_cnHeaderTLV = 2; // 2bytes for Tag and length
        private const int m_cnDataBuffer = 256; //max buffer 256 bytes
        private int deviceID;
        private UInt16 system;
        private UInt16 systemConfig;
        private UInt32 leDomainIP;
        private UInt16 leDomainPort;
        private UInt16 siteID;
        private UInt16 slotNum;
        private UInt16 slotType;
        private Int32 peerID;
        private String deviceIDStr;
        private byte[] m_aMobilityData;
        private int m_nDataIndex;
        ManagedSqliteClass sqlDB;
        /// <summary>
        /// Copies the received bytes so later reads never touch the caller's buffer. With null or
        /// empty input the buffer stays null, every read then fails, and both process methods
        /// return null.
        /// </summary>
        public EvrerixMobility(byte[] aData)
        {
            int nDataLen = 0;
            if (aData != null)
            {
                nDataLen = aData.Length;
                if (EvrerixLog.IsLoggingDataWatcher() == true)
                {
                    EvrerixLog.LogDataWatcher(aData, aData.Length, true);
                }
            }
            if (nDataLen > 0)
            {
                try
                {
                    // A failed allocation or copy leaves the buffer null and is only logged, so
                    // the object is still built and parsing fails later.
                    m_aMobilityData = new byte[nDataLen];
                    m_nDataIndex = 0;
                    Array.Copy(aData, m_aMobilityData, nDataLen);


                }
                catch (Exception e)
                {
                    m_aMobilityData = null;
                    EvrerixLog.LogEventWatcher("Mobility Constructor", 0, "", e.ToString());
                }
            }

            //initialize the mobility data
            deviceID = 0;
            system = 0;
            systemConfig = 0;
            siteID = 0;
            slotNum = 0;
            slotType = 0;
            peerID = 0;
            leDomainPort = 0;
            leDomainIP = 0;
            // Reading starts after the one-byte message type and overrides the zero set during the
            // copy. The first TLV header is read from offsets 1 and 2.
            m_nDataIndex = 1;
            deviceIDStr = null;
            sqlDB = new ManagedSqliteClass();
        }

        public EvrerixMobility()
        {
        }


        /// <summary>
        /// Tags must arrive in this fixed order: user ID, system, system config, domain address,
        /// port, site, slot number, slot type, peer. A missing, unknown or reordered tag returns
        /// null before the database is touched.
        /// </summary>
        public string processUpdateMsg() // Return Value: string of user ID requesting Mobility Info Update - USE THIS INFO TO REQUEST DATA FROM DB
        {
            String sResult = null;
            byte tag = 0;
            int nLength = 0;
            try
            {
                // TAG for the User ID - decimal 10
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbIdTag)
                {
                    return null;
                }

                // A value that runs past the buffer comes back as an empty string. Convert then
                // throws, and the catch below turns that into a null result.
                this.deviceIDStr = ReadDataTLV(nLength);
                this.deviceID = Convert.ToInt32(this.deviceIDStr);

                // Only IDs from 1 to 16776415 go on; the upper bound is exclusive.
                if (16776416 <= this.deviceID || this.deviceID <= 0)
                {
                    return null;
                }

                // TAG for the System Type - decimal 21
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbSystemTag)
                {
                    return null;
                }
                // Convert.ToUInt16 throws for text above 65535 or below zero, which ends the parse
                // with a null result. The same holds for each UInt16 field below.
                this.system = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Host System Number - decimal 22
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbSystemConfigTag)
                {
                    return null;
                }
                this.systemConfig = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Master Incorporated domain address - decimal 23 - when passed to the database, needs to be masqueraded as associated decimal value (UInt32)
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbLeDomainIpTag)
                {
                    return null;
                }

                this.leDomainIP = BitConverter.ToUInt32(IPAddress.Parse(ReadDataTLV(nLength)).GetAddressBytes(), 0);

                // TAG for the Master Inc. Port Number - Decimal 24
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbLeDomainPortTag)
                {
                    return null;
                }
                this.leDomainPort = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Host System Site ID - Decimal 25
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbSiteIdTag)
                {
                    return null;
                }
                this.siteID = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Host System Slot Number - Decimal 26
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbSlotNumTag)
                {
                    return null;
                }
                this.slotNum = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Host system Slot Type - Decimal 27
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbSlotTypeTag)
                {
                    return null;
                }
                this.slotType = Convert.ToUInt16(ReadDataTLV(nLength));

                // TAG for the Peer Device ID - Decimal 28
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbPeerIdTag)
                {
                    return null;
                }
                this.peerID = Convert.ToInt32(ReadDataTLV(nLength));

                // We have parsed the message - next step to update the database 
                if (this.deviceID == sqlDB.updateSqlInfo(EvrerixService.getmobilityDBstatus(), deviceID, system, systemConfig, leDomainIP, leDomainPort, siteID, slotNum, slotType, peerID))
                {
                    // The ID string is returned only when the database update reports the same
                    // device ID back; any other return value leaves the result null.
                    sResult = this.deviceIDStr;
                }



            }

            catch (Exception)
            {
                // Every conversion or parse exception from the steps above ends here, and the
                // method returns null.
                EvrerixLog.LogEventFlow("ReadDataTLV failed in parsing mobility data");
            }

            return sResult;
        }

        /// <summary>
        /// A delete carries only the user ID tag. The result is the ID string when the database
        /// delete returns the same ID, otherwise null.
        /// </summary>
        public string processDeleteMsg()
        {
            string sResult = null;
            byte tag = 0;
            int nLength = 0;

            try
            {
                // We're deleting a device from the database. Parse the corresponding TLV's
                // TAG for the User ID - decimal 10
                if (this.ReadHeaderTLV(out tag, out nLength) == false)
                {
                    return null;
                }
                if (tag != EvrerixConst.m_cbIdTag)
                {
                    return null;
                }

                this.deviceIDStr = ReadDataTLV(nLength);
                this.deviceID = Convert.ToInt32(this.deviceIDStr);

                // We have parsed the message - next step to update the database 
                if (16776416 > this.deviceID && this.deviceID > 0 && this.deviceID == this.sqlDB.deleteSqlInfo(EvrerixService.getmobilityDBstatus(), this.deviceID))
                {
                    // The range test comes before the delete call and short-circuits, so
                    // out-of-range IDs never reach the database.
                    sResult = this.deviceIDStr;
                }

            }

            catch (Exception)
            {
                EvrerixLog.LogEventFlow("ReadDataTLV failed in parsing mobility data");
            }

            return sResult;
        }

        /// <summary>
        /// Reserves nDataLen bytes at the read position and returns their start. When they do not
        /// fit, it returns -1 and leaves the position unchanged, so a failed read consumes nothing.
        /// </summary>
        private int ReadData(int nDataLen)
        {
            int nStartIndex = -1; //start Index of the data to be read
            if ((m_aMobilityData != null) && (m_nDataIndex + nDataLen <= m_aMobilityData.Length)) //check the mobility data is not null, check the buffered data length and the maximum data length
            {
                nStartIndex = m_nDataIndex;
                m_nDataIndex += nDataLen;
            }
            return nStartIndex;
        }

        /// <summary>
        /// Reads a two-byte tag and length header. Tag 1 and the mobility tags are accepted; any
        /// other tag gives false with the tag reset to zero.
        /// </summary>
        private bool ReadHeaderTLV(out byte bTag, out int nLength)
        {
            bool bRetVal = false;
            bTag = 0;
            nLength = 0;

            try
            {
                int nHeaderLen = m_cnHeaderTLV;
                int nDataIndex = ReadData(nHeaderLen);
                if (nDataIndex >= 0)
                {
                    bTag = this.m_aMobilityData[nDataIndex]; //return the first date read value
                    // The two header bytes are already reserved, so reading the length at
                    // nDataIndex + 1 stays inside the buffer.
                    switch (bTag)
                    {
                        case 1:
                        case 10:
                        case 21:
                        case 22:
                        case 23:
                        case 24:
                        case 25:
                        case 26:
                        case 27:
                        case 28:
                            //mobility tag matched 
                            break;
                        default:
                            bTag = 0;
                            break;
                    }

                    //read the first Length field bytes
                    if (bTag != 0)
                    {
                        // The length is a single unsigned byte, so a value can be 0 to 255 bytes
                        // long.
                        nLength = Convert.ToInt32(this.m_aMobilityData[nDataIndex + 1]);
                        if (nLength >= 0)
                        {
                            bRetVal = true;
                        }

                    }
                }
            }
            catch (Exception)
            {
                bRetVal = false;
                EvrerixLog.LogEventFlow("ReadHeaderTLV failed in parsing mobility data");
            }

            return bRetVal;
        }


        /// <summary>
        /// Zero length gives 0. A length over four bytes gives int.MaxValue without reading or
        /// advancing. Data that runs short gives -1.
        /// </summary>
        private int ReadIntTLV(int nLength)
        {

            int nMaxValueLen = 4; //hard code 4 bytes of max value length
            int nValue = -1;
            if (nLength == 0)
            {
                nValue = 0;
            }

            else if (nLength > nMaxValueLen) //length greater than 4 bytes, returns max signed integer
            {
                nValue = Int32.MaxValue;

            }
            else if (nLength > 0)
            {
                try
                {
                    int nDataIndex = this.ReadData(nLength);
                    if (nDataIndex >= 0)
                    {
                        byte[] aValue = new byte[nMaxValueLen];
                        int i;
                        for (i = 0; i < nMaxValueLen; i++)
                        {
                            if (i < nLength)
                            {
                                aValue[i] = this.m_aMobilityData[nDataIndex + i];
                            }
                            else
                            {
                                aValue[i] = 0;
                            }
                        }

                        // Bytes are taken in host order and zero-padded to four. Results at or
                        // above int.MaxValue are clamped, so the value is never negative.
                        UInt32 nUIntVal = BitConverter.ToUInt32(aValue, 0);
                        if (nUIntVal >= Int32.MaxValue)
                        {
                            nValue = Int32.MaxValue;
                        }
                        else
                        {
                            nValue = (int)nUIntVal;
                        }
                        aValue = null;

                    }

                }
                catch (Exception)
                {
                    EvrerixLog.LogEventFlow("ReadIntTLV failed in parsing mobility data");
                }
            }
            return nValue;
        }

        /// <summary>
        /// A zero length or data that runs short gives an empty string. In the short case the read
        /// position does not move.
        /// </summary>
        private string ReadDataTLV(int nLength)
        {
            string sData = String.Empty;

            if (nLength > 0)
            {
                try
                {
                    int nDataIndex = this.ReadData(nLength);
                    if (nDataIndex >= 0)
                    {
                        // The text is decoded with the configured encoding mode, the same mode the
                        // watcher uses for its TLV strings.
                        sData = EvrerixUtil.DecodeString(this.m_aMobilityData, nDataIndex, nLength, EvrerixSettings.EncodingMode());
                    }

                }
                catch (Exception)
                {
                    sData = string.Empty;
                    EvrerixLog.LogEventFlow("ReadDataTLV failed in parsing mobility data");
                }

            }
            return sData;
        }

    }

}
