using System;
namespace CalveDex
{
  /// <summary>
  /// Required because the class exposes public uint constants, and uint is not a CLS-compliant
  /// type.
  /// </summary>
  [System.CLSCompliant(false)]
  public class EvrerixConst
  {
    //////////////////////
    private const bool m_cbTwoEvents = false;

    private const bool m_cbFindMode = false;

    // separator for TLV attributes
    public const char m_csSepTLV = ',';
    public const char m_csRange = '-';
    public const char m_csAll = '*';

    // message codes
    public const byte m_cbSubscribe = 1;
    public const byte m_cbNotify = 2;
    public const byte m_cbSubscribeEx = 3;
    public const byte m_cbNotifyEx = 4;
    public const byte m_cbKeepAlive = 10;	// Support for ACRS Keepalive mechanism
    public const byte m_cbKeepAliveAck = 11;	// Support for ACRS Keepalive mechanism

    // Mobility specification
    public const byte m_cbSubscribeV2 = 20;	// Wireless Watcher subscription message type
    public const byte m_cbMobilityDelete = 21;// Mobility(SNMP)Delete event for device
    public const byte m_cbMobilityUpdate = 22;	// Mobility(SNMP)Update event for device
    public const byte m_cbARSQueryRequest = 23;	// ARS Query unit Wireless Watcher message type
    public const byte m_cbARSQueryResponse = 24;	// ARS Query unit Wireless Watcher message type
    public const byte m_cbActivityUpdate = 25;	// FentevexActivity update event for device

    public const byte m_cbActivityQueryReq = 26;  // FentevexActivity Query Request Event for device
    public const byte m_cbActivityQueryRes = 27;  // FentevexActivity Query Response Event for device

    public const byte m_cbDevUpdateReq = 28;
    public const byte m_cbDevUpdateResp = 29;

    public const byte m_cbDevDeleteReq = 30;
    public const byte m_cbDevDeleteResp = 31;

    public const byte m_cbUserLogoutReq = 32;
    public const byte m_cbUserLogoutResp = 33;

    //Attempt to retrieve an enhanced set of version information from the Domain API, via a Domain Version Request
    public const byte m_cbDDMSVersionQuery = 34;
    //Attempt to retrieve an enhanced set of version information as sent from the Domain API, via a Domain Version Response
    public const byte m_cbDDMSVersionResp = 35;

    // This message is sent from the PN to the switch to request the Bridge's application Authentication 
    public const byte m_cbAuthenticationRequest = 45;
    // This message is received by the PN in response to the Authentication Request
    public const byte m_cbAuthenticationResponse = 46;

    public const byte m_cbStateMask = 3;

    public const byte m_cbRejected = 1;
    public const byte m_cbAccepted = 2;
    public const byte m_cbTerminated = 3;
    public const byte m_cbRefreshed = 4;

    // device does not exist - x registrations
    public const byte m_cbStateInit = 8;

    //////////////////////
    // TLV fields
    //////////////////////
    public const byte m_cbExpiresTag = 1;  //expires=time_value in minutes
    public const byte m_cbEventsTag = 2;  //events=event_list_actual_val
    public const byte m_cbStateTag = 3;  //state=active_state_value where ACTIVE = 1 , INACTIVE = 2 , FORCEACTIVE = 3, EAA = 4
    public const byte m_cbInactiveParamTag = 4;  //inactive=timeValue 
    public const byte m_cbPortTag = 6;  //port=number
    // Support for L3 Mobility and Delta SUDB update
    public const byte m_cbPresenceTag = 14;  //event-presence=4 for Mobility Update and 8 for Mobility Delete Event
    //This TLV should be returned for Mobility and FentevexActivity updates
    // Support for FentevexActivity updates
    public const byte m_cbIdTag = 10;  //id-value0= for L2ID or id-value1= for IP

    public const byte m_cbNameTag = 11; //16 bytes of Name, but since we restrict the AppName in registration, we assume max 8 present. It is padded with spaces
    public const byte m_cbUserTag = 12; //specific for Query for userlogin=1 and userlogin=0
    public const byte m_cbIpTag = 13;  //ip=aa.bbb.ccc.ddd
    // Support for FentevexActivity updates
    public const byte m_cbTgTag = 15;  //talkgroup=#
    // Support for FentevexActivity updates
    public const byte m_cbSystemTag = 21;  //Represents activity iden element in TLV format (see catalog event descriptions)
    // Support for Device mobility & FentevexActivity updates
    public const byte m_cbSystemConfigTag = 22;  //Represents the System Configuration
    // Support for Site mobility
    public const byte m_cbLeDomainIpTag = 23; //Represents the Mobility Config(SNMP Trap) assoc. with a Site in TLV format
    public const byte m_cbLeDomainPortTag = 24;  //Represents the Mobility Port(SNMP Trap) assoc. with a Site in TLV format
    public const byte m_cbSiteIdTag = 25;  //Represents Site Id in TLV format
    // Support for Multiple Notify Triggers when both event=1 & event=2 are selected
    public const byte m_cbSlotNumTag = 26; //Represents Slot Number in TLV format
    public const byte m_cbSlotTypeTag = 27; //Represents Slot Type in TLV format
    public const byte m_cbPeerIdTag = 28;  //Represents Peer Id in TLV format
    /*START CSBK CODE*/
    public const byte m_cbCsbkDataTag = 29;  // CSBK data for Public Safety Devices
    /*END CSBK CODE*/

