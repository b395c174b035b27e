using System;

namespace CalveDex
{
    /// <summary>
    /// Contract for subscriber unit records. The Update, Login and Logout methods report through
    /// bModified whether the stored record actually changed, separately from their success result.
    /// </summary>
    public abstract class IFentevexSU
    {
        /// <summary>
        /// In heartbeat-style discovery, the SU may possibly use this
        /// function to add itself as a new device.
        /// sDevIP: IP address of the device 
        /// </summary>
        public abstract bool AddNewDevice(string sDevIP);

        /// <summary>
        /// deletes the record of the specified device; the record's values
        /// are returned through the ref parameters.
        /// sDevID: device's network id
        /// </summary>
        public abstract void DeleteSURecord(string sDevID, ref string sID, ref string sIP, ref string sName, ref string sTG, ref string sCsbkCapable, ref bool bNotify, ref byte bStateSU, ref Int64 nChangeTime);
        
        /// <summary>
        /// PC is up; 
        /// the network presence watcher informs the service, that the ST
        /// is back present.
        /// sDevIP: device to be flag to Present
        /// </summary>
        public abstract bool UpdateToPresentByWatcher(string sDevIP, ref bool bModified);
        
        /// <summary>
        /// PC is down; 
        /// the network presence watcher informs the service, that the ST
        /// is now absent.
        /// sDevIP: device to be flag to Absent
        /// </summary>
        public abstract bool UpdateToAbsentByWatcher(string sDevIP, ref bool bModified);
        

        /// <summary>
        /// when a remote user is added by local user, network presence would 
        /// like to inform the service that this SU has a login user, so that
        /// the service stops disturbing this SU.
        /// sDevIP: device ip who's owner now login
        /// sName: name of the login user
        /// </summary>
        public abstract bool UserLogin(string sDevIP, string sName, ref bool bModified);

        /// <summary>
        /// the remote user is deleted by local user; this function is called 
        /// by network presence watcher to notify the service, that the login
        /// user in the device is now logged out.
        /// sDevIP: device to be flag to LoginUserLogout
        /// sName: name of login user who's to be flag logout
        /// </summary>
        public abstract bool UserLogoutByWatcher(string sDevIP, string sName, ref bool bModified);

        /// <summary>
        /// the remote user in the device is now logged out.
        /// sDevIP: device to be flag to LoginUserLogout
        /// </summary>
        public abstract bool UserLogout(string sDevIP, ref bool bModified);
    }
}