    // Event should be triggered only if Query Timeout is configured
    public const byte m_cbARSQueryTimeout = 31;  //applicable(Y or N) in Query Response(code=24)
    // ARS Query Results
    public const byte m_cbARSQueryResult = 32;  //Acknowledge/Reject for ARS Query event

    // Inactive Duration
    public const byte m_cbInactiveDuration = 33;  //Inactive duration(Hours)
    //Device Management
    public const byte m_cbDevUpdateResult = 34;
    public const byte m_cbDevDeleteResult = 35;
    public const byte m_cbUserLogoutResult = 36;

    // DDMS support
    public const byte m_cbBinaryVersionTag = 37;
    public const byte m_cbProtocolVersionTag = 38;
    public const byte m_cbActiveStateTag = 39;

    // Domain
    public const byte m_DomainIDTag = 43;

    // Response Code
    public const byte m_ResponseCodeTag = 44;
    //////////////////////

    public const byte m_cbUnknownEv = 0x00;
    public const byte m_cbPresentEv = 0x01;
    public const byte m_cbAbsentEv = 0x02;

    // Support for L3 Mobility
    public const byte m_cbMobilityUpdateEv = 0x04;  //MOBILITY_UPDATE
    public const byte m_cbMobilityDeleteEv = 0x08;  //MOBILITY_DELETE

    /// <summary>
    /// Event values are single bits and can be combined: 0x01 | 0x02 | 0x04 | 0x08 = 0x0F.
    /// </summary>
    public const byte m_cbAnyEv = 0x0F;  // Support for SNMP Event Polling

    public const byte m_cbErrorEv = 0x10;

    // Event Value should be made uint32
    public const uint m_nUnknownEvExt = 0x00000000;
    public const uint m_nActivityEvExt = 0x00000001;
    /// <summary>
    /// All 32 bits set; the extended counterpart of m_cbAnyEv.
    /// </summary>
    public const uint m_nAnyEvExt = 0xFFFFFFFF;

    public const byte m_cbUnknownSt = 0x00;
    public const byte m_cbPresentSt = 0x01;
    public const byte m_cbAbsentSt = 0x02;

    // Power up state for support for SNMP Event Detection on SU
    public const byte m_cbPowerUpSt = 0x11;

    // ARS Query results & timeout
    public const char m_ccARSQueryAck = '0';
    public const char m_ccARSQueryTimeout = '1';
    public const char m_ccARSQueryReject = '2';

    public const int m_cnDataBuffer = 256;

    public const char m_ccUnknown = '0';
    /// <summary>
    /// Shares '0' with m_ccUnknown, so a '0' alone cannot tell them apart.
    /// </summary>
    public const char m_ccAcknowledge = '0';
    public const char m_ccPresent = '1';
    public const char m_ccAbsent = '2';
    public const char m_ccMobilityUpdate = '3';
    public const char m_ccMobilityDelete = '4';
    public const char m_ccDeviceActivity = '5';
    /*START CSBK CODE*/
    public const char m_ccCsbkUnknown = '0';
    /// <summary>
    /// ValidateMsg stores these through ToString, so the reported capability is the one-character
    /// string "1" or "2".
    /// </summary>
    public const char m_ccCsbkCapable = '1';
    public const char m_ccCsbkNotCapable = '2';
    /*END CSBK CODE*/

    public const byte m_cbActivityUnknown = 0;
    public const byte m_cbActivityActive = 1;
    public const byte m_cbActivityInActive = 2;

    /// <summary>
    /// The high nibble is the value length (1) and the low nibble the type (0), the same split
    /// ValidateTLV applies. m_cbCsbkEnable is the bit it tests.
    /// </summary>
    public const byte m_cbCsbkLenType = 0x10;
    public const byte m_cbCsbkEnable = 0x80;
    public const byte m_cbCsbkEnableMask = 0x80;
    /////////////////////////////////

    public const int m_cnWID = -1;
    /// <summary>
    /// Watcher indices 0–10 follow the order of m_caColsWatcher (0 = "IPV4", 10 = "SECURE"), so the
    /// two must change together. m_cnWID at -1 is outside that array, and ColumnWatcher returns
    /// string.Empty for it.
    /// </summary>
    public const int m_cnWIP = 0;
    public const int m_cnPort = 1;
    public const int m_cnDlgID = 2;
    public const int m_cnEndTime = 3;
    public const int m_cnPortTCP = 4;
    public const int m_cnObjTag = 5;
    public const int m_cnObjects = 6;
    public const int m_cnEvent = 7;
    public const int m_cnWState = 8;
    public const int m_cnNotifyTime = 9;
    public const int m_cnSecure = 10;
    public const int m_cnEventExt = 11;

    // watcher fields
    public const int m_cbProtocolVersion = 2;

    ////////////////////////////
    private const bool m_cbUserName = true;
    private const bool m_cbUsersLimit = false;
    private const bool m_cbCaseSensitive = true;

    // SU fields
    public const int m_cnUnknown = 0;
    /// <summary>
    /// IsPresentState treats pending (2) and present (3) as present.
    /// </summary>
    public const int m_cnAbsent = 1;
    public const int m_cnPending = 2;
    public const int m_cnPresent = 3;

    private const bool m_cbAuthRetry = true;
    public const int m_cnAuthNone = 0;
    public const int m_cnAuthOk = 1;
    public const int m_cnAuthPending = 2;
    public const int m_cnAuthFail = 3;
    public const int m_cnAuthReject = 4;
    public const int m_cnAuthDisabled = 5;

    // SU fields
    public const int m_cnL2ID = 0;
    /// <summary>
    /// SU indices follow the order of m_caColsSU (0 = "L2ID", 9 = "STATE") and must change together
    /// with it.
    /// </summary>
    public const int m_cnIP = 1;
    public const int m_cnType = 2;
    public const int m_cnName = 3;
    public const int m_cnTG = 4;
    public const int m_cnChange = 5;
    public const int m_cnExpire = 6;
    public const int m_cnQuery = 7;
    public const int m_cnAuth = 8;
    public const int m_cnStatus = 9;

    // watchers (product UDF .mdb file)
    public const string m_csFileNameDB = "FentevexDB.mdb";
    /// <summary>
    /// The key column name; it is not one of the entries in m_caColsWatcher.
    /// </summary>
    public const string m_csPrimaryKey = "WID";

    // encoded file applications
    public const string m_csEncodedFileApp = "FentevexApp.xml";
    public const string m_csTableApp = "APPINFO";

    // encoded file SU
    public const string m_csEncodedFileSU = "FentevexSU.xml";
    public const string m_csTableSU = "SUINFO";

    // encoded file user information
    public const string m_csEncodedFileUser = "FentevexUser.xml";
    public const string m_csTableUser = "USERINFO";


    //Support for L3 Mobility Database
    public const string m_csMobilityDatabase = "FentevexMobility.db";

    public const string m_csNameValueDelim = "=";
    public const string m_csAllParams = "All";

    /// <summary>
    /// Private constructor, so no instance can exist; all members are static.
    /// </summary>
    private EvrerixConst() { } // can not create static class
    //////////////////////////////	
    // NV / Product Options assig. 
    public static bool TwoNotifyEvents()
    {
      // Returns a compile-time constant, so callers' branches are fixed at build time.
      return m_cbTwoEvents;
    } // TwoNotifyEvents

    // ALM 1046 - option for Watcher not to deliver state=2,3,4
    public static bool WatcherFindMode()
    { return m_cbFindMode; } // WatcherFindMode


    /// <summary>
    /// Bit Flag - RNI - DCP/WatcherProxy registration mode when WatcherProxy address used for registrations
    /// </summary>
    public static bool RegAsDevice()
    {
      return false;	// register using Application
    } // RegAsDevice

    /// <summary>
    /// Bit Flag - RNI Interconnect - DCP/WatcherProxy registration mode for registrations on SU
    /// </summary>
    public static bool RegAsUser()
    {
      return true;
    } // RegAsUser


    /// <summary>
    /// Bit Flag - Product option 'Limit Registration to 96 SuIds'
    /// </summary>
    public static bool UsersLimit()
    {
      return false;
    } // UsersLimit

    /// <summary>
    /// Boolean - UserName case sensitive compare flag,
    /// </summary>
    public static bool IsCaseSensitive()
    {
      return m_cbCaseSensitive;
    } // IsCaseSensitive

    /// <summary>
    /// The method tests presence states
    /// </summary>
    public static bool IsPresentState(int nState)
    {
      // Only pending and present count; unknown, absent and any other value do not.
      switch (nState)
      {
        case EvrerixConst.m_cnPending:
        case EvrerixConst.m_cnPresent:
          return true;
      }
      return false; // any other state
    } // IsPresentState

    /// <summary>
    /// The method checks authentication retry flag as per consumer
    /// </summary>
    public static bool AuthRetry()
    {
      return m_cbAuthRetry;
    } // AuthRetry


    /// <summary>
    /// The methods checks authentication result flag as per consumer.
    /// Authentication required (0..4): When authentication is required, return the following:
    /// 1. If the user is authenticated - respond with Status=1 (authenticated).
    /// 2. If authentication is pending - respond with Status=2 (authentication pending) and retry when the user responds, and a timer expires.
    /// 3. If denied - respond with Status=3 (authentication failed).
    /// </summary>
    public static bool IsAuthenticated(int nAuth)
    {
      // Pending depends on AuthRetry. Values outside 0–5 return false.
      switch (nAuth)
      {
        case EvrerixConst.m_cnAuthNone:
        case EvrerixConst.m_cnAuthOk:
          return true;
        case EvrerixConst.m_cnAuthPending:
          return AuthRetry();
        // Failed or Rejected
        case EvrerixConst.m_cnAuthFail:
        case EvrerixConst.m_cnAuthReject:
        // Authentication disabled
        case EvrerixConst.m_cnAuthDisabled:
          return false;
      } // switch
      return false;
    } // IsAuthenticated

    /// <summary>
    /// Method returns SU table name in Encoded Database (application or SU)
    /// </summary>
    public static string GetTableName(bool bType, bool bUser)
    {
      // bType takes precedence: when it is true the application table is returned whatever bUser
      // is.
      if (bType)
      {
        return EvrerixConst.m_csTableApp;
      } // if

      if (!bUser)
      {
        return EvrerixConst.m_csTableSU;
      } // if
      return EvrerixConst.m_csTableUser;
    } // GetTableName

    /// <summary>
    /// Method returns number of Columns in Watcher Encoded Database
    /// </summary>
    public static int RecordLenWatcher()
    {
      // 11 columns; the WID key column is not among them.
      return m_caColsWatcher.Length;
    } // RecordLenWatcher

    /// <summary>
    /// Method returns number of Columns in Encoded Database (application or SU)
    /// </summary>
    public static int RecordLenSU()
    {
      // 10 columns, matching the SU indices 0–9.
      return m_caColsSU.Length;
    } // RecordLenSU

    /// <summary>
    /// Method returns number of Columns in Encoded Database (application or SU)
    /// </summary>
    public static int RecordLenUser()
    {
      // 3 columns.
      return m_caColsUser.Length;
    } // RecordLenSU

    /// <summary>
    /// Method returns database column name fro Watcher table by index
    /// </summary>
    public static string ColumnWatcher(int nIndex)
    {
      // An out-of-range index returns string.Empty rather than throwing; the same holds for the SU
      // and user lookups below.
      if ((nIndex >= 0) && nIndex < m_caColsWatcher.Length)
      {
        return m_caColsWatcher[nIndex];
      } // if
      return string.Empty;
    } // ColumnWatcher

    /// <summary>
    /// Method returns database column name fro SU table by index
    /// </summary>
    public static string ColumnSU(int nIndex)
    {
      if ((nIndex >= 0) && nIndex < m_caColsSU.Length)
      {
        return m_caColsSU[nIndex];
      } // if
      return string.Empty;
    } // ColumnSU

    /// <summary>
    /// Method returns database column name fro user table by index
    /// </summary>
    public static string ColumnUser(int nIndex)
    {
      if ((nIndex >= 0) && nIndex < m_caColsUser.Length)
      {
        return m_caColsUser[nIndex];
      } // if
      return string.Empty;
    } // ColumnSU

    // Database columns names
    private static readonly string[] m_caColsWatcher = new string[] { 
			"IPV4", "PORT", "DLGID", "EXPIRE", "PORTTCP", 
			"OBJTAG", "OBJECTS", "EVENT", "STATE", "NOTIFY", "SECURE"};

    // Database columns names
    private static readonly string[] m_caColsSU = new string[] { 
			"L2ID", "IPV4", "ENCMODE", "USERNAME", "TG", 
			"CHANGE", "EXPIRE", "QUERY", "AUTH", "STATE"};

    // Database columns names
    private static readonly string[] m_caColsUser = new string[] { 
			"USERNAME", "IPV4", "LOGOFF"};


    // Encoded file encryption modes
    public enum ETransMode
    { // valid modes only
      Secure = 0,
      SecureAndClear = 1,
      Clear = 2
    }; // ETransMode


    ////////////////////////////////////
    // SU encoded file paths
    //////////////////
    public static string CommonAppPNDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Pritatro\Presence Notifier\";

    /// <summary>
    /// Built once at type initialization from the machine-wide application data folder, like the
    /// folder above. The trailing backslash lets a file name be appended directly.
    /// </summary>
    public static string CommonAppPNKeysDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Pritatro\Presence Notifier\Keys\";

    public static string CommonAppPNLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Pritatro\Presence Notifier\Logs\";
  }
}
